// Stand-in for the Unity engine: TextMeshPro's UI text, dropdown, font asset and settings (kept as set).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0x0,
        Bold = 0x1,
        Italic = 0x2,
        Underline = 0x4,
        LowerCase = 0x8,
        UpperCase = 0x10,
        SmallCaps = 0x20,
        Strikethrough = 0x40,
        Superscript = 0x80,
        Subscript = 0x100,
        Highlight = 0x200
    }

    // Horizontal flags in the low byte, vertical flags above, as TextMeshPro numbers them.
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101,
        Top = 0x102,
        TopRight = 0x104,
        TopJustified = 0x108,
        TopFlush = 0x110,
        TopGeoAligned = 0x120,
        Left = 0x201,
        Center = 0x202,
        Right = 0x204,
        Justified = 0x208,
        Flush = 0x210,
        CenterGeoAligned = 0x220,
        BottomLeft = 0x401,
        Bottom = 0x402,
        BottomRight = 0x404,
        BottomJustified = 0x408,
        BottomFlush = 0x410,
        BottomGeoAligned = 0x420,
        BaselineLeft = 0x801,
        Baseline = 0x802,
        BaselineRight = 0x804,
        BaselineJustified = 0x808,
        BaselineFlush = 0x810,
        BaselineGeoAligned = 0x820,
        MidlineLeft = 0x1001,
        Midline = 0x1002,
        MidlineRight = 0x1004,
        MidlineJustified = 0x1008,
        MidlineFlush = 0x1010,
        MidlineGeoAligned = 0x1020,
        CaplineLeft = 0x2001,
        Capline = 0x2002,
        CaplineRight = 0x2004,
        CaplineJustified = 0x2008,
        CaplineFlush = 0x2010,
        CaplineGeoAligned = 0x2020,
        Converted = 0xFFFF
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Masking = 2,
        Truncate = 3,
        ScrollRect = 4,
        Page = 5,
        Linked = 6
    }

    public abstract class TMP_Asset : UnityEngine.Object
    {
    }

    public class TMP_FontAsset : TMP_Asset
    {
    }

    // No TMP Settings asset is shipped in Resources, so the settings instance is not there.
    public class TMP_Settings : UnityEngine.Object
    {
        public static TMP_Settings instance
        {
            get { return null; }
        }

        public static TMP_FontAsset defaultFontAsset
        {
            get { return null; }
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = "";
        TMP_FontAsset m_fontAsset;
        float m_fontSize = 36f;
        FontStyles m_fontStyle = FontStyles.Normal;
        TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;

        public virtual string text
        {
            get { return m_text; }
            set
            {
                string v = value ?? "";
                if (m_text == v)
                    return;
                m_text = v;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public TMP_FontAsset font
        {
            get { return m_fontAsset; }
            set
            {
                if (m_fontAsset == value)
                    return;
                m_fontAsset = value;
                SetAllDirty();
            }
        }

        public float fontSize
        {
            get { return m_fontSize; }
            set
            {
                if (m_fontSize == value)
                    return;
                m_fontSize = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public FontStyles fontStyle
        {
            get { return m_fontStyle; }
            set
            {
                m_fontStyle = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public TextAlignmentOptions alignment
        {
            get { return m_textAlignment; }
            set
            {
                m_textAlignment = value;
                SetVerticesDirty();
            }
        }

        /// <summary>
        /// This stub only stores these four settings and marks nothing dirty when one changes,
        /// whereas TextMeshPro's own setters mark the text for a rebuild.
        /// </summary>
        public bool enableAutoSizing { get; set; }

        public bool enableWordWrapping { get; set; } = true;

        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;

        public bool richText { get; set; } = true;

        // No glyph atlas: the mesh is left empty; the text stays readable through `text`.
        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            toFill.Clear();
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public OptionData()
            {
            }

            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        int m_Value;
        List<OptionData> m_Options = new List<OptionData>();

        protected TMP_Dropdown()
        {
        }

        public TMP_Text captionText { get; set; }

        public Graphic placeholder { get; set; }

        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        // -1 (nothing picked) is allowed when the dropdown has a placeholder.
        public int value
        {
            get { return m_Value; }
            set { SetValue(value, true); }
        }

        void SetValue(int v, bool notify)
        {
            int min = placeholder != null ? -1 : 0;
            // TextMeshPro's dropdown compares the new value with the current one before clamping,
            // and in play mode it ignores any value while there are no options; this stub compares
            // after clamping, so with no options it can still move between -1 and 0.
            int clamped = m_Options.Count == 0 ? Math.Max(min, Math.Min(v, 0)) : Mathf.Clamp(v, min, m_Options.Count - 1);
            if (clamped == m_Value)
                return;
            m_Value = clamped;
            RefreshShownValue();
            if (notify)
                onValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            if (captionText == null)
                return;
            captionText.text = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value].text ?? "" : "";
        }

        public void AddOptions(List<string> options)
        {
            foreach (string s in options)
                m_Options.Add(new OptionData(s));
            RefreshShownValue();
        }
    }
}

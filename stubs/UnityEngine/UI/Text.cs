// Stand-in for the Unity engine: Text (legacy uGUI text; keeps its settings, estimates its size, no glyph mesh).
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public class Text : MaskableGraphic, ILayoutElement
    {
        // No font rasteriser here: a glyph is taken as half the font size wide, a line as the font size
        // times the line spacing. Enough for size fitting and scroll ranges.
        const float GlyphWidth = 0.5f;
        const float LineHeight = 1.15f;

        [SerializeField] string m_Text = "";
        Font m_Font;
        int m_FontSize = 14;
        FontStyle m_FontStyle = FontStyle.Normal;
        TextAnchor m_Alignment = TextAnchor.UpperLeft;
        HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
        VerticalWrapMode m_VerticalOverflow = VerticalWrapMode.Truncate;
        float m_LineSpacing = 1f;
        bool m_RichText = true;

        public virtual string text
        {
            get { return m_Text; }
            set
            {
                string v = value ?? "";
                if (m_Text == v)
                    return;
                m_Text = v;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public Font font
        {
            get { return m_Font; }
            set
            {
                if (m_Font == value)
                    return;
                m_Font = value;
                SetAllDirty();
            }
        }

        public int fontSize
        {
            get { return m_FontSize; }
            set
            {
                if (m_FontSize == value)
                    return;
                m_FontSize = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public FontStyle fontStyle
        {
            get { return m_FontStyle; }
            set
            {
                m_FontStyle = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public TextAnchor alignment
        {
            get { return m_Alignment; }
            set
            {
                m_Alignment = value;
                SetVerticesDirty();
            }
        }

        public bool alignByGeometry { get; set; }

        public HorizontalWrapMode horizontalOverflow
        {
            get { return m_HorizontalOverflow; }
            set
            {
                m_HorizontalOverflow = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public VerticalWrapMode verticalOverflow
        {
            get { return m_VerticalOverflow; }
            set
            {
                m_VerticalOverflow = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public float lineSpacing
        {
            get { return m_LineSpacing; }
            set
            {
                m_LineSpacing = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public bool supportRichText
        {
            get { return m_RichText; }
            set
            {
                m_RichText = value;
                SetVerticesDirty();
            }
        }

        public bool resizeTextForBestFit { get; set; }

        public int resizeTextMinSize { get; set; } = 10;

        public int resizeTextMaxSize { get; set; } = 40;

        public float pixelsPerUnit
        {
            get
            {
                Canvas c = canvas;
                // Unity uses the canvas scale factor only when the font is dynamic or missing, and
                // otherwise returns the font's own size divided by fontSize; this stub always
                // returns the scale factor, or 1 without a canvas.
                return c != null ? c.scaleFactor : 1f;
            }
        }

        public virtual float minWidth => 0f;

        public virtual float preferredWidth
        {
            get
            {
                float w = 0f;
                // Unlike Unity, which measures each glyph, the width here is the longest '\n' line
                // times fontSize × 0.5: "Hello" at size 14 gives 5 × 14 × 0.5 = 35.
                foreach (string line in PlainText().Split('\n'))
                    w = Mathf.Max(w, line.Length * m_FontSize * GlyphWidth);
                return w;
            }
        }

        public virtual float flexibleWidth => -1f;

        public virtual float minHeight => 0f;

        public virtual float preferredHeight
        {
            get
            {
                float width = m_HorizontalOverflow == HorizontalWrapMode.Wrap && rectTransform != null
                    ? rectTransform.rect.width
                    : 0f;
                // This is an estimate, not Unity's laid-out height: 3 lines at size 14 and
                // lineSpacing 1 give 3 × 14 × 1.15 = 48.3; in Overflow mode the width is 0, so
                // only '\n' breaks lines.
                return LineCount(width) * m_FontSize * LineHeight * m_LineSpacing;
            }
        }

        public virtual float flexibleHeight => -1f;

        public virtual int layoutPriority => 0;

        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }

        // Rich-text tags take no room.
        string PlainText()
        {
            if (!m_RichText || m_Text.IndexOf('<') < 0)
                return m_Text;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(m_Text.Length);
            bool inTag = false;
            foreach (char ch in m_Text)
            {
                if (ch == '<')
                    inTag = true;
                else if (ch == '>' && inTag)
                    inTag = false;
                else if (!inTag)
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        // Lines after wrapping at the given width (0: no wrapping).
        int LineCount(float width)
        {
            string plain = PlainText();
            if (plain.Length == 0)
                return 0;
            float glyph = Mathf.Max(1f, m_FontSize * GlyphWidth);
            int perLine = width > 0f ? Mathf.Max(1, Mathf.FloorToInt(width / glyph)) : int.MaxValue;
            int lines = 0;
            foreach (string para in plain.Split('\n'))
            {
                if (perLine == int.MaxValue || para.Length <= perLine)
                {
                    lines++;
                    continue;
                }
                // Word wrap: words move to the next line whole; a word longer than a line is cut.
                int used = 0;
                int count = 1;
                foreach (string word in para.Split(' '))
                {
                    int len = word.Length;
                    int need = used == 0 ? len : used + 1 + len;
                    if (need <= perLine)
                    {
                        used = need;
                        continue;
                    }
                    if (used > 0)
                        count++;
                    while (len > perLine)
                    {
                        len -= perLine;
                        count++;
                    }
                    used = len;
                }
                lines += count;
            }
            return lines;
        }

        // No glyph atlas: the mesh is left empty (the text itself stays readable through `text`).
        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            toFill.Clear();
        }

        public override string ToString()
        {
            return name + " (Text: \"" + m_Text + "\")";
        }
    }
}

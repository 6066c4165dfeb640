// Stand-in for the Unity engine: ColorUtility (plain math, written from the game's callers).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        private static readonly Dictionary<string, string> Named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", "FF0000FF" },
            { "cyan", "00FFFFFF" },
            { "blue", "0000FFFF" },
            { "darkblue", "0000A0FF" },
            { "lightblue", "ADD8E6FF" },
            { "purple", "800080FF" },
            { "yellow", "FFFF00FF" },
            { "lime", "00FF00FF" },
            { "fuchsia", "FF00FFFF" },
            { "white", "FFFFFFFF" },
            { "silver", "C0C0C0FF" },
            { "grey", "808080FF" },
            { "gray", "808080FF" },
            { "black", "000000FF" },
            { "orange", "FFA500FF" },
            { "brown", "A52A2AFF" },
            { "maroon", "800000FF" },
            { "green", "008000FF" },
            { "olive", "808000FF" },
            { "navy", "000080FF" },
            { "teal", "008080FF" },
            { "aqua", "00FFFFFF" },
            { "magenta", "FF00FFFF" },
        };

        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(1f, 1f, 1f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            string hex;
            if (htmlString[0] == '#')
            {
                string s = htmlString.Substring(1);
                switch (s.Length)
                {
                    case 3: hex = "" + s[0] + s[0] + s[1] + s[1] + s[2] + s[2] + "FF"; break;
                    case 4: hex = "" + s[0] + s[0] + s[1] + s[1] + s[2] + s[2] + s[3] + s[3]; break;
                    case 6: hex = s + "FF"; break;
                    case 8: hex = s; break;
                    default: return false;
                }
            }
            else if (!Named.TryGetValue(htmlString, out hex))
            {
                return false;
            }
            if (!uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v)) return false;
            Color32 c = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            color = c;
            return true;
        }
    }
}

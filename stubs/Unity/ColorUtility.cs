// Stand-in for Unity's ColorUtility (parses "#RGB", "#RRGGBB", "#RRGGBBAA" and colour names).
using System;
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(1f, 1f, 1f, 1f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            string s = htmlString.Trim();
            if (s[0] != '#')
            {
                // Only these names are recognised in this stub, while Unity's parser also accepts
                // further colour names such as orange or purple.
                switch (s.ToLowerInvariant())
                {
                    case "red": color = new Color(1f, 0f, 0f, 1f); return true;
                    case "green": color = new Color(0f, 1f, 0f, 1f); return true;
                    case "blue": color = new Color(0f, 0f, 1f, 1f); return true;
                    case "white": color = Color.white; return true;
                    case "black": color = Color.black; return true;
                    case "gray": case "grey": color = Color.gray; return true;
                    case "yellow": color = new Color(1f, 0.92156863f, 0.015686275f, 1f); return true;
                    case "cyan": color = new Color(0f, 1f, 1f, 1f); return true;
                    case "magenta": color = new Color(1f, 0f, 1f, 1f); return true;
                    case "clear": color = Color.clear; return true;
                }
                return false;
            }
            string hex = s.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                string wide = "";
                foreach (char ch in hex) wide += new string(ch, 2);
                hex = wide;
            }
            if (hex.Length != 6 && hex.Length != 8) return false;
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}

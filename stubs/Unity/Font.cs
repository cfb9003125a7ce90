// Stand-in for Unity's Font (a named font reference; no OS fonts are enumerated, so lookups by name just make a font of that name).
namespace UnityEngine
{
    public sealed class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }

        public int fontSize { get; private set; }

        /// <summary>No fonts are listed: this stand-in does not read the OS font folders.</summary>
        public static string[] GetOSInstalledFontNames() { return new string[0]; }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font(fontname) { fontSize = size };
        }
    }
}

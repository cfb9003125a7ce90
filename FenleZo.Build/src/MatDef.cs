/*
 * Data record with key, name and icon strings and integers Top, Left and Right.
 */
using FenleZo.Core;

namespace FenleZo.Build
{
    public struct MatDef
    {
        public string Key;
        public string Name;
        public string Icon;
        public int    Top;
        public int    Left;
        public int    Right;
    }
}

// Stand-in for Unity's FontStyle (text weight/slant a style keeps).
namespace UnityEngine
{
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
}

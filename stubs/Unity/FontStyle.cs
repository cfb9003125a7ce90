// Stand-in for Unity's FontStyle (text weight/slant a style keeps).
namespace UnityEngine
{
    public enum FontStyle { Bold = 1, Italic = 2 }
}

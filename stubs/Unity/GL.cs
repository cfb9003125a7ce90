// Stand-in for Unity's GL (immediate-mode state kept; nothing is drawn).
namespace UnityEngine
{
    public static class GL
    {
        public static bool invertCulling { get; set; }
    }
}

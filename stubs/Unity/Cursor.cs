// Stand-in for Unity's Cursor and CursorLockMode (lock state and visibility kept as set; no OS cursor).
namespace UnityEngine
{
    public enum CursorLockMode { None = 0, Locked = 1 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }
}

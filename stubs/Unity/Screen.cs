// Stand-in for Unity's Screen, Resolution and FullScreenMode (a window size that SetResolution changes).
namespace UnityEngine
{
    public enum FullScreenMode
    {
        FullScreenWindow = 1,
        Windowed = 3,
    }

    public struct Resolution
    {
        public int width;
        public int height;
        public override string ToString() { return width + " x " + height; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

        /// <summary>The display's size.</summary>
        public static Resolution currentResolution { get { return new Resolution { width = 1920, height = 1080 }; } }

        /// <summary>
        /// The new size applies at once here, while Unity switches resolution only when the current
        /// frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }
}

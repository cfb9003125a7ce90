// Stand-in for Unity's immediate-mode GUI (OnGUI drawing: nothing is drawn, buttons are never pressed).
namespace UnityEngine
{
    public static class GUI
    {
        static GUISkin _skin;

        /// <summary>Tint for what follows; kept so code that saves and restores it reads it back.</summary>
        public static Color color { get; set; } = Color.white;

        public static GUISkin skin => _skin ?? (_skin = new GUISkin());

        public static void DrawTexture(Rect position, Texture image) { }

        public static void Label(Rect position, string text, GUIStyle style) { }

        /// <summary>No pointer reaches the immediate-mode GUI here, so a button is never pressed.</summary>
        public static bool Button(Rect position, string text) => false;

        public static void Box(Rect position, GUIContent content, GUIStyle style) { }

        /// <summary>No pointer scrolls here, so the position comes back as given.</summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;

        public static void EndScrollView() { }
    }
}

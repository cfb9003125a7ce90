/*
 * Holds static scene names and flags that control how the menus boot.
 */
namespace FenleZo.UI.Menus
{
    public static class MenuBoot
    {
        public static string GameSceneName = "10_Game";
        public static string[] MenuScenes = { "00_Boot", "01_MainMenu" };
        public static bool AutoShow = true;
        public static bool ShowSplash = false;
    }
}

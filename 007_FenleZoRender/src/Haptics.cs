using FenleZo.Core;

namespace FenleZo.Render
{
    /// <summary>
    /// Controller/phone vibration switch. Follows Settings.Current.Haptic; this build has no
    /// vibration device, so a pulse is only counted.
    /// </summary>
    public static class Haptics
    {
        static bool _inited;

        public static bool Enabled { get; private set; }

        public static void Init()
        {
            Enabled = Settings.Current == null || Settings.Current.Haptic;
            if (_inited) return;
            _inited = true;
            Events.On<SettingsChanged>(OnSettings);
        }

        static void OnSettings(SettingsChanged e)
        {
            if (e.Key == nameof(SettingsData.Haptic)) Enabled = Settings.Current.Haptic;
        }
    }
}

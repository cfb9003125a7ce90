/*
 * Tracks whether play is online or offline. The last choice is loaded from PlayerPrefs lazily on
 * first access, and each switch is saved immediately.
 */
using UnityEngine;

namespace FenleZo.Net
{
    public enum PlayNetMode { Online, Offline }

    /// <summary>온라인/오프라인 플레이 모드. 마지막 선택은 PlayerPrefs 에 기억한다.</summary>
    public static class NetMode
    {
        private const string KEY_LAST = "abrpg_last_mode";

        private static PlayNetMode _current;
        private static bool _restored;

        public static PlayNetMode Current { get { EnsureRestored(); return _current; } }
        public static bool IsOffline { get { return Current == PlayNetMode.Offline; } }
        public static bool IsOnline  { get { return Current == PlayNetMode.Online; } }

        /// <summary>이전에 모드를 고른 적이 있는가.</summary>
        public static bool HasPlayedBefore { get { EnsureRestored(); return PlayerPrefs.HasKey(KEY_LAST); } }

        private static void EnsureRestored()
        {
            if (_restored) return;
            _restored = true;
            // Only the stored string offline selects Offline; a missing key or any other value
            // gives Online.
            _current = PlayerPrefs.GetString(KEY_LAST, "online") == "offline" ? PlayNetMode.Offline : PlayNetMode.Online;
        }

        /// <summary>
        /// Calling EnsureRestored first marks the state as loaded, so a later read keeps this
        /// choice in memory rather than reloading prefs.
        /// </summary>
        public static void GoOffline() { EnsureRestored(); _current = PlayNetMode.Offline; Remember("offline"); }
        public static void GoOnline()  { EnsureRestored(); _current = PlayNetMode.Online;  Remember("online");  }

        private static void Remember(string v)
        {
            PlayerPrefs.SetString(KEY_LAST, v);
            PlayerPrefs.Save();
        }

        /// <summary>테스트용.</summary>
        public static void ResetForTests()
        {
            PlayerPrefs.DeleteKey(KEY_LAST);
            // Clearing _restored makes the next read reload from the now-deleted key, which yields
            // Online.
            _restored = false;
            _current = PlayNetMode.Online;
        }
    }
}

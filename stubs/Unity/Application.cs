// Stand-in for Unity's Application (data folders, version, quit request, focus and log events).
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13,
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Action<bool> focusChanged;

        private static string s_tempData;

        /// <summary>The folder named by the environment variable FENLEZO_DATA, else a fresh
        /// temporary folder for this process. It is created when missing.</summary>
        public static string persistentDataPath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("FENLEZO_DATA");
                if (string.IsNullOrEmpty(dir))
                {
                    if (s_tempData == null)
                        s_tempData = Path.Combine(Path.GetTempPath(), "fenlezo-" + Guid.NewGuid().ToString("N"));
                    dir = s_tempData;
                }
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string temporaryCachePath
        {
            get
            {
                string dir = Path.Combine(Path.GetTempPath(), "fenlezo-cache");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>Unity's "&lt;install&gt;/&lt;Game&gt;_Data" folder; here beside the running program.</summary>
        public static string dataPath { get { return Path.Combine(AppContext.BaseDirectory, "FenleZo_Data"); } }

        public static string version { get { return "1.0.0"; } }

        public static bool isPlaying { get { return true; } }

        public static RuntimePlatform platform
        {
            get
            {
                if (OperatingSystem.IsWindows()) return RuntimePlatform.WindowsPlayer;
                if (OperatingSystem.IsMacOS()) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        /// <summary>Set by Quit; the host ends its frame loop when it sees it.</summary>
        public static bool QuitRequested { get; private set; }

        public static void Quit()
        {
            if (QuitRequested) return;
            QuitRequested = true;
            quitting?.Invoke();
            PlayerPrefs.Save();                    // Unity writes the prefs on quit
        }

        /// <summary>Opens nothing: the address is logged.</summary>
        public static void OpenURL(string url) { Debug.Log("[OpenURL] " + url); }

        /// <summary>Answered by the scene registry (SceneManagement sets SceneExists); false without one.</summary>
        public static bool CanStreamedLevelBeLoaded(string levelName)
        {
            return SceneExists != null && SceneExists(levelName);
        }
        internal static Func<string, bool> SceneExists;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
    }
}

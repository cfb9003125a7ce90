/*
 * Works out the server base URL by precedence: an in-process override, then a "-server"
 * command-line argument, then the value saved in PlayerPrefs, then the live constant. HTTP and
 * WebSocket URLs are derived from that base, and the class also holds the timeout and retry
 * constants.
 */
using System;
using UnityEngine;
namespace FenleZo.Net
{
    /// <summary>서버 엔드포인트/타임아웃 설정. PlayerPrefs override는 런타임 적용 가능.</summary>
    public static class NetConfig
    {
        public const string LIVE_BASE = "https://game-server.example";
        public const string LOCAL_BASE = "http://localhost:8080";
        public const string PREF_SERVER = "abrpg_server";
        public static bool UseLocalInEditor = false;
        static string _override;
        public const int TIMEOUT_SEC = 15;
        public const int TIMEOUT_SAVE_SEC = 45;
        public const int GET_RETRY = 2;
        public const float RETRY_BACKOFF_SEC = 0.6f;
        /// <summary>
        /// Recomputed on every read, so a new override or saved server takes effect on the next
        /// request without a restart.
        /// </summary>
        public static string BaseUrl
        {
            get
            {
                if (!string.IsNullOrEmpty(_override)) return _override;
                string cli = CommandLineServer();
                if (!string.IsNullOrEmpty(cli)) return Trim(cli);
                string saved = PlayerPrefs.GetString(PREF_SERVER, "");
                if (!string.IsNullOrEmpty(saved)) return Trim(saved);
                return LIVE_BASE;
            }
        }
        /// <summary>
        /// Passing null or empty clears the override, and the lookup falls through to the command
        /// line.
        /// </summary>
        public static void Override(string url) => _override = string.IsNullOrEmpty(url) ? null : Trim(url);

        public static void SetPersistentServer(string url)
        {
            if (string.IsNullOrEmpty(url)) PlayerPrefs.DeleteKey(PREF_SERVER);
            else PlayerPrefs.SetString(PREF_SERVER, Trim(url));
            // Save flushes PlayerPrefs to storage at once, so the change survives a crash.
            PlayerPrefs.Save();
        }

        public static string Url(string path)
        {
            if (string.IsNullOrEmpty(path)) return BaseUrl;
            // Absolute http(s) URLs pass through unchanged; for example, "api/x" becomes BaseUrl +
            // "/api/x".
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return path;
            if (path[0] != '/') return BaseUrl + "/" + path;
            return BaseUrl + path;
        }

        public static string WsUrl(string pathWithQuery)
        {
            var b = BaseUrl;
            string ws = b.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" + b.Substring(8)
                      : b.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "ws://" + b.Substring(7) : b;
            if (pathWithQuery.Length <= 0 || pathWithQuery[0] != '/') return ws + "/" + pathWithQuery;
            return ws + pathWithQuery;
        }
        static string Trim(string u)
        {
            u = u.Trim();
            while (u.Length > 1 && u[u.Length - 1] == '/') u = u.Substring(0, u.Length - 1);
            return u;
        }
        static string CommandLineServer()
        {
            try
            {
                var a = Environment.GetCommandLineArgs();
                // The loop stops one argument short, so a "-server" flag always has a value after
                // it; a trailing flag is ignored, and any exception yields null.
                for (int i = 0; i < a.Length - 1; i++)
                    if (string.Equals(a[i], "-server", StringComparison.OrdinalIgnoreCase)) return a[i + 1];
            }
            catch { }
            return null;
        }
    }
}

/*
 * Holds login state in static members: the token and email are persisted in PlayerPrefs, while the
 * nickname, flags and session id live in memory. The token is read from PlayerPrefs once and then
 * cached; SetToken updates the cache and storage together. Clear resets everything on logout or
 * expiry, and RaiseUnauthorized lets the network layer notify listeners.
 */
using System;
using UnityEngine;

namespace FenleZo.Net
{
    /// <summary>로그인 상태(토큰·이메일·닉네임)의 출처.</summary>
    public static class AuthSession
    {
        public const string TOKEN_KEY = "abrpg_token";
        public const string EMAIL_KEY = "abrpg_email";

        /// <summary>서버가 401을 돌려줬을 때 알린다.</summary>
        public static event Action OnUnauthorized;

        private static string _token;
        private static bool _loaded;

        public static bool IsAdmin;
        public static bool TutorialDone;
        public static string SessionId;

        public static string Token
        {
            get
            {
                // Lazy first read; a stored empty string becomes null, so IsLoggedIn is false.
                if (!_loaded)
                {
                    _token = PlayerPrefs.GetString(TOKEN_KEY, "");
                    if (_token.Length == 0) _token = null;
                    _loaded = true;
                }
                return _token;
            }
        }

        public static bool IsLoggedIn => !string.IsNullOrEmpty(Token);

        public static void SetToken(string t)
        {
            _token = string.IsNullOrEmpty(t) ? null : t;
            // Marking the cache as loaded stops a later Token read from replacing this value with
            // the stored one.
            _loaded = true;
            if (_token == null) PlayerPrefs.DeleteKey(TOKEN_KEY);
            else PlayerPrefs.SetString(TOKEN_KEY, _token);
            // Flushes the change to disk right away instead of waiting for a later save.
            PlayerPrefs.Save();
        }

        /// <summary>로그아웃/세션 만료 시 로컬 인증 상태를 한 번에 비운다.</summary>
        public static void Clear()
        {
            SetToken(null);
            Email = null;
            Nickname = "";
            IsAdmin = false;
            TutorialDone = false;
            SessionId = null;
        }

        public static string Email
        {
            // Not cached: each read goes to PlayerPrefs and returns "" rather than null when
            // nothing is stored, including after Clear.
            get => PlayerPrefs.GetString(EMAIL_KEY, "");
            set
            {
                if (string.IsNullOrEmpty(value)) PlayerPrefs.DeleteKey(EMAIL_KEY);
                else PlayerPrefs.SetString(EMAIL_KEY, value);
            }
        }

        public static string Nickname = "";

        internal static void RaiseUnauthorized() => OnUnauthorized?.Invoke();
    }
}

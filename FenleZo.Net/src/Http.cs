/*
 * Runs JSON HTTP calls as coroutines on ApiRunner. Get and Post forward to Send, which returns an
 * ApiHandle the caller can poll or cancel. Send refuses if the game is quitting; otherwise Routine
 * sends the request with JSON headers and an optional bearer token from AuthSession. Routine maps
 * failures to ApiError, retries transient ones with growing delays, and ends by calling onOk or
 * onErr once, or neither if cancelled. PostBlocking is a separate synchronous path through
 * HttpWebRequest that reports failure as a string.
 */
using System;
using System.Collections;
using System.Net;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json.Linq;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;

namespace FenleZo.Net
{
    /// <summary>
    /// Shared between caller and Routine. Routine sets Req while a request is in flight and clears
    /// it afterwards, and it sets IsDone when it finishes.
    /// </summary>
    public sealed class ApiHandle
    {
        internal UnityWebRequest Req;
        public bool IsDone { get; internal set; }
        public bool IsCancelled { get; private set; }
        public float Progress
        {
            get
            {
                // Uses the larger of upload and download progress. Between retry attempts Req is
                // null, so progress reads 0 until the handle is done.
                if (Req != null) return Mathf.Max(Req.uploadProgress, Req.downloadProgress);
                return IsDone ? 1f : 0f;
            }
        }
        public ulong DownloadedBytes => Req != null ? Req.downloadedBytes : 0UL;

        /// <summary>
        /// Has no effect once finished. Routine notices the flag after the current request returns
        /// or after a backoff wait, then marks the handle done without any callback.
        /// </summary>
        public void Cancel()
        {
            if (IsDone || IsCancelled) return;
            IsCancelled = true;
            try { Req?.Abort(); } catch { }
        }
    }

    internal static class Http
    {
        internal const string CT_JSON = "application/json";

        internal static ApiHandle Get(string path, bool auth,
            Action<string> onOk, Action<ApiError> onError, int timeoutSec = NetConfig.TIMEOUT_SEC, int maxRetry = NetConfig.GET_RETRY)
            => Send("GET", path, null, auth, onOk, onError, timeoutSec, maxRetry);

        internal static ApiHandle Post(string path, string json, bool auth,
            Action<string> onOk, Action<ApiError> onErr, int timeoutSec = NetConfig.TIMEOUT_SEC)
            => Send("POST", path, json ?? "{}", auth, onOk, onErr, timeoutSec, 0);

        internal static ApiHandle Send(string method, string path, string body, bool auth,
            Action<string> onOk, Action<ApiError> onErr, int timeoutSec, int retries)
        {
            var h = new ApiHandle();
            if (ApiRunner.Quitting)
            {
                // In this case the handle is done and the error callback has run before Send
                // returns.
                h.IsDone = true;
                onErr?.Invoke(new ApiError(ApiErrorKind.Network, 0, "게임이 종료 중이라 요청을 보낼 수 없습니다."));
                return h;
            }
            ApiRunner.Run(Routine(method, NetConfig.Url(path), body, auth, timeoutSec, retries, h, onOk, onErr));
            return h;
        }

        static IEnumerator Routine(string method, string url, string body, bool auth,
            int timeoutSec, int retries, ApiHandle h, Action<string> onOk, Action<ApiError> onErr)
        {
            // The body is encoded once and reused by every attempt. GET passes null, so no upload
            // handler is attached.
            byte[] payload = body == null ? null : Encoding.UTF8.GetBytes(body);
            int attempt = 0;
            while (true)
            {
                ApiError err = null;
                string text = null;
                // A fresh request is built for each attempt and disposed at the end of the block.
                using (var req = new UnityWebRequest(url, method))
                {
                    if (payload != null)
                    {
                        req.uploadHandler = new UploadHandlerRaw(payload);
                        req.uploadHandler.contentType = CT_JSON;
                    }
                    req.downloadHandler = new DownloadHandlerBuffer();
                    req.SetRequestHeader("Content-Type", CT_JSON);
                    req.SetRequestHeader("Accept", CT_JSON);
                    string tok = auth ? AuthSession.Token : null;
                    if (!string.IsNullOrEmpty(tok)) req.SetRequestHeader("Authorization", "Bearer " + tok);
                    req.timeout = timeoutSec;
                    h.Req = req;
                    yield return req.SendWebRequest();
                    // A cancelled request ends here without calling either callback, whatever the
                    // response was.
                    if (h.IsCancelled) { h.IsDone = true; h.Req = null; yield break; }

                    long code = req.responseCode;
                    if (req.result == UnityWebRequest.Result.Success)
                    {
                        text = req.downloadHandler.text;
                    }
                    else if (req.result == UnityWebRequest.Result.ProtocolError)
                    {
                        string bodyText = req.downloadHandler != null ? req.downloadHandler.text : null;
                        // For HTTP error statuses, the response body may carry a server message
                        // and a flag, which ApiError.FromStatus folds into the error.
                        NetJson.ReadErrorBody(bodyText, out string servMsg, out bool newRel);
                        err = ApiError.FromStatus(code, servMsg, newRel, bodyText);
                    }
                    else
                    {
                        string em = req.error ?? "";
                        // Connection failures whose message mentions "timeout" become Timeout
                        // errors; all others become Network errors.
                        err = em.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
                            ? ApiError.Timeout() : ApiError.Network(em);
                    }
                    h.Req = null;
                }

                if (err == null)
                {
                    h.IsDone = true;
                    onOk?.Invoke(text);
                    yield break;
                }

                // Only Network, Timeout and Server errors are retried, and only while attempts
                // remain; any other kind fails at once.
                bool transient = err.Kind == ApiErrorKind.Network || err.Kind == ApiErrorKind.Timeout || err.Kind == ApiErrorKind.Server;
                if (attempt < retries && transient)
                {
                    // The delay grows linearly: one backoff unit after the first failure, two
                    // after the second. It is counted in unscaled time, so a paused timescale does
                    // not stall it.
                    float wait = NetConfig.RETRY_BACKOFF_SEC * (attempt + 1);
                    float t = 0f;
                    while (t < wait) { t += Time.unscaledDeltaTime; yield return null; }
                    if (h.IsCancelled) { h.IsDone = true; yield break; }
                    attempt++;
                    continue;
                }
                // Unauthorized errors notify AuthSession before the caller's error callback runs.
                if (err.Kind == ApiErrorKind.Unauthorized) AuthSession.RaiseUnauthorized();
                h.IsDone = true;
                onErr?.Invoke(err);
                yield break;
            }
        }

        /// <summary>
        /// 동기(블로킹) POST. 2xx 응답이면 true, 실패하면 예외 대신 error에 메시지를 담고 false를 돌려준다.
        /// </summary>
        internal static bool PostBlocking(string path, string json, bool auth, int timeoutMs, out string error)
        {
            // Blocks the calling thread for up to timeoutMs for the connection and again for
            // reading and writing. It makes no retry. Error statuses make GetResponse throw, so
            // they arrive in the catch as a message.
            error = null;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(NetConfig.Url(path));
                req.Method = "POST";
                req.ContentType = CT_JSON;
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                string tok = auth ? AuthSession.Token : null;
                if (!string.IsNullOrEmpty(tok)) req.Headers["Authorization"] = "Bearer " + tok;
                byte[] bytes = Encoding.UTF8.GetBytes(json ?? "{}");
                req.ContentLength = bytes.Length;
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return (int)resp.StatusCode >= 200 && (int)resp.StatusCode < 300;
            }
            catch (Exception e)
            {
                error = e.Message;
                return false;
            }
        }
    }
}

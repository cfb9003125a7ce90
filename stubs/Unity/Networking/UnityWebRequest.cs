// Stand-in for Unity's UnityWebRequest (real HTTP through HttpClient, so timeouts, status codes and retries behave as in the game).
//
// The request runs on a worker thread; SendWebRequest returns an AsyncOperation whose isDone turns
// true when it ends, so `yield return req.SendWebRequest()` and `while (!op.isDone)` work as written.
//   2xx                          -> result Success
//   any other status             -> result ProtocolError, responseCode set, body kept in the download handler
//   no connection / DNS failure  -> result ConnectionError, error "Cannot connect to destination host"
//   timeout (seconds, 0 = none)  -> result ConnectionError, error "Request timeout"
//   Abort()                      -> result ConnectionError, error "Request aborted"
//
// Host map: the environment variable FENLEZO_HOST_MAP sends requests for a named host to another
// base URL, read on every send. Entries are `host=baseUrl`, separated by ';' or ','; the key may
// carry a port (`host:port`). The request keeps its path and query under the new base, e.g.
//   FENLEZO_HOST_MAP="game-downloads.example=http://127.0.0.1:5180"
// turns https://game-downloads.example/downloads/unity-latest.json?t=1
// into  http://127.0.0.1:5180/downloads/unity-latest.json?t=1
// (this is how AutoUpdater's fixed MANIFEST_URL reaches stubs/GameServer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string HostMapVariable = "FENLEZO_HOST_MAP";

        static readonly HttpClient Client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.All,
        }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        UnityWebRequestAsyncOperation _op;
        CancellationTokenSource _cts;
        volatile bool _aborted;
        volatile bool _headersIn;
        long _contentLength = -1;
        long _downloaded;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri)
            => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds for the whole request; 0 means no limit.</summary>
        public int timeout { get; set; }

        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; } = -1;
        public string error { get; private set; }

        public ulong downloadedBytes => (ulong)Interlocked.Read(ref _downloaded);

        public float uploadProgress => _op != null && (_op.isDone || _headersIn) ? 1f : 0f;

        public float downloadProgress
        {
            get
            {
                if (_op == null) return 0f;
                if (_op.isDone) return 1f;
                long len = Interlocked.Read(ref _contentLength);
                return len > 0 ? Math.Min(1f, (float)((double)Interlocked.Read(ref _downloaded) / len)) : 0f;
            }
        }

        /// <summary>A later value for the same name replaces the earlier one.</summary>
        public void SetRequestHeader(string name, string value)
        {
            if (_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be altered");
            _headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again");
            _op = new UnityWebRequestAsyncOperation { webRequest = this };
            _cts = new CancellationTokenSource();
            if (timeout > 0) _cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            var token = _cts.Token;
            Task.Run(() => Run(token));
            return _op;
        }

        public void Abort()
        {
            if (_op == null || _op.isDone) return;
            _aborted = true;
            try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            Abort();
            if (_op == null || _op.isDone)
            {
                downloadHandler?.Dispose();
                uploadHandler?.Dispose();
            }
        }

        /// <summary>Escapes text for a URL query or path part: space becomes '+', as in Unity.</summary>
        public static string EscapeURL(string s) => s == null ? null : WebUtility.UrlEncode(s);

        async Task Run(CancellationToken token)
        {
            try
            {
                using (var msg = new HttpRequestMessage(new HttpMethod(method ?? "GET"), MapHost(url)))
                {
                    if (uploadHandler != null)
                    {
                        msg.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                        if (!string.IsNullOrEmpty(uploadHandler.contentType))
                            msg.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                    }
                    foreach (var h in _headers)
                    {
                        bool contentHeader = h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase);
                        if (contentHeader)
                        {
                            // Without a body there is nothing to describe, so the header is dropped.
                            if (msg.Content == null) continue;
                            msg.Content.Headers.Remove(h.Key);
                            msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                        else msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }

                    using (var resp = await Client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                    {
                        _headersIn = true;
                        responseCode = (long)resp.StatusCode;
                        long? len = resp.Content.Headers.ContentLength;
                        Interlocked.Exchange(ref _contentLength, len ?? -1);
                        var dh = downloadHandler;
                        dh?.Begin(len);
                        using (var body = await resp.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                        {
                            var buf = new byte[64 * 1024];
                            int n;
                            while ((n = await body.ReadAsync(buf, 0, buf.Length, token).ConfigureAwait(false)) > 0)
                            {
                                dh?.Receive(buf, n);
                                Interlocked.Add(ref _downloaded, n);
                            }
                        }
                        dh?.Complete();
                        int code = (int)resp.StatusCode;
                        if (code >= 200 && code < 300) result = Result.Success;
                        else
                        {
                            error = "HTTP/1.1 " + code + " " + resp.ReasonPhrase;
                            result = Result.ProtocolError;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Fail(Result.ConnectionError, _aborted ? "Request aborted" : "Request timeout");
            }
            catch (HttpRequestException e)
            {
                Fail(Result.ConnectionError, e.HttpRequestError == HttpRequestError.NameResolutionError
                    ? "Cannot resolve destination host" : "Cannot connect to destination host");
            }
            catch (IOException e)
            {
                Fail(Result.ConnectionError, "Connection error: " + e.Message);
            }
            catch (Exception e)
            {
                // A handler that cannot take the body (a file that cannot be written, a bad URL).
                Fail(Result.DataProcessingError, e.Message);
            }
            finally
            {
                _op.SetDone();
            }
        }

        void Fail(Result r, string message)
        {
            error = message;
            result = r;
            try { downloadHandler?.Aborted(); } catch { }
        }

        /// <summary>Applies FENLEZO_HOST_MAP (see the top of this file) to an absolute URL.</summary>
        internal static Uri MapHost(string url)
        {
            var uri = new Uri(url, UriKind.Absolute);
            string map = Environment.GetEnvironmentVariable(HostMapVariable);
            if (string.IsNullOrWhiteSpace(map)) return uri;
            foreach (var entry in map.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = entry.IndexOf('=');
                if (eq <= 0) continue;
                string key = entry.Substring(0, eq).Trim();
                string target = entry.Substring(eq + 1).Trim();
                bool match = string.Equals(key, uri.Host, StringComparison.OrdinalIgnoreCase)
                          || string.Equals(key, uri.Authority, StringComparison.OrdinalIgnoreCase);
                if (!match || !Uri.TryCreate(target, UriKind.Absolute, out var baseUri)) continue;
                string prefix = baseUri.AbsolutePath.TrimEnd('/');
                return new UriBuilder(baseUri.Scheme, baseUri.Host, baseUri.Port, prefix + uri.AbsolutePath)
                {
                    Query = uri.Query.TrimStart('?'),
                }.Uri;
            }
            return uri;
        }
    }
}

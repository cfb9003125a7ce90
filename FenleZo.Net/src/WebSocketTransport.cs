/*
 * Carries multiplayer messages as JSON text over a client WebSocket, moving work between
 * background IO tasks and a per-update Pump. Connect opens the socket and reads one handshake
 * message on a background task, then posts the outcome through MainThread. On "created" or
 * "joined" it attaches the socket, which starts the receive loop, the send loop and the Pump. Send
 * queues serialized frames that SendLoop writes one at a time. ReceiveLoop rebuilds whole messages
 * into an inbox that Pump parses and dispatches. ReceiveLoop always ends with a local-closed
 * sentinel, which Pump turns into HandleClosed and the OnClose callback.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
namespace FenleZo.Net
{
    /// <summary>
    /// Handed to the success callback; Pid and Code come from the server handshake.
    /// </summary>
    public sealed class MpConnectResult
    {
        public WebSocketTransport Transport;
        public int Pid;
        public string Code;
    }

    /// <summary>WebSocket 전송 구현. 백그라운드 IO + 메인 스레드 Pump 디스패치.</summary>
    public sealed class WebSocketTransport : INetTransport
    {
        ClientWebSocket _ws;
        CancellationTokenSource _cts;
        /// <summary>
        /// Filled by ReceiveLoop with complete message texts plus locally made ctrl frames, and
        /// drained only by Pump.
        /// </summary>
        readonly ConcurrentQueue<string> _inbox = new ConcurrentQueue<string>();
        readonly ConcurrentQueue<string> _outbox = new ConcurrentQueue<string>();
        /// <summary>
        /// Starts at 0 and is released once per queued frame. SendLoop drains the whole outbox on
        /// each wake, so leftover counts only cause empty passes.
        /// </summary>
        readonly SemaphoreSlim _sendSignal = new SemaphoreSlim(0);
        /// <summary>
        /// Volatile because both background loops read it while Close and HandleClosed set it on
        /// the update thread.
        /// </summary>
        volatile bool _closed;
        public int Pid;
        public string Code = "";
        /// <summary>
        /// Guards against subscribing Pump twice or unsubscribing it when it was never added.
        /// </summary>
        bool _pumping;
        Action<int, NetMessage> _onMessage;
        Action<int, string, bool> _onPeer;
        Action _onHostLeft;
        Action _onClose;

        public bool IsOpen => !_closed && _ws != null && _ws.State == WebSocketState.Open;

        public void OnMessage(Action<int, NetMessage> cb) => _onMessage = cb;
        public void OnPeer(Action<int, string, bool> cb) => _onPeer = cb;
        public void OnHostLeft(Action cb) => _onHostLeft = cb;
        public void OnClose(Action cb) => _onClose = cb;

        /// <summary>
        /// Runs only after a successful handshake, inside a MainThread callback. Both loops are
        /// started without being awaited, and their exceptions are handled inside them.
        /// </summary>
        internal void Attach(ClientWebSocket ws, CancellationTokenSource cts)
        {
            _ws = ws; _cts = cts;
            StartPump();
            _ = ReceiveLoop();
            _ = SendLoop();
        }

        void StartPump()
        {
            if (_pumping) return;
            _pumping = true;
            ApiRunner.OnUpdate += Pump;
            _ = ApiRunner.I; // ensure runner exists
        }

        void StopPump()
        {
            if (!_pumping) return;
            _pumping = false;
            ApiRunner.OnUpdate -= Pump;
        }

        /// <summary>
        /// Serialization happens on the caller's thread; a frame that fails is logged and dropped,
        /// and nothing is queued after closing.
        /// </summary>
        public void Send(object to, NetMessage msg)
        {
            if (_closed || msg == null) return;
            string json;
            try { json = NetJson.Serialize(new OutFrame { To = to, Msg = msg }); }
            catch (Exception e) { Debug.LogWarning("[Mp] 메시지 직렬화 실패: " + e.Message); return; }
            _outbox.Enqueue(json);
            // Release exceptions are swallowed, so Send never throws after the semaphore stops
            // accepting releases.
            try { _sendSignal.Release(); } catch { }
        }

        async Task SendLoop()
        {
            try
            {
                while (!_closed)
                {
                    // Cancelling _cts, as Close does, ends this wait with
                    // OperationCanceledException, which exits the loop quietly.
                    await _sendSignal.WaitAsync(_cts.Token).ConfigureAwait(false);
                    while (_outbox.TryDequeue(out var json))
                    {
                        // If the socket has left the Open state, the loop returns and any frames
                        // still queued are never sent.
                        if (_ws.State != WebSocketState.Open) return;
                        var b = Encoding.UTF8.GetBytes(json);
                        // Each send is awaited before the next starts, because a ClientWebSocket
                        // allows only one send in flight at a time.
                        await _ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception) { /* socket send failed — HandleClosed via ReceiveLoop */ }
        }

        async Task ReceiveLoop()
        {
            // A message larger than 16 KB arrives in several reads; the pieces are joined in sb
            // until EndOfMessage.
            var buf = new byte[16 * 1024];
            var sb = new StringBuilder();
            try
            {
                while (!_closed && _ws.State == WebSocketState.Open)
                {
                    var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), _cts.Token).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    sb.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
                    if (r.EndOfMessage) { _inbox.Enqueue(sb.ToString()); sb.Clear(); }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception e) { _inbox.Enqueue("{\"ctrl\":\"local-error\",\"reason\":" + NetJson.Serialize(e.Message) + "}"); }
            // Queued however the loop ended, cancellation included, so Pump always learns that the
            // socket is gone.
            _inbox.Enqueue("{\"ctrl\":\"local-closed\"}");
        }
        /// <summary>
        /// Drains every queued text on each update. Unparseable text is skipped. Frames with a
        /// "ctrl" field are handled locally, and all other frames must carry "from" and "msg".
        /// </summary>
        void Pump()
        {
            while (_inbox.TryDequeue(out var text))
            {
                JObject o;
                try { o = JObject.Parse(text); } catch { continue; }
                var ctrl = o["ctrl"];
                if (ctrl != null)
                {
                    switch ((string)ctrl)
                    {
                        // Missing fields fall back to pid 0, an empty name, and joined=false.
                        case MpProtocol.T_PEER: _onPeer?.Invoke((int?)o["pid"] ?? 0, (string)o["name"] ?? "", (bool?)o["joined"] == true); break;
                        case "host-left": _onHostLeft?.Invoke(); break;
                        // Returns at once, because HandleClosed unsubscribes Pump and nothing
                        // further should be dispatched.
                        case "local-closed": HandleClosed(); return;
                        case "local-error": Debug.LogWarning("[Mp] 소켓 오류: " + (string)o["reason"]); break;
                    }
                    continue;
                }
                var from = o["from"];
                var msgTok = o["msg"];
                if (from == null || msgTok == null) continue;
                NetMessage msg;
                try { msg = msgTok.ToObject<NetMessage>(NetJson.Serializer); }
                catch (Exception e) { Debug.LogWarning("[Mp] 메시지 파싱 실패: " + e.Message); continue; }
                _onMessage?.Invoke((int)from, msg);
            }
        }

        /// <summary>
        /// Runs only the first time; it marks the transport closed and then raises OnClose.
        /// </summary>
        void HandleClosed()
        {
            if (_closed) return;
            _closed = true;
            StopPump();
            _onClose?.Invoke();
        }

        /// <summary>
        /// Unlike HandleClosed, this does not raise OnClose. The ReceiveLoop still queues its
        /// closing frame, but Pump is already unsubscribed, so that frame is never handled. A
        /// repeat call only makes sure Pump is unsubscribed.
        /// </summary>
        public void Close()
        {
            if (_closed) { StopPump(); return; }
            _closed = true;
            StopPump();
            try { _cts?.Cancel(); } catch { }
            try { _ws?.Abort(); } catch { }
            try { _ws?.Dispose(); } catch { }
        }

        /// <summary>
        /// Returns immediately, and the result arrives later through onOk or onError on the
        /// MainThread drain. A solo role fails at once. An empty name becomes "player", and the
        /// room code is upper-cased and sent only for guests.
        /// </summary>
        public static void Connect(NetRole role, string playerName, string roomCode,
            Action<MpConnectResult> onOk, Action<string> onError, int timeoutSec = 12)
        {
            if (role == NetRole.Solo) { onError?.Invoke("솔로 역할로는 접속할 수 없습니다"); return; }
            string q = "role=" + (role == NetRole.Host ? "host" : "guest")
                 + "&name=" + Uri.EscapeDataString(string.IsNullOrEmpty(playerName) ? "player" : playerName);
            if (role == NetRole.Guest) q += "&room=" + Uri.EscapeDataString((roomCode ?? "").ToUpperInvariant());
            var url = NetConfig.WsUrl("/mp?" + q);
            // Hooked before the async work starts, so the posted result has a consumer.
            MainThread.EnsureHooked();
            var t = new WebSocketTransport();
            var cts = new CancellationTokenSource();
            _ = ConnectAsync(url, t, cts, timeoutSec, onOk, onError);
        }

        static async Task ConnectAsync(string url, WebSocketTransport t, CancellationTokenSource cts, int timeoutSec,
            Action<MpConnectResult> onOk, Action<string> onError)
        {
            var ws = new ClientWebSocket();
            string error = null;
            JObject hand = null;
            try
            {
                // The linked token ends the wait after timeoutSec, and that single deadline covers
                // both the connect and the handshake read.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(timeoutSec));
                    await ws.ConnectAsync(new Uri(url), timeout.Token).ConfigureAwait(false);
                    var buf = new byte[8192];
                    var sb = new StringBuilder();
                    WebSocketReceiveResult r;
                    do
                    {
                        r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), timeout.Token).ConfigureAwait(false);
                        sb.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
                    } while (!r.EndOfMessage);
                    // The handshake is the first complete message, and a parse failure is reported
                    // like any other connect error.
                    hand = JObject.Parse(sb.ToString());
                }
            }
            catch (OperationCanceledException) { error = "연결 시간이 초과되었습니다"; }
            catch (Exception e) { error = "연결 실패: " + e.Message; }
            // Everything after the network work runs inside MainThread.Post, so Attach and the
            // user callbacks run on the update thread and not on the IO task.
            MainThread.Post(() =>
            {
                if (error != null) { try { ws.Abort(); } catch { } onError?.Invoke(error); return; }
                var ctrl = (string)hand["ctrl"];
                if (ctrl == MpProtocol.T_REJECT)
                {
                    var reason = (string)hand["reason"];
                    try { ws.Abort(); } catch { }
                    // Only "full" and "no-room" get specific messages; any other reason gets the
                    // generic rejection text.
                    onError?.Invoke(reason == "full" ? "방이 가득 찼습니다" : (reason == "no-room" ? "방을 찾을 수 없습니다" : "입장이 거부되었습니다"));
                    return;
                }
                // Any handshake other than "created" or "joined" aborts the socket, so no
                // transport is attached.
                if (ctrl != "created" && ctrl != "joined")
                {
                    try { ws.Abort(); } catch { }
                    onError?.Invoke("서버가 예상치 못한 응답을 보냈습니다");
                    return;
                }
                // A missing pid becomes 0 and a missing code becomes "".
                t.Pid = (int?)hand["pid"] ?? 0;
                t.Code = (string)hand["code"] ?? "";
                t.Attach(ws, cts);
                onOk?.Invoke(new MpConnectResult { Transport = t, Pid = t.Pid, Code = t.Code });
            });
        }
    }

    /// <summary>
    /// A static queue of callbacks that background tasks post and ApiRunner.OnUpdate drains. It is
    /// hooked once per process.
    /// </summary>
    internal static class MainThread
    {
        static readonly ConcurrentQueue<Action> _q = new ConcurrentQueue<Action>();
        static bool _hooked;
        public static void EnsureHooked() { if (_hooked) return; _hooked = true; ApiRunner.OnUpdate += Drain; _ = ApiRunner.I; }
        public static void Post(Action a) { if (a != null) _q.Enqueue(a); }
        static void Drain()
        {
            while (_q.TryDequeue(out var a))
            {
                // Each callback is wrapped in its own try, so one that throws is logged and the
                // rest of the queue still runs.
                try { a(); } catch (Exception e) { Debug.LogError("[Mp] 메인 스레드 콜백 예외: " + e); }
            }
        }
    }
}

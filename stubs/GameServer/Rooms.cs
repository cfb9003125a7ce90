// Stand-in for the game server's multiplayer relay (FenleZo.Net's WebSocketTransport): rooms made by
// a host and joined by code, whose members' messages are passed on unchanged. Codes are 4 characters,
// what the game's join field (MpRoomModal) takes.
//
//   connect  ws://HOST/mp?role=host&name=N          -> {"ctrl":"created","pid":0,"code":"ABCD"}
//            ws://HOST/mp?role=guest&name=N&room=C  -> {"ctrl":"joined","pid":1..,"code":"C"}
//                                                      or {"ctrl":"reject","reason":"no-room"|"full"|"bad-role"}
//   client sends {"to":PID|"all","msg":{...}}; the targets get {"from":SENDER_PID,"msg":{...}}
//   ("all" means every other member; no "to" means the host).
//   When a guest joins or leaves, the others get {"ctrl":"peer","pid":P,"name":N,"joined":true|false};
//   a joining guest is also told of each member already in. When the host leaves, the guests get
//   {"ctrl":"host-left"}, their sockets are closed and the room is gone.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    static class Rooms
    {
        public const int MaxMembers = 4;
        const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        sealed class Member
        {
            public int Pid;
            public string Name;
            public WebSocket Socket;
            public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
        }

        sealed class Room
        {
            public string Code;
            public readonly List<Member> Members = new List<Member>();
        }

        static readonly object Lock = new object();
        static readonly Dictionary<string, Room> All = new Dictionary<string, Room>();

        public static async Task Handle(HttpContext c)
        {
            if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
            string role = c.Request.Query["role"];
            string name = c.Request.Query["name"];
            string code = ((string)c.Request.Query["room"] ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(name)) name = "player";
            var ws = await c.WebSockets.AcceptWebSocketAsync();

            Room room = null;
            var me = new Member { Name = name, Socket = ws };
            string reject = null;
            List<Member> others;
            lock (Lock)
            {
                if (role == "host")
                {
                    room = new Room { Code = NewCode() };
                    me.Pid = 0;
                    room.Members.Add(me);
                    All[room.Code] = room;
                }
                else if (role == "guest")
                {
                    if (!All.TryGetValue(code, out room)) reject = "no-room";
                    else if (room.Members.Count >= MaxMembers) reject = "full";
                    else
                    {
                        int pid = 1;
                        while (room.Members.Any(m => m.Pid == pid)) pid++;
                        me.Pid = pid;
                        room.Members.Add(me);
                    }
                }
                else reject = "bad-role";
                others = room == null || reject != null ? new List<Member>() : room.Members.Where(m => m != me).ToList();
            }

            if (reject != null)
            {
                await Send(me, new JsonObject { ["ctrl"] = "reject", ["reason"] = reject });
                await CloseQuietly(me);
                return;
            }

            await Send(me, new JsonObject { ["ctrl"] = role == "host" ? "created" : "joined", ["pid"] = me.Pid, ["code"] = room.Code });
            foreach (var o in others)
            {
                await Send(me, Peer(o, true));
                await Send(o, Peer(me, true));
            }

            try { await Relay(room, me); }
            finally { await Leave(room, me); }
        }

        static async Task Relay(Room room, Member me)
        {
            var buf = new byte[16 * 1024];
            var sb = new StringBuilder();
            while (me.Socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult r;
                try { r = await me.Socket.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None); }
                catch (Exception) { return; }
                if (r.MessageType == WebSocketMessageType.Close) return;
                sb.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
                if (!r.EndOfMessage) continue;
                string text = sb.ToString();
                sb.Clear();

                JsonObject frame;
                try { frame = JsonNode.Parse(text) as JsonObject; } catch { continue; }
                if (frame == null || frame["msg"] == null) continue;
                var to = frame["to"];
                bool all = State.Str(to) == "all";
                // A missing "to" is the host (pid 0), in case a serializer leaves out a zero.
                int target = all ? -1 : State.Int(to);
                List<Member> targets;
                lock (Lock) targets = room.Members.Where(m => m != me && (all || m.Pid == target)).ToList();
                var outFrame = new JsonObject { ["from"] = me.Pid, ["msg"] = frame["msg"].DeepClone() };
                foreach (var t in targets) await Send(t, outFrame);
            }
        }

        static async Task Leave(Room room, Member me)
        {
            List<Member> rest;
            bool hostLeft = me.Pid == 0;
            lock (Lock)
            {
                room.Members.Remove(me);
                rest = room.Members.ToList();
                if (hostLeft) { All.Remove(room.Code); room.Members.Clear(); }
            }
            foreach (var o in rest)
            {
                if (hostLeft)
                {
                    await Send(o, new JsonObject { ["ctrl"] = "host-left" });
                    await CloseQuietly(o);
                }
                else await Send(o, Peer(me, false));
            }
            await CloseQuietly(me);
        }

        static JsonObject Peer(Member m, bool joined)
            => new JsonObject { ["ctrl"] = "peer", ["pid"] = m.Pid, ["name"] = m.Name, ["joined"] = joined };

        static string NewCode()
        {
            string code;
            do code = new string(Enumerable.Range(0, 4).Select(_ => CodeChars[Random.Shared.Next(CodeChars.Length)]).ToArray());
            while (All.ContainsKey(code));
            return code;
        }

        /// <summary>One send at a time per socket; a socket that is gone is skipped.</summary>
        static async Task Send(Member m, JsonObject o)
        {
            var bytes = Encoding.UTF8.GetBytes(o.ToJsonString());
            await m.SendLock.WaitAsync();
            try
            {
                if (m.Socket.State == WebSocketState.Open)
                    await m.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception) { }
            finally { m.SendLock.Release(); }
        }

        /// <summary>Sends the close frame without waiting for the other side's answer.</summary>
        static async Task CloseQuietly(Member m)
        {
            var ws = m.Socket;
            await m.SendLock.WaitAsync();
            try
            {
                if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            }
            catch (Exception) { }
            finally { m.SendLock.Release(); }
        }
    }
}

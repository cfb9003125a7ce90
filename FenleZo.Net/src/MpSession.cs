/*
 * Holds one player's network role, own id, peer table and transport. Each outgoing call checks the
 * role and the transport before sending, so a solo session, which has no transport, sends nothing.
 * Incoming messages reach Handle only when the transport is a WebSocketTransport. Handle filters
 * them by role before raising callbacks: input and action go only to the host, snapshots go only
 * to a guest, and peer changes and blueprints go to both. The peer table is updated both from the
 * transport's peer event and from in-band peer messages, in each case before OnPeerChange fires.
 */
using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Sim;
namespace FenleZo.Net
{
    /// <summary>멀티플레이 세션. Host=권위 시뮬, Guest=입력 송신 후 스냅샷 수신. UI/Sim과 직접 상태 공유 없음.</summary>
    public sealed class MpSession
    {
        public NetRole Role { get; private set; }
        public int SelfId { get; private set; }
        /// <summary>
        /// Maps pid to display name; a null name is stored as "".
        /// </summary>
        public readonly Dictionary<int, string> Peers = new Dictionary<int, string>();
        INetTransport _transport;
        public System.Action<int, InputCommand> OnInput;
        public System.Action<int, ActionCommand> OnAction;
        public System.Action<NetSnapshot> OnSnapshot;
        public System.Action<int, bool, string> OnPeerChange;
        public System.Action<int, List<Blueprint>> OnBlueprints;

        public MpSession(NetRole role, int selfId = -1, INetTransport transport = null)
        {
            Role = role;
            // A negative selfId falls back to 0 whatever the role.
            SelfId = selfId >= 0 ? selfId : (role == NetRole.Host ? 0 : 0);
            _transport = transport;
            // Other transport types are kept for sending, but no receive handlers are registered
            // on them here.
            if (_transport is WebSocketTransport ws)
            {
                ws.OnMessage(Handle);
                ws.OnPeer((pid, name, joined) =>
                {
                    if (joined) Peers[pid] = name ?? ""; else Peers.Remove(pid);
                    OnPeerChange?.Invoke(pid, joined, name ?? "");
                });
            }
        }

        public static MpSession Solo() => new MpSession(NetRole.Solo);
        /// <summary>
        /// True for both host and solo, since only a guest defers to another simulation.
        /// </summary>
        public bool IsAuthority => Role != NetRole.Guest;
        public bool IsHost => Role == NetRole.Host;
        public bool IsGuest => Role == NetRole.Guest;
        public bool IsSolo => Role == NetRole.Solo;
        public bool IsMultiplayer => Role != NetRole.Solo;

        public void SendInput(InputCommand input)
        {
            if (_transport == null || Role != NetRole.Guest) return;
            _transport.Send(MpProtocol.HOST_PID, new NetMessage { T = MpProtocol.T_INPUT, Input = input });
        }

        public void SendAction(ActionCommand action)
        {
            if (_transport == null || Role != NetRole.Guest) return;
            _transport.Send(MpProtocol.HOST_PID, new NetMessage { T = MpProtocol.T_ACTION, Action = action });
        }

        public void BroadcastSnapshot(NetSnapshot snap)
        {
            if (_transport == null || Role != NetRole.Host) return;
            _transport.Send(MpProtocol.TO_ALL, new NetMessage { T = MpProtocol.T_SNAPSHOT, Snap = snap });
        }

        /// <summary>
        /// The destination is passed to the transport unchanged; callers pass TO_ALL or a pid. Null
        /// or empty lists are dropped, and there is no role check.
        /// </summary>
        public void SendBlueprints(object to, List<Blueprint> blueprints)
        {
            if (_transport == null || blueprints == null || blueprints.Count == 0) return;
            _transport.Send(to, new NetMessage { T = MpProtocol.T_BPS, Blueprints = blueprints });
        }

        /// <summary>
        /// Nulling the transport turns later sends into no-ops. Peers are cleared without raising
        /// OnPeerChange.
        /// </summary>
        public void Close() { _transport?.Close(); _transport = null; Peers.Clear(); }

        void Handle(int from, NetMessage msg)
        {
            // Messages with no type are dropped, and unknown types fall through the switch and are
            // ignored.
            if (msg == null || msg.T == null) return;
            switch (msg.T)
            {
                case MpProtocol.T_INPUT:
                    if (Role == NetRole.Host && msg.Input != null) OnInput?.Invoke(from, msg.Input);
                    break;
                case MpProtocol.T_ACTION:
                    if (Role == NetRole.Host && msg.Action != null) OnAction?.Invoke(from, msg.Action);
                    break;
                case MpProtocol.T_SNAPSHOT:
                    if (Role == NetRole.Guest && msg.Snap != null) OnSnapshot?.Invoke(msg.Snap);
                    break;
                case MpProtocol.T_PEER:
                {
                    // The pid named in the message wins; otherwise the sender is the peer that
                    // changed.
                    int pid = msg.Pid ?? from;
                    // A missing Joined flag counts as a leave.
                    if (msg.Joined == true) Peers[pid] = msg.Name ?? ""; else Peers.Remove(pid);
                    OnPeerChange?.Invoke(pid, msg.Joined == true, msg.Name ?? "");
                    break;
                }
                case MpProtocol.T_BPS:
                    if (msg.Blueprints != null) OnBlueprints?.Invoke(from, msg.Blueprints);
                    break;
            }
        }
    }
}

/*
 * Connects a Sim to an MpSession according to the session's role, once, at construction. On a
 * host, guest inputs and actions are applied to the sim under the sender's pid, joining peers get
 * a player slot and a blueprint rebroadcast, and leaving peers are marked dead. HostTick
 * broadcasts a snapshot at most 15 times per second. On a guest, snapshots overwrite sim state and
 * the sim's outgoing commands and actions are forwarded to the host; a solo session wires nothing.
 */
using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Sim;
namespace FenleZo.Net
{
    public sealed class MpRuntime
    {
        public readonly FenleZo.Sim.Sim Sim;
        public readonly MpSession Net;
        /// <summary>
        /// Seconds left until the next host snapshot; it starts at 0, so the first HostTick sends
        /// at once.
        /// </summary>
        float _snapCd;
        public System.Action<Character, int> SetupPlayer;
        public System.Action OnDisconnected;
        public System.Func<List<Blueprint>> GetBlueprints;
        public System.Action<List<Blueprint>> MergeBlueprints;
        /// <summary>
        /// Inputs and actions share this counter, so their Seq values interleave; the
        /// post-increment means the first message carries 1.
        /// </summary>
        int _seq = 1;

        public MpRuntime(FenleZo.Sim.Sim sim, MpSession net) { Sim = sim; Net = net; Wire(); }

        void Wire()
        {
            if (Net.IsHost)
            {
                Net.OnInput = (pid, input) =>
                {
                    EnsurePlayer(pid);
                    Sim.ApplyInput(input.Cmd, input.Force, pid);
                };
                Net.OnAction = (pid, action) =>
                {
                    EnsurePlayer(pid);
                    if (action.Act != null) Sim.ApplyAction(action.Act, pid);
                };
                Net.OnPeerChange = (pid, joined, _) =>
                {
                    if (joined) { EnsurePlayer(pid); Net.SendBlueprints(MpProtocol.TO_ALL, GetBlueprints?.Invoke()); }
                    else DropPlayer(pid);
                };
                // The host merges what a guest sent, then rebroadcasts its full merged list, so
                // every peer ends up with the host's set.
                Net.OnBlueprints = (_, bps) => { MergeBlueprints?.Invoke(bps); Net.SendBlueprints(MpProtocol.TO_ALL, GetBlueprints?.Invoke()); };
            }
            else if (Net.IsGuest)
            {
                // A guest creates slots up to its own id before any snapshot arrives, so
                // LocalIndex points at an existing player.
                EnsurePlayer(Net.SelfId);
                Sim.LocalIndex = Net.SelfId;
                Net.OnSnapshot = s => Sim.ApplySnapshot(s);
                Net.OnBlueprints = (_, bps) => MergeBlueprints?.Invoke(bps);
                Sim.NetCommandSink = (qc, force) => Net.SendInput(new InputCommand { Pid = Net.SelfId, Cmd = qc, Force = force, Seq = _seq++ });
                Sim.NetActionSink = act => Net.SendAction(new ActionCommand { Pid = Net.SelfId, Act = act, Seq = _seq++ });
            }
        }

        public void SendMyBlueprints() { if (Net.IsGuest) Net.SendBlueprints(0, GetBlueprints?.Invoke()); }

        /// <summary>
        /// Requires Players[0] to exist, since new characters are placed relative to it. For
        /// example, with 1 player and pid 2, slots are added at lead.X+1.5 and lead.X+3.
        /// SetupPlayer runs only for the pid's own character, and only if something was added.
        /// </summary>
        void EnsurePlayer(int pid)
        {
            if (pid < 0) return;
            bool added = false;
            while (Sim.Players.Count <= pid)
            {
                var ch = Entities.MakeCharacter();
                var lead = Sim.Players[0];
                ch.X = lead.X + Sim.Players.Count * 1.5f; ch.Y = lead.Y; ch.Px = ch.X; ch.Py = ch.Y;
                Sim.Players.Add(ch);
                added = true;
            }
            if (added) SetupPlayer?.Invoke(Sim.Players[pid], pid);
        }

        /// <summary>
        /// The slot is kept rather than removed, so the indices of the other players stay valid.
        /// </summary>
        void DropPlayer(int pid)
        {
            if (pid < 0 || pid >= Sim.Players.Count) return;
            var ch = Sim.Players[pid];
            if (ch != null) { ch.Dead = true; ch.Hp = 0; }
        }
        public void HostTick(float dt)
        {
            if (!Net.IsHost) return;
            _snapCd -= dt;
            // Any overshoot is thrown away instead of carried over, so at 60 fps (dt≈0.0167 s
            // against 1/15≈0.0667 s) a snapshot goes out about every fourth or fifth frame.
            if (_snapCd > 0) return;
            _snapCd = 1f / 15f;
            Net.BroadcastSnapshot(Sim.EncodeSnapshot());
        }
        /// <summary>
        /// The sinks are cleared first, so the sim stops forwarding before the session's transport
        /// is closed.
        /// </summary>
        public void Dispose() { Sim.NetCommandSink = null; Sim.NetActionSink = null; Net.Close(); }
    }
}

/*
 * Adds a persistent multiplayer entry point to the system menu. A self-created singleton hooks the
 * menu's multiplayer action and opens the room modal. Once a transport connects, it builds a
 * session and runtime around the running simulation. Update keeps retrying the hook until the menu
 * panel exists, then drives host ticks while this side hosts. The transport, session and runtime
 * fields are set together in OnConnected and cleared together in Disconnect, and a non-null _net
 * is what refuses a second connect.
 */
using System;
using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Data;
using FenleZo.Net;
using FenleZo.Sim;
using UnityEngine;
using NetRole = FenleZo.Net.NetRole;

namespace FenleZo.UI.Menus
{
    /// <summary>
    /// Order 300 makes Unity run this component's callbacks after scripts with lower order values,
    /// such as the default 0.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public sealed class MpEntry : MonoBehaviour
    {
        public static MpEntry I { get; private set; }

        private bool _wired;
        private MpSession _net;
        private MpRuntime _runtime;
        private WebSocketTransport _transport;

        /// <summary>
        /// Runs once after the first scene loads and creates the object only if no instance exists
        /// yet; DontDestroyOnLoad keeps it, and any live session, across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (I != null) return;
            GameObject go = new GameObject("MpEntry");
            DontDestroyOnLoad(go);
            I = go.AddComponent<MpEntry>();
        }

        private void Awake()
        {
            // Only the duplicate component is destroyed, not its GameObject, so a second MpEntry
            // added anywhere cannot take over the singleton.
            if (I != null && I != this) { Destroy(this); return; }
            I = this;
        }

        private void OnDestroy()
        {
            if (I == this) I = null;
        }

        private void Update()
        {
            if (!_wired) TryWire();
            // Unscaled time keeps host ticks running when Time.timeScale is zero, for example
            // while a menu pauses the game.
            if (_runtime != null && _net != null && _net.IsHost) _runtime.HostTick(Time.unscaledDeltaTime);
        }

        private void TryWire()
        {
            UIRoot root = UIRoot.I;
            SystemMenuPanel panel = (root != null) ? root.Get<SystemMenuPanel>() : null;
            if (panel == null) return;
            // Assignment replaces any handler already on the panel, and _wired stops this from
            // running again.
            panel.OnMultiplayer = OpenModal;
            _wired = true;
        }

        private void OpenModal()
        {
            UIRoot root = UIRoot.I;
            if (root == null || root.Overlay == null) return;
            // Role and code are lambdas so the modal reads live state on every render; JoinRoom
            // adapts the string-taking ok callback by dropping the code.
            MpRoomOptions opts = new MpRoomOptions
            {
                PlayerName = DisplayName(),
                CurrentRole = () => (_net != null) ? _net.Role : NetRole.None,
                CurrentCode = () => (_transport != null) ? _transport.Code : "",
                CreateRoom = (ok, fail) => Connect(NetRole.Host, null, ok, fail),
                JoinRoom = (code, ok, fail) => Connect(NetRole.Client, code, _ => ok(), fail),
            };
            MpRoomModal.Open(root.Overlay, opts);
        }

        private static string DisplayName()
        {
            string nick = AuthSession.Nickname;
            return string.IsNullOrEmpty(nick) ? "player" : nick;
        }

        private void Connect(NetRole role, string code, Action<string> ok, Action<string> fail)
        {
            Sim.Sim sim = SimBridge.Sim;
            // Both checks report through fail, so the modal shows the reason instead of staying
            // busy.
            if (sim == null) { if (fail != null) fail("아직 세계가 준비되지 않았습니다"); return; }
            if (_net != null) { if (fail != null) fail("이미 접속 중입니다"); return; }

            WebSocketTransport.Connect(role, DisplayName(), code, r => OnConnected(sim, role, r, ok), fail, 12);
        }

        private void OnConnected(Sim.Sim sim, NetRole role, MpConnectResult result, Action<string> ok)
        {
            _transport = result.Transport;
            // Close handlers are registered before the runtime exists. The close handler checks
            // _net so that a close arriving after Disconnect already ran shows no second toast.
            _net = new MpSession(role, result.Pid, _transport);
            _transport.OnHostLeft(() => { CraftToast.Show("호스트가 방을 나갔습니다", 1.5f); Disconnect(); });
            _transport.OnClose(() => { if (_net != null) { CraftToast.Show("연결이 끊어졌습니다", 1.5f); Disconnect(); } });

            _runtime = new MpRuntime(sim, _net)
            {
                SetupPlayer = SetupNetPlayer,
                GetBlueprints = () => SkinRegistry.AllBlueprints(),
                MergeBlueprints = ApplyIncomingBlueprints,
            };
            sim.Role = ToSimRole(role);
            if (role == NetRole.Client) _runtime.SendMyBlueprints();
            // ok runs last because the modal's success callback re-renders and reads CurrentRole,
            // which needs _net to be set already.
            if (ok != null) ok(result.Code);
        }

        private void Disconnect()
        {
            if (_runtime != null) _runtime.Dispose();
            _runtime = null;
            Sim.Sim sim = SimBridge.Sim;
            if (sim != null) sim.Role = Sim.NetRole.Solo;
            _net = null;
            _transport = null;
        }

        private static Sim.NetRole ToSimRole(NetRole r)
        {
            switch (r)
            {
                case NetRole.Host: return Sim.NetRole.Host;
                case NetRole.Client: return Sim.NetRole.Guest;
                default: return Sim.NetRole.Solo;
            }
        }

        /// <summary>
        /// A player who already has a weapon only gets stats recomputed. Otherwise the starter
        /// sword is equipped at full durability (0 when DurMax is unset), and starter tools fill
        /// only empty slots.
        /// </summary>
        private static void SetupNetPlayer(Character p, int pid)
        {
            if (p == null) return;
            if (!string.IsNullOrEmpty(p.EquippedWeapon)) { Progression.DeriveStats(p); return; }
            string swKey = SkinRegistry.BlueprintItemKey("starter_sword");
            WeaponItem wi;
            if (SkinRegistry.GetBlueprint("starter_sword") != null
                && WeaponItems.WEAPON_ITEMS.TryGetValue(swKey, out wi))
            {
                p.SetEquip(EquipSlotId.Weapon, new QuickItem(swKey, 1));
                p.EquippedWeapon = swKey;
                float dur = wi.DurMax.HasValue ? wi.DurMax.Value : 0f;
                p.WeaponDurKey = swKey; p.WeaponDurMax = dur; p.WeaponDur = dur;
            }
            PutTool(p, "starter_axe", EquipSlotId.Axe);
            PutTool(p, "starter_pick", EquipSlotId.Pick);
            PutTool(p, "starter_shovel", EquipSlotId.Shovel);
            p.ActiveSlot = 0;
            Progression.DeriveStats(p);
        }

        private static void PutTool(Character p, string id, EquipSlotId slot)
        {
            string key = SkinRegistry.BlueprintItemKey(id);
            // Tools are skipped when their blueprint is not registered, and an occupied slot is
            // never overwritten.
            if (SkinRegistry.GetBlueprint(id) == null) return;
            if (p.GetEquip(slot).IsEmpty) p.SetEquip(slot, new QuickItem(key, 1));
        }

        /// <summary>
        /// Local blueprints always win. For example, with A and B registered and A and C incoming,
        /// the reloaded list is A, B, C. The check reads the registry as it stood before this call,
        /// not entries added earlier in the loop.
        /// </summary>
        private static void ApplyIncomingBlueprints(List<Blueprint> incoming)
        {
            if (incoming == null || incoming.Count == 0) return;
            List<Blueprint> merged = new List<Blueprint>(SkinRegistry.AllBlueprints());
            for (int i = 0; i < incoming.Count; i++)
            {
                Blueprint b = incoming[i];
                if (b != null && !string.IsNullOrEmpty(b.Id) && SkinRegistry.GetBlueprint(b.Id) == null) merged.Add(b);
            }
            SkinRegistry.LoadBlueprints(merged);
        }
    }
}

using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Net;
using FenleZo.Net.Save;
using FenleZo.Render.Builder3D;
using FenleZo.UI;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// Single owner of the 3D builder (workbench, system menu, debug HUD): opens the editor on its
    /// own camera, wires saving, crafting and held counts to the running Sim, and tears the host
    /// down again however the editor was closed.
    /// </summary>
    public static class Builder3DLauncher
    {
        private static GameObject _host;
        private static Camera _gameCam;

        public static bool IsOpen => Builder3DEditor.IsOpen;

        /// <summary>Opens the builder (or keeps the open one). False when no panel could be built.</summary>
        public static bool OpenBuilder()
        {
            if (Builder3DEditor.IsOpen) return true;
            var gr = GameRoot.I;
            var sim = gr != null && gr.Ready ? gr.Sim : null;

            _host = new GameObject("Builder3DHost");
            var camGo = new GameObject("Builder3DCamera");
            camGo.transform.SetParent(_host.transform, false);
            var cam = camGo.AddComponent<Camera>();
            cam.depth = 50f;
            // The game camera rests while the builder owns the view.
            _gameCam = FollowCamera.I != null ? FollowCamera.I.Cam : null;
            if (_gameCam != null) _gameCam.enabled = false;

            bool admin = AuthSession.IsAdmin;
            var ed = Builder3DEditor.Open(_host.transform, cam,
                onSaved: () => { if (GameRoot.I != null && GameRoot.I.Sim != null) SaveService.RequestSave(false); },
                isAdmin: admin,
                onCraft: sim == null ? null : bp =>
                {
                    var r = sim.CraftBlueprintItem(bp);
                    return new CraftResult { Ok = r.Ok, Missing = r.Missing, Reason = r.Ok ? null : sim.CraftMsg };
                },
                saveItemSkins: !admin ? null : skins => Api.SaveItemSkins(skins,
                    ok => Debug.Log($"[Builder3D] 전역 외형 저장 {ok?.Count ?? 0}개"),
                    e => Debug.LogWarning($"[Builder3D] 전역 외형 저장 실패: {e?.Message}")),
                heldOf: sim == null ? null : key => HeldOf(sim, key));

            _host.AddComponent<Builder3DHostWatch>();
            // World panel first; without one the builder UI goes into the window layer.
            if (ed.AttachPanel3D()) return true;
            var parent = UIRoot.I != null ? UIRoot.I.Window : null;
            if (parent == null) { CloseBuilder(); return false; }
            ed.AttachPanel(parent);
            return true;
        }

        public static void CloseBuilder()
        {
            Builder3DEditor.CloseStatic();
            TearDown();
        }

        /// <summary>Bag plus base storage, as crafting counts them.</summary>
        private static int HeldOf(Sim.Sim sim, string key)
        {
            int n = 0;
            if (sim.Player?.Inventory != null && sim.Player.Inventory.TryGetValue(key, out int a)) n += a;
            if (sim.Base?.Storage != null && sim.Base.Storage.TryGetValue(key, out int s)) n += s;
            return n;
        }

        internal static void TearDown()
        {
            if (_gameCam != null) _gameCam.enabled = true;
            _gameCam = null;
            if (_host != null) Object.Destroy(_host);
            _host = null;
        }

        /// <summary>The editor can close itself (Esc, its close button); the host follows it.</summary>
        private sealed class Builder3DHostWatch : MonoBehaviour
        {
            private void LateUpdate()
            {
                if (!Builder3DEditor.IsOpen) TearDown();
            }
        }
    }
}

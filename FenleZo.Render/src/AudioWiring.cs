/*
 * Creates one persistent AudioWiring object after the first scene loads, unless one already
 * exists, and ensures the audio service in Awake. Each LateUpdate it ticks the service with the
 * simulation and camera view, or idles it while the game root, simulation or camera isn't ready.
 */
using FenleZo.Audio;
using UnityEngine;

namespace FenleZo.Render {
    [DefaultExecutionOrder(230)]
    public sealed class AudioWiring : MonoBehaviour {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap() {
            if (FindAnyObjectByType<AudioWiring>() != null) { return; }
            var go = new GameObject("AudioWiring");
            DontDestroyOnLoad(go);
            go.AddComponent<AudioWiring>();
        }

        void Awake() { AudioService.Ensure(); }

        /// <summary>오디오 서비스 틱. 카메라 이후에 돌아 화면 중심을 쓸 수 있다.</summary>
        void LateUpdate() {
            AudioService a = AudioService.Instance;
            if (a == null) { return; }
            var root = GameRoot.I;
            FollowCamera cam = FollowCamera.I;
            // Unscaled delta keeps audio ticking at real speed when the time scale is paused or
            // slowed.
            float dt = Time.unscaledDeltaTime;
            if (root == null || !root.Ready || root.Sim == null || cam == null) { a.TickIdle(dt); return; }
            a.Tick(root.Sim, dt, cam.CenterX, cam.CenterZ, cam.Zoom);
        }
    }
}

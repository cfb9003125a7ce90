using UnityEngine;

namespace FenleZo.Render.Vfx
{
    /// <summary>
    /// Owner of the pooled pack effects: made after the first scene loads and kept across loads.
    /// Pack is null until Awake and again after OnDestroy; callers check Pack.Ready, which stays
    /// false when the effect library is not installed.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VfxRoot : MonoBehaviour
    {
        public static VfxRoot I { get; private set; }
        public static PackVfx Pack { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            if (I != null) return;
            var go = new GameObject("~VfxRoot");
            DontDestroyOnLoad(go);
            go.AddComponent<VfxRoot>();
        }

        void Awake()
        {
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
            Pack = new PackVfx(transform);
            if (!Pack.Ready) Debug.Log("[VfxRoot] 이펙트 팩 라이브러리 없음 — 팩 이펙트는 건너뛴다");
        }

        void Update()
        {
            Pack?.Update(Time.deltaTime);
        }

        void OnDestroy()
        {
            if (I != this) return;
            Pack?.Dispose();
            Pack = null;
            I = null;
        }
    }
}

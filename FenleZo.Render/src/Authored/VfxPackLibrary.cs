using UnityEngine;

namespace FenleZo.Render.Authored
{
    /// <summary>
    /// Authored list of the weapon-pack effect prefabs PackVfx spawns (a Resources asset).
    /// Load returns null when the asset is not in the build; optional prefabs may be null.
    /// </summary>
    public sealed class VfxPackLibrary : ScriptableObject
    {
        public const string RESOURCE_PATH = "RF_VfxPackLibrary";

        public GameObject StrikeSmall, StrikeMedium, StrikeBig, StrikeStorm;
        public GameObject StatusArcs;
        public GameObject BoomSmall, BoomMedium, BoomLarge;
        public GameObject Slash1H, Slash2H, Stab;

        static VfxPackLibrary _cached;
        static bool _tried;

        public static VfxPackLibrary Load()
        {
            if (_tried) return _cached;
            _tried = true;
            _cached = Resources.Load<VfxPackLibrary>(RESOURCE_PATH);
            // Without the three strike sizes the call sites would spawn nothing, so a partial
            // library counts as missing.
            if (_cached != null && (_cached.StrikeSmall == null || _cached.StrikeMedium == null || _cached.StrikeBig == null))
            {
                Debug.LogWarning("[VfxPackLibrary] 번개 프리팹이 빠진 라이브러리 — 사용 안 함");
                _cached = null;
            }
            return _cached;
        }
    }
}

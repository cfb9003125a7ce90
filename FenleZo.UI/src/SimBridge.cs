/*
 * Gives UI code access to the simulation, either from an explicit Bind call or by finding a
 * GameRoot component through reflection. Sim and Ready resolve lazily on read. The type, its
 * properties and the host component are looked up on the first attempt only, while later attempts
 * only reread the Sim property from the cached host until a value appears. Reset clears every
 * cached piece, so the next read starts over.
 */
using System;
using System.Reflection;
using UnityEngine;
using FenleZo.Core;
using FenleZo.Sim;

namespace FenleZo.UI
{
    /// <summary>Sim View → Sim 연결. 명시 바인딩(Bind)이 없으면 GameRoot 의
    /// Sim/Ready 프로퍼티를 리플렉션으로 읽는다.</summary>
    public static class SimBridge
    {
        static Sim.Sim _sim;
        static Func<bool> _ready;
        static bool _reflectTried;
        static Component _host;
        static PropertyInfo _pSim, _pReady;

        /// <summary>명시 바인딩(권장, 리플렉션보다 결정적).</summary>
        public static void Bind(Sim.Sim sim, Func<bool> ready) { _sim = sim; _ready = ready; }

        /// <summary>
        /// True when a sim exists and either no readiness check was supplied or the check returns
        /// true. Bind with a null check therefore reports ready as soon as the sim is set.
        /// </summary>
        public static bool Ready { get { if (_sim == null) Resolve(); return _sim != null && (_ready == null || _ready()); } }
        public static Sim.Sim Sim { get { if (_sim == null) Resolve(); return _sim; } }

        /// <summary>월드 시드: 결정론적 배치용 — Sim 측 상수 SimDefs.HeightCheckSeed.</summary>
        public static int WorldSeed { get { return FenleZo.Sim.SimDefs.HeightCheckSeed; } }

        static void Resolve()
        {
            if (_sim != null) return;
            if (!_reflectTried)
            {
                _reflectTried = true;
                // Type.GetType with false returns null instead of throwing when the
                // assembly-qualified name is not found.
                var t = Type.GetType("FenleZo.Render.GameRoot, FenleZo.Render", false)
                        ?? FindTypeByName("FenleZo.Render.GameRoot"); // GetType 실패 시 로드된 어셈블리 검색 폴백
                if (t == null) { Debug.LogWarning("[SimBridge] GameRoot 타입을 찾지 못했습니다 — SimBridge.Bind()로 명시 바인딩하세요."); return; }
                _pSim = t.GetProperty("Sim", BindingFlags.Public | BindingFlags.Instance);
                _pReady = t.GetProperty("Ready", BindingFlags.Public | BindingFlags.Instance);
                _host = UnityEngine.Object.FindAnyObjectByType(t, FindObjectsInactive.Include) as Component;
            }
            if (_host == null || _pSim == null) return;
            _sim = _pSim.GetValue(_host) as Sim.Sim;
            // The closure holds local copies of the property and the host, so it keeps reading the
            // same component even if the static fields change.
            if (_sim != null && _pReady != null) { var pr = _pReady; var h = _host; _ready = () => (bool)pr.GetValue(h); }
        }

        static Type FindTypeByName(string fullName)
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                // The first loaded assembly that defines the name wins.
                var t = a.GetType(fullName, false);
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>도메인 리로드/씬 재진입 대비 초기화.</summary>
        public static void Reset() { _sim = null; _ready = null; _reflectTried = false; _host = null; _pSim = null; _pReady = null; }
    }
}

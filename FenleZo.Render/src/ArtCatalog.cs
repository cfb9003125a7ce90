/*
 * Holds the imported art references as serialized arrays on one ScriptableObject asset and answers
 * key lookups against them. Instance loads the asset from Resources on first access and caches the
 * result. The first TryGet call then builds one key-to-array-position dictionary per array, and
 * every later lookup reads those dictionaries. Each TryGet reports success only when the found
 * entry carries the asset it needs, a prefab or a mesh, so false is the signal for callers to fall
 * back to simpler geometry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>외부 CC0 아트 중앙 카탈로그.</summary>
    public sealed class ArtCatalog : ScriptableObject
    {
        /// <summary>
        /// Resources.Load takes this name, so the asset must sit directly under a Resources folder
        /// with this file name for Instance to find it.
        /// </summary>
        public const string RESOURCE_PATH = "FenleZoArtCatalog";

        /// <summary>
        /// Character row: Key is the lookup key, and an entry whose Prefab is empty counts as
        /// absent in the animal, creature and people lookups; TargetH, Scale and Humanoid are
        /// passed back to callers untouched.
        /// </summary>
        [Serializable]
        public struct CharEntry
        {
            public string Key;
            public GameObject Prefab;
            public RuntimeAnimatorController Controller;
            public float TargetH;
            public float Scale;
            public bool Humanoid;
        }

        /// <summary>
        /// Shared row shape for trees, props and ores; TreeCatalog and PropCatalog replace a Scale
        /// of zero or less with a fixed default.
        /// </summary>
        [Serializable]
        public struct PropEntry
        {
            public string Key;
            public GameObject Prefab;
            public float Scale;
        }

        [Header("동물 — lowpolyChars.ts ANIMAL_ASSETS")]
        public CharEntry[] Animals = Array.Empty<CharEntry>();
        [Header("몬스터 — lowpolyChars.ts CREATURE_ASSETS")]
        public CharEntry[] Creatures = Array.Empty<CharEntry>();
        [Header("사람 — lowpolyChars.ts PEOPLE_ASSETS")]
        public CharEntry[] People = Array.Empty<CharEntry>();
        [Header("나무 — lowpolyTrees.ts TREE_GLB")]
        public PropEntry[] Trees = Array.Empty<PropEntry>();
        [Header("프랍 — lowpolyProps.ts PROP_ASSETS")]
        public PropEntry[] Props = Array.Empty<PropEntry>();
        [Header("광석 바위 — lowpolyProps.ts ORE_ROCK_KEYS")]
        public PropEntry[] Ore = Array.Empty<PropEntry>();
        /// <summary>
        /// A rock row counts as found when either the Stone or the Ore mesh is set, so callers must
        /// check which of the two is non-null.
        /// </summary>
        [Serializable]
        public struct RockEntry
        {
            public string Key;
            public Mesh Stone;
            public Mesh Ore;
            public float Height;
        }

        [Header("광석/바위 메시 — MiningRockBake 산출물")]
        public RockEntry[] Rocks = Array.Empty<RockEntry>();

        [Serializable]
        public struct FarmEntry
        {
            public string Key;
            public Mesh Mesh;      // FarmPropBake 산출물(GanzSe Farming Props)
            public Vector3 Size;   // 전체 치수(m)
        }

        [Header("농지 프랍 — FarmPropBake 산출물(GanzSe Farming Props)")]
        public FarmEntry[] Farm = Array.Empty<FarmEntry>();

        [Serializable]
        public struct WaterLifeEntry
        {
            public string Key;
            public Mesh Mesh;
            public float Length;   // 런타임 스케일 기준 길이(m)
            public Vector3 Size;
        }

        [Header("수생 생물 실루엣 — WaterLifeBake 산출물")]
        public WaterLifeEntry[] WaterLife = Array.Empty<WaterLifeEntry>();

        [Header("타겟 표시 데칼 — TargetDecalSetup 산출물")]
        public Material TargetDecal;

        static ArtCatalog _instance;
        /// <summary>
        /// _loadTried limits the Resources.Load attempt to one: if it fails, later reads return
        /// null without loading or logging again.
        /// </summary>
        static bool _loadTried;
        public static ArtCatalog Instance
        {
            get
            {
                if (_instance == null && !_loadTried)
                {
                    _loadTried = true;
                    _instance = Resources.Load<ArtCatalog>(RESOURCE_PATH);
                    // 미적용도 "정상 폴백"이 아니라 진단 대상 — 매 호출 로그하면 콘솔을 도배하므로 1회만.
                    if (_instance == null)
                        Debug.LogWarning($"[ArtCatalog] Resources/{RESOURCE_PATH} 없음 — ArtImport.ImportAll을 실행하지 않았다. 프리미티브 폴백으로 렌더된다.");
                }
                return _instance;
            }
        }

        /// <summary>
        /// One key-to-position map per array, kept out of serialization so they are rebuilt from
        /// the arrays after each load instead of being saved in the asset; all are null until
        /// BuildIndex runs.
        /// </summary>
        [NonSerialized] Dictionary<string, int> _treeIdx, _propIdx, _oreIdx, _rockIdx, _animalIdx, _creatureIdx, _peopleIdx, _farmIdx, _waterLifeIdx;
        /// <summary>
        /// _treeIdx alone is tested because BuildIndex fills every map in one pass; the maps
        /// reflect the arrays as they were at the first lookup and are reused afterwards.
        /// </summary>
        void EnsureIndex() { if (_treeIdx == null) BuildIndex(); }
        void BuildIndex()
        {
            _treeIdx = Index(Trees); _propIdx = Index(Props); _oreIdx = Index(Ore); _rockIdx = IndexRocks(Rocks);
            _animalIdx = Index(Animals); _creatureIdx = Index(Creatures); _peopleIdx = Index(People); _farmIdx = IndexFarm(Farm);
            _waterLifeIdx = IndexWaterLife(WaterLife);
        }
        /// <summary>
        /// Maps each non-empty Key to its array position and skips null or empty keys; when two
        /// entries share a Key the later one overwrites, so keys ["a", "", "a"] give {a: 2}. The
        /// other Index methods below follow the same rule.
        /// </summary>
        static Dictionary<string, int> IndexWaterLife(WaterLifeEntry[] a)
        {
            var d = new Dictionary<string, int>(a.Length);
            for (int i = 0; i < a.Length; i++) if (!string.IsNullOrEmpty(a[i].Key)) d[a[i].Key] = i; return d;
        }
        static Dictionary<string, int> IndexFarm(FarmEntry[] a)
        {
            var d = new Dictionary<string, int>(a.Length);
            for (int i = 0; i < a.Length; i++) if (!string.IsNullOrEmpty(a[i].Key)) d[a[i].Key] = i; return d;
        }
        static Dictionary<string, int> IndexRocks(RockEntry[] a)
        {
            var d = new Dictionary<string, int>(a.Length);
            for (int i = 0; i < a.Length; i++) if (!string.IsNullOrEmpty(a[i].Key)) d[a[i].Key] = i; return d;
        }
        static Dictionary<string, int> Index(PropEntry[] a)
        {
            var d = new Dictionary<string, int>(a.Length);
            for (int i = 0; i < a.Length; i++) if (!string.IsNullOrEmpty(a[i].Key)) d[a[i].Key] = i;
            return d;
        }
        static Dictionary<string, int> Index(CharEntry[] a)
        {
            var d = new Dictionary<string, int>(a.Length);
            for (int i = 0; i < a.Length; i++) if (!string.IsNullOrEmpty(a[i].Key)) d[a[i].Key] = i;
            return d;
        }

        /// <summary>
        /// Returns false when the key is null, the key is absent, or the map is unbuilt; when the
        /// key is found but Prefab is null it still returns false, yet e holds that entry rather
        /// than default.
        /// </summary>
        static bool Get(PropEntry[] a, Dictionary<string, int> idx, string key, out PropEntry e)
        {
            if (idx != null && key != null && idx.TryGetValue(key, out int i)) { e = a[i]; return e.Prefab != null; }
            e = default; return false;
        }
        static bool Get(CharEntry[] a, Dictionary<string, int> idx, string key, out CharEntry e)
        {
            if (idx != null && key != null && idx.TryGetValue(key, out int i)) { e = a[i]; return e.Prefab != null; }
            e = default; return false;
        }

        public bool TryGetTree(string key, out PropEntry e) { EnsureIndex(); return Get(Trees, _treeIdx, key, out e); }
        public bool TryGetProp(string key, out PropEntry e) { EnsureIndex(); return Get(Props, _propIdx, key, out e); }
        public bool TryGetOre(string key, out PropEntry e) { EnsureIndex(); return Get(Ore, _oreIdx, key, out e); }
        public bool TryGetRock(string key, out RockEntry e)
        {
            EnsureIndex();
            if (_rockIdx != null && key != null && _rockIdx.TryGetValue(key, out int i)) { e = Rocks[i]; return e.Stone != null || e.Ore != null; }
            e = default; return false;
        }
        public bool TryGetFarm(string key, out FarmEntry e)
        {
            EnsureIndex();
            // Farm and water-life rows succeed only when Mesh is set; as in Get, a found row
            // without a mesh still comes back in e alongside false.
            if (_farmIdx != null && key != null && _farmIdx.TryGetValue(key, out int i)) { e = Farm[i]; return e.Mesh != null; }
            e = default; return false;
        }
        public bool TryGetWaterLife(string key, out WaterLifeEntry e)
        {
            EnsureIndex();
            if (_waterLifeIdx != null && key != null && _waterLifeIdx.TryGetValue(key, out int i)) { e = WaterLife[i]; return e.Mesh != null; }
            e = default; return false;
        }
        public bool TryGetAnimal(string key, out CharEntry e) { EnsureIndex(); return Get(Animals, _animalIdx, key, out e); }
        public bool TryGetCreature(string key, out CharEntry e) { EnsureIndex(); return Get(Creatures, _creatureIdx, key, out e); }
        public bool TryGetPeople(string key, out CharEntry e) { EnsureIndex(); return Get(People, _peopleIdx, key, out e); }
    }
}

/*
 * Creates PolyActors modular characters and holds one character look received as JSON.
 * PolyActorService initialises lazily: it loads the References asset, initialises
 * CharacterManager's lookups and only then marks itself available. Its public entry points call
 * EnsureInit and return null or empty data while unavailable. Create builds a character from given
 * or default data, resets its local transform, wires its Animator and fits it to a target height;
 * Release destroys it together with its generated mesh. PolyActorSession keeps a parsed
 * PolyActorLook that can be passed to the look-based Create overload.
 */
using System;
using System.Collections.Generic;
using Beldato.PolyActors;
using FenleZo.Net;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render
{
    // PolyActors 모듈러 캐릭터 생성 서비스.
    public static class PolyActorService
    {
        const string PEOPLE_KEY = "player"; // CharCatalog 사람 엔트리 키
        const string RES_REFERENCES = "References";
        public const float DEFAULT_TARGET_H = 1.7f; // 기본 키(m)

        /// <summary>
        /// _initTried stops repeat attempts, even after a failure, until Reset; _available becomes
        /// true only once every check below has passed.
        /// </summary>
        static bool _initTried, _available;
        static CharacterManager _mgr;
        static CharacterReferences _refs;

        public static bool Available { get { EnsureInit(); return _available; } }
        public static CharacterReferences References { get { EnsureInit(); return _refs; } }

        // Resources/References 를 로드하고 CharacterManager 를 초기화한다(한 번만 시도).
        // References/BasePrefab 이 없거나 카테고리/재질 룩업이 비면 PolyActors 는 전역 비활성.
        public static void EnsureInit()
        {
            // The flag is set before any work, so an exception or a missing asset also counts as
            // the single attempt.
            if (_initTried) return;
            _initTried = true;
            try
            {
                _refs = Resources.Load<CharacterReferences>(RES_REFERENCES);
                if (_refs == null || _refs.BasePrefab == null)
                {
                    Debug.LogWarning("[PolyActorService] Resources/References (또는 BasePrefab) 없음 — PolyActors 비활성. 빌드에 Assets/beldato/PolyActors/Data/Resources 가 포함됐는지 확인.");
                    return;
                }
                CharacterManager.Init();
                // Empty lookups leave _available false and _mgr null, so Create returns null from
                // then on.
                if (CharacterManager.PartCategoryLookup.Count == 0 || CharacterManager.MaterialLookup.Count == 0)
                {
                    Debug.LogWarning("[PolyActorService] PolyActors 카테고리/재질 룩업이 비었다 — Resources 폴더 확인. 비활성.");
                    return;
                }
                _mgr = new CharacterManager();
                _available = true;
            }
            catch (Exception e) { _available = false; Debug.LogError("[PolyActorService] 초기화 실패 — PolyActors 비활성. " + e); }
        }

        // 테스트/핫리로드용 — 다음 EnsureInit()이 다시 시도하게.
        public static void Reset() { _initTried = false; _available = false; _mgr = null; _refs = null; }

        // 캐릭터 하나 생성(기본 또는 지정 데이터). targetH(≤0이면 사람 카탈로그 값, 그것도 없으면 1.7m)로 FitHeight.
        // 실패 시 null.
        public static GameObject Create(CharacterData data, Transform parent, float targetH = 0)
        {
            EnsureInit();
            if (!_available || _mgr == null) return null;
            GameObject go;
            // Null data falls back to DefaultData. Exceptions from CreateCharacter are logged and
            // turned into a null result.
            try { go = _mgr.CreateCharacter(data ?? DefaultData()); }
            catch (Exception e) { Debug.LogError("[PolyActorService] CreateCharacter 실패. " + e); return null; }
            if (go == null) return null;
            go.name = "PolyActor";
            if (parent != null) go.transform.SetParent(parent, false);
            // The local transform is reset to identity, so FitHeight always starts scaling from
            // unit scale.
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            // targetH is resolved in this order: a positive caller value, then the people
            // catalog's TargetH if it is positive, then 1.7. The catalog is only consulted when an
            // Animator exists, so targetH 0 on a model without an Animator always gives 1.7.
            BindAnimator(go, ref targetH);
            CharMeasureRuntime.FitHeight(go, targetH > 0 ? targetH : DEFAULT_TARGET_H, "polyactor");
            return go;
        }

        // Animator 설정 + 사람 키 조회 + PolyActorLoco 바인딩. Animator 가 없으면 아무것도 하지 않는다.
        static void BindAnimator(GameObject go, ref float targetH)
        {
            var anim = go.GetComponentInChildren<Animator>(true);
            if (anim == null) return;

            // targetH 가 지정되지 않았으면 사람 카탈로그의 키를 쓴다.
            if (CharCatalog.TryGetPeople(PEOPLE_KEY, out var e) && targetH <= 0 && e.TargetH > 0) targetH = e.TargetH;
            if (anim.runtimeAnimatorController == null)
                Debug.LogWarning("[PolyActorService] 컨트롤러가 비어 있다 — Base_Human 프리팹의 Animator 확인");
            anim.applyRootMotion = false;
            // Root motion is disabled, and off-screen animation skips transform updates.
            anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            if (anim.avatar == null || !anim.avatar.isValid || !anim.isHuman)
                Debug.LogWarning("[PolyActorService] Humanoid Avatar 가 아니다 — 사람 클립 리타게팅이 안 된다. PolyActors 의 SKM_Human.fbx 임포트 설정(animationType: Human) 확인.");

            // PolyActorLoco is added and bound only if it is absent, so Bind runs at most once per
            // character through this path.
            if (go.GetComponent<PolyActorLoco>() == null) go.AddComponent<PolyActorLoco>().Bind(anim);
        }

        // 캐릭터를 파괴하고, 스킨 메시 이름이 "ModularCharacter_Mesh" 이면 그 메시도 파괴한다.
        public static void Release(GameObject go)
        {
            if (go == null) return;
            // The mesh reference is taken before Destroy. Only a mesh named ModularCharacter_Mesh
            // is destroyed; any other mesh is left alone.
            var smr = go.GetComponentInChildren<SkinnedMeshRenderer>(true);
            Mesh m = smr != null ? smr.sharedMesh : null;
            UnityEngine.Object.Destroy(go);
            if (m != null && m.name == "ModularCharacter_Mesh") UnityEngine.Object.Destroy(m); // 많은 캐릭터를 만들어도 개수 만큼 메시가 남지 않게
        }

        // 기본 데이터: 기본/첫 재질들 + 모든 파츠 카테고리의 기본 파츠(없으면 첫 파츠).
        public static CharacterData DefaultData()
        {
            var d = new CharacterData();
            EnsureInit();
            // Returns a CharacterData with no materials or parts set when PolyActors is
            // unavailable.
            if (!_available || _refs == null) return d;
            d.BaseMaterial = MatId(_refs.BaseMaterials, _refs.DefaultMaterialIndex);
            d.HairMaterial = MatId(_refs.HairMaterials, 0);
            d.ClothesMaterial = MatId(_refs.ClothesMaterials, 0);
            if (_refs.Bodies != null && _refs.Bodies.Count > 0 && _refs.Bodies[0] != null) d.Body = _refs.Bodies[0].SaveID;

            foreach (var kv in CharacterManager.PartCategoryLookup)
            {
                var cat = kv.Value;
                if (cat == null) continue;
                var part = cat.DefaultPart;
                // With no DefaultPart, the first non-null entry in Parts is used; categories with
                // neither are skipped.
                if (part == null && cat.Parts != null) for (int i = 0; i < cat.Parts.Count && part == null; i++) part = cat.Parts[i];
                if (part == null) continue;
                d.CharacterParts.Add(new CharacterData.Data { Category = cat.SaveID, Item = part.SaveID });
            }
            return d;
        }
        static ulong MatId(List<CharacterMaterial> list, int idx)
        {
            if (list == null || list.Count == 0) return 0;
            // An out-of-range index falls back to 0; for example, DefaultMaterialIndex 5 with
            // three materials picks the first one. A null entry gives ID 0.
            if (idx < 0 || idx >= list.Count) idx = 0;
            var m = list[idx]; return m != null ? m.SaveID : 0UL;
        }

        // 직렬화 DTO(PolyActorLook)에서 생성.
        public static GameObject Create(PolyActorLook look, Transform parent, float targetH = 0)
        {
            // A null look becomes null data, which Create then replaces with DefaultData.
            return Create(look != null ? look.ToData() : null, parent, targetH);
        }
    }

    // 서버가 내려준 "외형" 한 벌을 보관하는 데이터 보관함. Clear()로 비운다.
    public static class PolyActorSession
    {
        public static PolyActorLook Look { get; private set; }
        public static bool HasLook { get { return Look != null; } }

        public static void LoadFromJson(string json)
        {
            // A null or empty string clears any previously stored look.
            if (string.IsNullOrEmpty(json)) { Look = null; return; }
            // 손상된 JSON 이면 경고를 남기고 기본 외형 경로를 탄다.
            Look = NetJson.DeserializeOr<PolyActorLook>(json, null);
            if (Look == null) UnityEngine.Debug.LogWarning("[PolyActorSession] 외형 JSON 파싱 실패 — 기본 외형으로 진행");
        }

        public static void Clear() { Look = null; }
    }
}

/*
 * Draws billboarded HP bars above up to eight combat-relevant monsters and cast-progress bars
 * above up to six casting monsters. Each LateUpdate first checks game, camera and player state. It
 * then rescans the monster list, feeding ConsiderHp and ConsiderCast, which keep the best-scoring
 * candidates in fixed arrays. LayoutHp and LayoutCast then position pooled bars at each chosen
 * monster's interpolated head height and hide unused slots. EnsureResources builds the quad, the
 * two materials and the bar pool on first success, and OnDestroy frees them. Bootstrap spawns one
 * persistent instance after scene load, and Awake removes any duplicate.
 */
using FenleZo.Data;
using FenleZo.Render.Builder3D;
using FenleZo.Sim;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// Execution order 258 places these callbacks just before GroundTelegraph3D (259) within the
    /// same frame's LateUpdate pass.
    /// </summary>
    [DefaultExecutionOrder(258)]
    public sealed class EnemyCombatHud3D : MonoBehaviour
    {
        /// <summary>방어망/카메라 진단용 스위치 (GroundTelegraph3D.ForceOff 선례).</summary>
        public static bool ForceOff;

        /// <summary>
        /// Set by the first instance's Awake and cleared only by that same instance's OnDestroy.
        /// </summary>
        public static EnemyCombatHud3D I { get; private set; }

        // ---- HP 바: 시야+교전 적 최대 8개, 표시 우선순위 ----
        // 1) 플레이어 타겟(Character.TargetId) 2) 시전 중/위협역(Windup>0 || Cast>0)
        // 3) Aggro && dist ≤ Range+2. 3-tier score = tier*1000 + dist, 상한 초과 시 교체로 항상 최선 유지. 최대 8.
        private const int MAX_HP_BARS = 8;

        // ---- 시전 바: 시야+몬스터 전체 중 CastTimer>0 최대 6개 (HP 상한 초과 적 포함) ----
        private const int MAX_CAST_BARS = 6;

        /// <summary>
        /// For example, an aggro monster with Range 1.5 qualifies at distance 3.4 (≤ 3.5) but not
        /// at 3.6, unless it is targeted or winding up.
        /// </summary>
        private const float ENGAGE_PAD = 2f; // Aggro 판정 사거리 패딩

        // ---- 치수 ----
        private const float HP_BAR_W = 0.62f,
            HP_BAR_H = 0.09f;

        private const float CAST_BAR_W = 0.56f,
            CAST_BAR_H = 0.075f;
        /// <summary>
        /// The cast bar centre sits HP_BAR_H + BAR_GAP (0.14) above the HP bar centre, even for a
        /// caster that did not get an HP slot.
        /// </summary>
        private const float BAR_GAP = 0.05f; // HP 바 아래 시전 바 간격
        /// <summary>
        /// Only the track receives this border width; the fill is drawn without one.
        /// </summary>
        private const float BORDER = 0.07f;

        private static readonly Color C_TRACK = new Color(0.07f, 0.05f, 0.06f, 0.72f);
        private static readonly Color C_HP = new Color(0.86f, 0.20f, 0.18f, 0.98f);
        private static readonly Color C_HP_TARGET = new Color(1f, 0.83f, 0.47f, 0.98f);
        private static readonly Color C_BORDER = new Color(0.04f, 0.04f, 0.05f, 0.9f);
        private static readonly Color C_BORDER_TARGET = new Color(1f, 0.83f, 0.47f, 0.95f);
        private static readonly Color C_CAST_TRACK = new Color(0.06f, 0.06f, 0.09f, 0.75f);
        private static readonly Color C_CAST_PHYS = new Color(0.95f, 0.78f, 0.35f, 0.98f);
        private static readonly Color C_CAST_MAGIC = new Color(0.48f, 0.56f, 1f, 0.98f);

        // LateUpdate당 GC 0 유지: 호출마다 new 금지. 고정 풀 재사용 (GroundTelegraph3D 선례).
        private readonly Monster[] _hpM = new Monster[MAX_HP_BARS];
        /// <summary>
        /// Parallel to _hpM by index; only entries below _hpCount are meaningful, and older entries
        /// past it are ignored rather than cleared.
        /// </summary>
        private readonly float[] _hpScore = new float[MAX_HP_BARS];
        private readonly Monster[] _castM = new Monster[MAX_CAST_BARS];
        private readonly float[] _castScore = new float[MAX_CAST_BARS];

        private Mesh _quad;
        private Material _matTrack,
            _matFill;
        private Transform _root;
        /// <summary>
        /// Stays null until EnsureResources succeeds, which is why HideAll and the debug accessors
        /// null-check it.
        /// </summary>
        private Bar2[] _hpBars;
        private Bar2[] _castBars;
        private int _hpCount,
            _castCount;
        /// <summary>
        /// Lets the missing-shader error log once, while EnsureResources still retries Shader.Find
        /// every frame.
        /// </summary>
        private bool _warned;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Skips creation when an instance already exists, such as one placed in a scene.
            if (I != null)
                return;
            var go = new GameObject("~EnemyCombatHud3D");
            DontDestroyOnLoad(go);
            go.AddComponent<EnemyCombatHud3D>();
        }

        private void Awake()
        {
            if (I != null && I != this)
            {
                Destroy(gameObject);
                return;
            }
            I = this;
        }

        private void OnDestroy()
        {
            // A duplicate destroyed in Awake reaches here too, and must not clear the singleton or
            // free the live instance's meshes and materials.
            if (I != this)
                return;
            I = null;
            if (_quad != null) Destroy(_quad);
            if (_matTrack != null) Destroy(_matTrack);
            if (_matFill != null) Destroy(_matFill);
        }

        // ---- 테스트 주입 확인용 ----
        public int DebugHpBarCount { get { return _hpCount; } }
        public int DebugCastBarCount { get { return _castCount; } }
        public bool DebugHpBarVisible(int i)
        {
            // Reports the Fill renderer's enabled flag. It is false before resources exist or for
            // an out-of-range index.
            return _hpBars != null && i >= 0 && i < _hpBars.Length && _hpBars[i].Fill.R.enabled;
        }
        public bool DebugCastBarVisible(int i)
        {
            return _castBars != null && i >= 0 && i < _castBars.Length && _castBars[i].Fill.R.enabled;
        }

        // 상한(8)까지 가변수로 공존하고, 우선순위는 ConsiderHp의 슬롯 점수로만 반영한다.
        private void LateUpdate()
        {
            var gr = GameRoot.I;
            var cam = Camera.main;
            // Without a camera the bars cannot be billboarded, so everything is hidden.
            if (ForceOff || gr == null || !gr.Ready || gr.Sim == null || cam == null)
            {
                HideAll();
                return;
            }
            var s = gr.Sim;
            var p = s.Player;
            if (p == null || p.Dead || s.Placing || Builder3DEditor.IsOpen)
            {
                HideAll();
                return;
            }
            // If the shader is missing, no bars exist yet, so there is nothing to hide.
            if (!EnsureResources())
                return;

            // Alpha interpolates each monster between its previous (Px, Py) and current (X, Y)
            // simulation position.
            float a = gr.Alpha;
            int seed = gr.WorldSeed;
            var camPos = cam.transform.position;
            var monsters = s.Monsters;

            // ---- 1) HP 후보: 시야+교전, 우선순위 점수로 8개 선정 (Update 금지, LateUpdate에서만) ----
            _hpCount = 0;
            _castCount = 0;
            for (int i = 0; i < monsters.Count; i++)
            {
                var m = monsters[i];
                if (m.Hp <= 0f)
                    continue; // 사망 1프레임(Alive≠사망플래그) = 바 숨김

                float dx = m.X - p.X;
                float dy = m.Y - p.Y;
                // This is a planar distance in simulation coordinates, used both for the engage
                // test and as the tiebreak part of every score.
                float dist = Mathf.Sqrt(dx * dx + dy * dy);

                // HP: 시야 적 + (플레이어 타겟 || 시전 중/위협역 || Aggro && dist ≤ Range+2)
                bool targeted = p.TargetId.HasValue && p.TargetId.Value == m.Id;
                bool winding = m.Windup > 0f || m.CastTimer > 0f;
                bool engage = m.Aggro && dist <= m.Range + ENGAGE_PAD;
                if (targeted || winding || engage)
                {
                    // score = tier*1000 + dist (작을수록 우선). 상한 초과 시 더 나쁜 슬롯을 교체.
                    float tier = targeted ? 0f : (winding ? 1f : 2f);
                    ConsiderHp(m, tier * 1000f + dist);
                }

                // 시전 바: 시야 적 중 CastTimer>0, 거리 무관
                // 같은 적이 HP 상한 슬롯을 넘어가도 시전 후보로는 별도 상한(6) 안에서 다시 평가한다.
                if (m.CastTimer > 0f && m.CastMax > 0f)
                    ConsiderCast(m, dist);
            }

            // Slot order is insertion and replacement order, not sorted by score; the only visual
            // distinction is the target colouring.
            LayoutHp(p, a, seed, camPos);
            LayoutCast(a, seed, camPos);
        }

        private void HideAll()
        {
            _hpCount = 0;
            _castCount = 0;
            if (_hpBars != null)
                for (int i = 0; i < _hpBars.Length; i++)
                    _hpBars[i].Show(false);
            if (_castBars != null)
                for (int i = 0; i < _castBars.Length; i++)
                    _castBars[i].Show(false);
        }

        /// <summary>HP 후보를 점수(작을수록 우선) 기준으로 상한(8)만큼만 유지.</summary>
        private void ConsiderHp(Monster m, float score)
        {
            // While free slots remain, every candidate is accepted regardless of score.
            if (_hpCount < _hpM.Length)
            {
                _hpM[_hpCount] = m;
                _hpScore[_hpCount] = score;
                _hpCount++;
                return;
            }
            // A linear scan finds the highest (worst) score, and ties keep the lowest index.
            int worst = 0;
            float worstScore = _hpScore[0];
            for (int i = 1; i < _hpCount; i++)
            {
                if (_hpScore[i] > worstScore)
                {
                    worstScore = _hpScore[i];
                    worst = i;
                }
            }
            // The comparison is strict, so an equal score never evicts an earlier monster. For
            // example, with worst 2003.5, a new score of 1004 replaces it, but 2003.5 does not.
            if (score < worstScore)
            {
                _hpM[worst] = m;
                _hpScore[worst] = score;
            }
        }

        /// <summary>시전 후보: 점수(거리, 작을수록 우선) 기준 상한(6)만큼 유지.</summary>
        private void ConsiderCast(Monster m, float score)
        {
            // This mirrors ConsiderHp, but the score is plain distance, so the six nearest casters
            // win.
            if (_castCount < _castM.Length)
            {
                _castM[_castCount] = m;
                _castScore[_castCount] = score;
                _castCount++;
                return;
            }
            int worst = 0;
            float worstScore = _castScore[0];
            for (int i = 1; i < _castCount; i++)
            {
                if (_castScore[i] > worstScore)
                {
                    worstScore = _castScore[i];
                    worst = i;
                }
            }
            if (score < worstScore)
            {
                _castM[worst] = m;
                _castScore[worst] = score;
            }
        }

        /// <summary>머리 위 HeadTopY + 0.16, 카메라 방향 LookRotation, Track→Fill 순서.</summary>
        private void LayoutHp(Character p, float alpha, int seed, Vector3 camPos)
        {
            for (int i = 0; i < _hpBars.Length; i++)
            {
                // Slots past the count are hidden every frame, so a bar never shows a stale
                // monster.
                if (i >= _hpCount)
                {
                    _hpBars[i].Show(false);
                    continue;
                }
                var m = _hpM[i];
                float mx = Mathf.Lerp(m.Px, m.X, alpha), my = Mathf.Lerp(m.Py, m.Y, alpha);
                // Terrain height is sampled at the interpolated tile position so the bar follows
                // the ground the model stands on.
                float gh = (float)WorldGen.RenderHeightAt(seed, mx, my);
                var center = RenderConst.TileToWorld(mx, my, gh);
                center.y += MonsterHeadTopY(m);

                bool targeted = p.TargetId.HasValue && p.TargetId.Value == m.Id;
                // Max(1, MaxHp) guards against a zero or tiny MaxHp. For example, Hp 30 of 120
                // gives 0.25, and Hp above MaxHp clamps to 1.
                float frac = Mathf.Clamp01(m.Hp / Mathf.Max(1f, m.MaxHp));
                PlaceBar2(_hpBars[i], center, camPos, HP_BAR_W, HP_BAR_H, frac,
                    C_TRACK, targeted ? C_HP_TARGET : C_HP, targeted ? C_BORDER_TARGET : C_BORDER);
            }
        }

        private void LayoutCast(float alpha, int seed, Vector3 camPos)
        {
            for (int i = 0; i < _castBars.Length; i++)
            {
                if (i >= _castCount)
                {
                    _castBars[i].Show(false);
                    continue;
                }
                var m = _castM[i];
                float mx = Mathf.Lerp(m.Px, m.X, alpha), my = Mathf.Lerp(m.Py, m.Y, alpha);
                float gh = (float)WorldGen.RenderHeightAt(seed, mx, my);
                var center = RenderConst.TileToWorld(mx, my, gh);
                center.y += MonsterHeadTopY(m) + HP_BAR_H + BAR_GAP;

                // Only these two kinds get the blue magic colour; every other caster uses the
                // physical gold.
                bool magic = m.Kind == MonsterKind.Kiter || m.Kind == MonsterKind.BossOgre;
                // For example, CastMax 2 with CastTimer 0.5 left gives 0.75 filled.
                float frac = Mathf.Clamp01(1f - m.CastTimer / m.CastMax); // 시전 진행 = 바 채움
                PlaceBar2(_castBars[i], center, camPos, CAST_BAR_W, CAST_BAR_H, frac,
                    C_CAST_TRACK, magic ? C_CAST_MAGIC : C_CAST_PHYS, C_BORDER);
            }
        }

        private void PlaceBar2(Bar2 bar, Vector3 center, Vector3 camPos, float w, float h, float frac,
            Color trackCol, Color fillCol, Color borderCol)
        {
            var toCam = center - camPos;
            // The forward axis follows the camera-to-bar line, so each bar turns toward the camera
            // position. When the camera sits on the centre, identity avoids a zero-length
            // LookRotation.
            Quaternion rot = toCam.sqrMagnitude > 1e-6f
                ? Quaternion.LookRotation(toCam.normalized, Vector3.up)
                : Quaternion.identity;

            bar.Track.T.SetPositionAndRotation(center, rot);
            bar.Track.T.localScale = new Vector3(w, h, 1f);
            bar.Track.SetColor(CombatHudPrims.ID_Color, trackCol);
            // The track always renders full width as the background. The fill shares its transform
            // and is drawn on top through the materials' later render queue.
            bar.Track.Set(CombatHudPrims.ID_Fill, 1f);
            bar.Track.Set(CombatHudPrims.ID_Border, BORDER);
            bar.Track.SetColor(CombatHudPrims.ID_BorderCol, borderCol);
            bar.Track.Show(true);

            bar.Fill.T.SetPositionAndRotation(center, rot);
            bar.Fill.T.localScale = new Vector3(w, h, 1f);
            bar.Fill.SetColor(CombatHudPrims.ID_Color, fillCol);
            bar.Fill.Set(CombatHudPrims.ID_Fill, frac);
            bar.Fill.Show(true);
        }

        /// <summary>몬스터 외형 머리 상단 Y(타일 높이 대비). CharEntry(TargetH) 또는 Player/Militia 역산.</summary>
        private static float MonsterHeadTopY(Monster m)
        {
            // A creature key takes precedence, and the human key is looked up only when no
            // creature key exists.
            string creatureKey = CharMap.CreatureKey(m.Kind);
            string humanKey = creatureKey == null ? CharMap.HumanMonsterKey(m.Kind, m.Id) : null;
            string key = creatureKey ?? humanKey;
            // A Scale of zero or below is treated as 1.
            float scale = m.Scale > 0f ? m.Scale : 1f;

            float targetH;
            if (key != null)
            {
                ArtCatalog.CharEntry e;
                bool ok = creatureKey != null
                    ? CharCatalog.TryGetCreature(key, out e)
                    : CharCatalog.TryGetPeople(key, out e);
                // Falls back to 1.6 when the catalog lookup fails or gives a non-positive height.
                targetH = ok && e.TargetH > 0f ? e.TargetH : 1.6f;
            }
            else if (m.Kind == MonsterKind.Player || m.Kind == MonsterKind.Militia)
            {
                var ce = CharCatalog.TryGetPeople("player", out var h) && h.TargetH > 0f ? h.TargetH : 1f;
                // Militia는 Player 모델 대비 0.75 계수
                targetH = ce * 0.7f * (m.Kind == MonsterKind.Militia ? 0.75f : 1f);
            }
            else
            {
                targetH = 1.6f;
            }
            // For example, targetH 1.6 at Scale 1.5 gives 2.4 + 0.16 = 2.56 above the ground.
            return targetH * scale + 0.16f;
        }

        private bool EnsureResources()
        {
            // _root is assigned only after every other resource exists, so it marks complete
            // initialisation.
            if (_root != null)
                return true;
            var shader = Shader.Find("FenleZo/Hud3D");
            if (shader == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Debug.LogError("[EnemyCombatHud3D] 셰이더 없음: FenleZo/Hud3D — BuildFixups.CUSTOM_SHADERS 등록 확인(빌드에서만 스트립되는 함정)");
                }
                return false;
            }
            _quad = CombatHudPrims.BuildQuad();
            _matTrack = new Material(shader) { renderQueue = 3100 };
            // Render queue 3101 draws the fill after the track at 3100, keeping it visible over
            // the background.
            _matFill = new Material(shader) { renderQueue = 3101 };

            var rootGo = new GameObject("EnemyHudRoot");
            rootGo.transform.SetParent(transform, false);
            _root = rootGo.transform;

            _hpBars = new Bar2[MAX_HP_BARS];
            for (int i = 0; i < MAX_HP_BARS; i++)
                _hpBars[i] = CombatHudPrims.NewBar2(_quad, _matTrack, _matFill, _root, 29, "enemy-hp" + i);
            _castBars = new Bar2[MAX_CAST_BARS];
            for (int i = 0; i < MAX_CAST_BARS; i++)
                _castBars[i] = CombatHudPrims.NewBar2(_quad, _matTrack, _matFill, _root, 29, "enemy-cast" + i);
            return true;
        }
    }
}

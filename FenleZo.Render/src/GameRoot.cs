using System;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-1000)]
    public sealed class GameRoot : MonoBehaviour
    {
        // 월드 시드. 세이브/로그인이 붙기 전까지는 이 고정값으로 부팅한다.
        // 바꾸면 다른 섬이 생성된다.
        [SerializeField, Tooltip("월드 시드. 세이브/로그인이 붙기 전까지는 이 고정값으로 부팅한다. 바꾸면 다른 섬이 생성된다.")]
        private int _worldSeed = 1;

        /// <summary>
        /// Not referenced here; boot uses _worldSeed or the handed-over seed.
        /// </summary>
        public const int LEGACY_WORLD_SEED = 1337;  // 슬라이스 시절 시드
        public const float DEFAULT_START_X = 0f;
        public const float DEFAULT_START_Y = 0f;
        public const int PREVIEW_WORLD_SEED = 1;

        [SerializeField, Tooltip("부팅 시 신규 게임 세팅(시작 위치·거점·기본 도구)을 적용.")]
        private bool _newGameSetup = true;

        [SerializeField, Tooltip("씬의 ChunkStreamer. 비어 있으면 자동 탐색/생성한다.")]
        private ChunkStreamer _streamer;

        [SerializeField, Tooltip("모바일 프로파일(동물/몬스터 상한 축소).")]
        private bool _mobile;

        [SerializeField, Tooltip("디버그: 몬스터 거점 습격(웨이브)·포위 비활성.")]
        private bool _debugNoRaid;

        public static GameRoot I { get; private set; }
        public Sim.Sim Sim { get; private set; }
        public float Alpha { get; private set; }
        public int WorldSeed { get; private set; }
        public Vector3 PlayerRenderPos { get; private set; }
        public bool Ready { get; private set; }

        public ChunkStreamer Streamer => _streamer;

        // 싱글 로컬 고정 틱 루프 (정본 == 예측).
        private FixedLoop _loop;
        /// <summary>
        /// Static flag checked in Update; while true, no ticks advance and nothing renders.
        /// </summary>
        public static bool SimPaused;

        // Ready(플레이어 청크 Prime 완료 = Start) 직후 발행 — UI 브리지 배선용.
        public event Action<Sim.Sim> SimReady;
        // 매 고정 틱(권위 갱신 직후) 발행 — UIRoot 등의 틱 구동용.
        public event Action<float> Ticked;

        // 시뮬에서 온 좌표(타일)라야 겹침 판정이 맞는다.
        public long TickCount => _loop?.TickCount ?? 0L;
        public float PlayerTileX { get; private set; }
        public float PlayerTileY { get; private set; }

        private void Awake()
        {
            Debug.Log("[GameRoot] 단계 0: Awake 진입");
            if (I != null && I != this)
            {
                Debug.LogWarning("[GameRoot] 씬에 2개 이상 존재 — 중복 인스턴스 제거");
                Destroy(this);
                return;
            }
            I = this;

            // 코어 서비스는 메뉴와 같은 코드로 일찍 기동한다(부팅 전 설정 읽기용).
            Settings.Init(new FileSettingsStorage(Application.persistentDataPath));
            Debug.Log("[GameRoot] 단계 0b: Settings.Init 완료");
            Haptics.Init();
            Debug.Log("[GameRoot] 단계 0c: Haptics.Init 완료");
            DataBootstrap.Init();
            Debug.Log("[GameRoot] 단계 1: 코어 서비스 완료");

            // 메뉴에서 인계된 월드/세이브 적용 — SimPlayer.Awake의 외형 복원보다
            // 전에 PolyActorSession을 채워 둬야 세이브된 외형이 실린다.
            var entry = UI.Menus.MenuHandoff.Take();
            Debug.Log("[GameRoot] 단계 2: 메뉴 인계 = " + (entry == null ? "없음(단독 부팅)" : "있음"));
            // 인계된 캐릭터 = 이번 세션의 진실(조각별 우선순위 묶음. 개체
            // 이름의 Session 배선도 함께 — 쥠이 씬 부팅을 거치면 Session이
            // 비어 외형·레벨 묶음이 기본값으로 샌다).
            var look = entry == null ? null
                : !string.IsNullOrEmpty(entry.LookJson) ? entry.LookJson
                : (entry.Save?.Character != null ? entry.Save.Character.Look : null);
            // Must run before SimPlayer.Awake restores appearance; null means default look.
            PolyActorSession.LoadFromJson(look);
            Debug.Log("[GameRoot] 캐릭터 외형 = " + (string.IsNullOrEmpty(look) ? "없음(기본 외형)" : $"있음({look.Length}자)"));

            // A handed-over seed of 0 is treated as absent and falls back to the serialized seed.
            WorldSeed = entry != null && entry.WorldSeed != 0 ? entry.WorldSeed : _worldSeed;
            Sim = new Sim.Sim(WorldSeed);
            Debug.Log($"[GameRoot] 단계 3: Sim 생성 완료 (seed={WorldSeed})");
            Sim.Mobile = _mobile;
            Sim.DebugNoRaid = _debugNoRaid;

            if (entry != null)
            {
                // HadSavedBase is read after LoadInto, so a save without a base still gets the
                // new-game start spot.
                if (!entry.FreshWorld && entry.Save != null)
                {
                    Debug.Log("[GameRoot] 단계 4: 세이브 복원 시작");
                    FenleZo.Net.Save.SaveService.LoadInto(Sim, entry.Save);
                    Debug.Log("[GameRoot] 단계 4: 세이브 복원 완료");
                    // 새(이름으로 생성) 캐릭터는 신규 시작 적용 — 첫 거점이 생긴 세이브는 건너뜀.
                    if (!FenleZo.Net.Save.SaveService.Session.HadSavedBase) SetupNewGame();
                }
                else
                {
                    // 새 월드는 LoadInto를 건너뛰므로 월드 생성에서 고른 난이도·월드 크기를 여기서 싣는다.
                    Sim.Difficulty = DifficultyUtil.Parse(entry.Difficulty);
                    if (entry.WorldChunkRadius != 0) FenleZo.Net.Save.SaveService.Session.WorldChunkRadius = entry.WorldChunkRadius;
                    SetupNewGame();
                }
                // 신규/이어하기 전부 같은 계약 — 핸들과 챕터 표식은
                // 전역 상태라 "신규 시작 + 이어하기"를 떠돌면 새것이 먼 곳
                // 캐릭터를 가리킨다. 이어하기도 이 줄을 거쳐 Touch가 최근
                // 핸들 표식을 잇는다.
                FenleZo.Net.Save.SaveService.Ensure(Sim, entry.Save, WorldSeed);
                if (!string.IsNullOrEmpty(look)) FenleZo.Net.Save.SaveService.Session.CharLook = look;
                FenleZo.Net.Save.SaveService.EndCharacterSwitch();
            }
            else if (_newGameSetup)
            {
                SetupNewGame();
            }

            // 설계도 무기 최초 1회 장착 + 코액션 등록 — 유저가 따로 장착하지 않아도
            // 평타·타게팅이 되도록. 이미 세이브에 EquippedWeapon이 있으면 존중.
            // ※ Sim 생성 직후에만 호출 — PreviewWorldScene은 필요 이상으로 실행되면
            //   덮어써지는 조건부 예외(starter_sword+Output)가 있어 Bind 뒤에 두면 안 됨.
            EnsureBlueprintWeaponsEquipped();

            Debug.Log("[GameRoot] 단계: Sim/세이브 완료 → 스트리머 배선");
            EnsureStreamer();
            // Binding needs Sim and the start position set above; SetupNewGame must have finished
            // so streaming centres on the right tile.
            _streamer.Bind(Sim, WorldSeed);
            UpdatePlayerRenderPos(0f);
            _loop = new FixedLoop(OnTick, OnRender);
        }

        private void Start()
        {
            // Also guards Start because Destroy(this) in Awake takes effect at end of frame.
            if (I != this) return;  // 중복 인스턴스는 Awake에서 이미 파괴됐다
            var p = Sim.LocalPlayer;
            Debug.Log($"[GameRoot] 단계: 청크 Prime 시작 ({p.X:F1}, {p.Y:F1})");
            // Prime loads the player's chunks before Ready, so the first tick finds terrain under
            // the player.
            _streamer.Prime(p.X, p.Y);
            Debug.Log($"[GameRoot] 단계: 청크 Prime 완료 ({_streamer.LoadedCount}개)");
            Ready = true;
            UpdatePlayerRenderPos(0f);
            // UI 브리지 배선(Sim이 실제로 만들어진 뒤) — UIRoot.Start보다 먼저 돌도록
            // DefaultExecutionOrder(-1000)으로 씬에서 이 스크립트를 선행 보장한다.
            FenleZo.UI.SimBridge.Bind(Sim, () => Ready);
            // Ready 직후 1회 발행 — UIRoot/Character 등의 Sim 배선 트리거.
            try { SimReady?.Invoke(Sim); }
            catch (Exception e) { Debug.LogError($"[GameRoot] SimReady 구독자 예외: {e}"); }
            _loop.Start();
            Debug.Log($"[GameRoot] 부팅 완료 — seed={WorldSeed} 시작=({p.X:F1}, {p.Y:F1}) 청크={_streamer.LoadedCount}");
        }

        private void OnDestroy()
        {
            if (I == this) I = null;
            _loop?.Stop();
            DissolveFx.CancelAll();  // 진행 중 코루틴이 파괴된 시뮬을 읽지 않도록 정지
        }

        // Ready가 아직 아니면 등록 실패 시 NPE 가능(Ready는 Start에서만 true).
        // → Ready 상태를 확인해 이미 준비됐으면 즉시 실행으로 폴백.
        // StartCoroutine 중첩 금지 주의: 여기서 새 코루틴 기동 없음(이벤트 구독만), 안전.
        public void WhenReady(Action<Sim.Sim> cb)
        {
            if (cb == null) return;
            // After Ready, late subscribers would miss the one-time event, so they are called
            // directly.
            if (Ready) { cb(Sim); return; }
            SimReady += cb;
        }

        private void Update()
        {
            if (!Ready) return;
            if (SimPaused) return;       // 멀티 접속·오프라인 동안은 호스트도 멈춘다
            // Unscaled time in milliseconds, so Time.timeScale does not slow the fixed-step
            // simulation.
            _loop.Advance(Time.unscaledDeltaTime * 1000.0);
        }

        private void OnTick(float dt)
        {
            if (Sim.Over) return;
            if (Sim.IsAuthority) Sim.Update(dt);
            var p = Sim.LocalPlayer;
            _streamer.SetCenter(p.X, p.Y);
            try { Ticked?.Invoke(dt); }
            catch (Exception e) { Debug.LogError($"[GameRoot] Ticked 구독자 예외: {e}"); }
        }

        private void OnRender(float alpha)
        {
            Alpha = alpha;
            UpdatePlayerRenderPos(alpha);
            _streamer.PumpFrame();
        }

        private void UpdatePlayerRenderPos(float alpha)
        {
            var p = Sim.LocalPlayer;
            // Interpolates between previous and current tick positions; alpha 0 gives the previous
            // position and 1 the current one.
            float x = p.Px + (p.X - p.Px) * alpha;
            float y = p.Py + (p.Y - p.Py) * alpha;
            PlayerTileX = x;
            PlayerTileY = y;
            float h = (float)WorldGen.RenderHeightAt(WorldSeed, x, y);
            var v = RenderConst.TileToWorld(x, y, h);
            v.y = SwimFloat.Apply(v.y, p.InWater, p.DiveDepth, Time.time);
            // 뗏목 위면 높이를 데크로 — 타일 높이만 두면 타넘는 틱에 발이 잠겼다 솟는다
            // (데크보다 낮은 지형을 탈 때)
            if (RideView.TryDeckY(Sim, p, alpha, WorldSeed, out float deckY)) v.y = deckY;
            // Added last, after swim and deck height, so a jump lifts from whichever surface
            // applies.
            v.y += p.JumpZ;  // 점프 오프셋(지상=0) — 보간된 JumpZ로 부드러운 호
            PlayerRenderPos = v;
        }

        private void SetupNewGame()
        {
            // 바닥이 생성돼 있는 바이옴 중앙에서 부팅 → 물 밖 출발.
            // (울타리/거점 기본 건설은 바닥이 골라 짓도록 맡김 — 여기서 좌표를 강제하지 않음)
            var p = Sim.LocalPlayer;
            FindLivableStart(WorldSeed, out float hx, out float hy, out BiomeType hb);
            float sx = hx - 5f, sy = hy - 2f;     // 플레이어는 거점에서 5타일 떨어진 곳
            // Setting the previous position too avoids interpolating from the origin on the first
            // frame.
            p.X = p.Px = sx;
            p.Y = p.Py = sy;
            Sim.Base.SetHome(hx, hy, (int)hb);
            Sim.Base.SeedStarterBuildings(hx, hy);   // 출발지 옆 작업대·가공소 — 같은 종류가 있으면 다시 두지 않음
            Debug.Log($"[GameRoot] 신규 시작 위치: 플레이어({sx:F0},{sy:F0}) 거점예정({hx:F0},{hy:F0}) 바이옴={hb}");
        }

        // 시작 후보 바이옴(바위 없는 건호) — Desert·Snow는 '마른 조각'으로 생산 제외라 제외.
        // GinsengField는 앞마당 거래소 정원이라 활성(WorldSpec overworld-active-biomes 세트).
        public static bool IsLivableBiome(BiomeType b)
            => b == BiomeType.Forest || b == BiomeType.Field || b == BiomeType.GinsengField;

        // 월드 원점(0,0)에서 확장 탐색 → 살 만한 바이옴 타일 출발점.
        // 시드가 바뀌면 WorldGen 바이옴 분포가 달라져도 자동으로 안전한 곳을 찾는다.
        public static void FindLivableStart(int seed, out float bx, out float by, out BiomeType biome)
        {
            // The low 16 bits of the seed choose the starting angle, so different seeds probe in
            // different directions.
            double start = (seed & 0xFFFF) / 65536.0 * Math.PI * 2.0;
            // Rings every 8 tiles out to 480; ring 0 samples only the origin, other rings 16
            // angles.
            for (int r = 0; r <= 480; r += 8)
            {
                int samples = r == 0 ? 1 : 16;
                for (int k = 0; k < samples; k++)
                {
                    double a = start + k * (Math.PI * 2.0 / samples);
                    float cx = (float)(r * Math.Cos(a));
                    float cy = (float)(r * Math.Sin(a));
                    BiomeType b = WorldGen.BiomeAt(seed, cx, cy);
                    if (!IsLivableBiome(b)) continue;
                    // 주변 6m도 살 만해야 건설부지가 거의 보장된다
                    int ok = 0;
                    for (int j = 0; j < 8; j++)
                    {
                        double aj = j * (Math.PI / 4.0);
                        if (IsLivableBiome(WorldGen.BiomeAt(seed, cx + (float)(6.0 * Math.Cos(aj)), cy + (float)(6.0 * Math.Sin(aj))))) ok++;
                    }
                    // At least 5 of the 8 points 6 tiles away must also be livable.
                    if (ok >= 5)
                    {
                        bx = cx; by = cy; biome = b;
                        if (r > 0) Debug.Log($"[GameRoot] 시작 바이옴 탐색: 원점 주변이 살 만하지 않아 {r}타일 밖으로 이동 → {b}");
                        return;
                    }
                }
            }
            // 폴백(못 찾으면 원점)
            bx = 5f; by = 2f;
            biome = WorldGen.BiomeAt(seed, bx, by);
            Debug.LogWarning($"[GameRoot] 살 만한 시작 바이옴을 {480}타일 안에서 못 찾았다 — 원점 폴백(바이옴={biome}). 시드={seed}");
        }

        private void EnsureBlueprintWeaponsEquipped()
        {
            // 커스텀 설계도(= 무기/부가효과 기본값) 전부 등록.
            //
            // 레지스트리는 파일 캐시(FilePersisted)가 먼저 들어가 "이미 있으면 건너뜀"
            // 이었다. 그래서 한번 저장된 starter_sword는 ApplyTo가 바뀌어도 옛 이름
            // ("기본 무기")을 끝까지 들고 다녔다. 이제 기본 묶음이 최신이 아니면 부팅
            // 에 한해 덮어쓴다(StarterBlueprints.IsStale).
            var bps = new System.Collections.Generic.List<Build.Blueprint>(Build.SkinRegistry.AllBlueprints());
            var defaults = new System.Collections.Generic.List<Build.Blueprint>(Build.StarterBlueprints.All);
            defaults.AddRange(Build.SeedBuildings.All);   // 시드식물 건물 — 플레이어 설계 계약이므로 등록만(장착 강제 없음)
            for (int i = 0; i < defaults.Count; i++)
            {
                var baked = defaults[i];
                var saved = Build.SkinRegistry.GetBlueprint(baked.Id);
                bool stale = Build.StarterBlueprints.IsStale(saved, baked);
                // Missing or stale defaults replace the saved copy; other saved blueprints are
                // left as they are.
                if (saved == null || stale)
                {
                    if (saved != null) bps.Remove(saved);
                    bps.Add(baked);
                }
            }
            Build.SkinRegistry.LoadBlueprints(bps);

            var all = Build.SkinRegistry.AllBlueprints();
            int wc = 0;
            for (int bi = 0; bi < all.Count; bi++)
            {
                // Counts only the blueprints the weapon registry accepted, for the log.
                if (Data.WeaponItems.RegisterWeaponBlueprint(all[bi]) != null) wc++;
            }
            GrantStarterToolsIfNeeded();
            Sim.SyncEquipFromSlots();
            var pc = Sim.LocalPlayer;
            Debug.Log($"[GameRoot] 설계도 {all.Count}개(무기 {wc}) 등록 · 장착={pc.EquippedWeapon ?? "(없음)"} " +
                      $"HasWeapon={pc.HasWeapon} Atk={pc.Atk:F1} Range={pc.Range:F1}");
            if (!pc.HasWeapon)
                Debug.LogWarning("[GameRoot] 무기 없이 시작한다 — 이 상태에서는 평타·타게팅이 전부 막힌다(전투 불가).");
        }

        // 도끼·곡괭이·기본 검·괭이 설계도 장착 — 범용 슬롯은 트리거 게이트만, 전투(0)만 피격 실행.
        private void GrantStarterToolsIfNeeded()
        {
            bool Usable(string k)
            {
                if (string.IsNullOrEmpty(k)) return false;
                if (k.StartsWith("axe_", StringComparison.Ordinal)) return true;
                if (k.StartsWith("pick_", StringComparison.Ordinal)) return true;
                return Data.WeaponItems.WEAPON_ITEMS.TryGetValue(k, out var wmap) && (wmap.Voxel == true);
            }

            var p = Sim.LocalPlayer;
            void Put(string id, EquipSlotId slot)
            {
                string k = Build.SkinRegistry.BlueprintItemKey(id);
                if (Build.SkinRegistry.GetBlueprint(id) == null) return;
                // Only fills empty slots and never overwrites an equipped tool.
                if (p.GetEquip(slot).IsEmpty) p.SetEquip(slot, new QuickItem(k, 1));
            }

            // Any usable weapon, filled tool slot or usable inventory item means the player
            // already has gear, so nothing is granted.
            if (Usable(p.EquippedWeapon)) return;
            if (!p.GetEquip(EquipSlotId.ToolAxe).IsEmpty) return;
            if (!p.GetEquip(EquipSlotId.ToolPick).IsEmpty) return;
            if (!p.GetEquip(EquipSlotId.ToolHoe).IsEmpty) return;

            if (p.Inventory != null)
            {
                foreach (var kv in p.Inventory)
                    if (Usable(kv.Key)) return;
            }

            string sk = Build.SkinRegistry.BlueprintItemKey("starter_sword");
            if (Build.SkinRegistry.GetBlueprint("starter_sword") != null
                && Data.WeaponItems.WEAPON_ITEMS.TryGetValue(sk, out var sw))
            {
                p.SetEquip(EquipSlotId.Weapon, new QuickItem(sk, 1));
                p.EquippedWeapon = sk;
                // Missing durability becomes 0, and current durability starts full.
                float sdur = sw.DurMax ?? 0f;
                p.WeaponDurKey = sk;
                p.WeaponDurMax = sdur;
                p.WeaponDur = sdur;
            }
            Put("starter_axe", EquipSlotId.ToolAxe);
            Put("starter_pick", EquipSlotId.ToolPick);
            Put("starter_shovel", EquipSlotId.ToolHoe);
            p.ActiveSlot = 0;
            Sim.GrantStarterCampfireKitIfNeeded();
        }

        private void EnsureStreamer()
        {
            if (_streamer != null) return;
            _streamer = ChunkStreamer.I;
            // Includes inactive objects, so a disabled streamer in the scene is reused rather than
            // duplicated.
            if (_streamer == null) _streamer = FindAnyObjectByType<ChunkStreamer>(FindObjectsInactive.Include);
            if (_streamer == null)
            {
                // SceneWireup을 거치지 않은 씬에서 직접 Play한 경우의 폴백 — 화면이 비지 않게 런타임 생성.
                Debug.LogWarning("[GameRoot] 씬에 ChunkStreamer가 없어 런타임 생성 — SceneWireup을 실행할 것");
                var go = new GameObject("ChunkStreamer");
                // Parented to this object, so it is destroyed with GameRoot.
                go.transform.SetParent(transform, false);
                _streamer = go.AddComponent<ChunkStreamer>();
            }
        }
    }
}

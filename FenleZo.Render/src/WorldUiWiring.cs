/*
 * Creates one persistent component when the first scene loads, and once a ready GameRoot exists it
 * connects UI panels to the world and runs per-frame world input. Wiring happens once per GameRoot
 * instance: Update spots a new root by reference and reruns Wire, which fills panel callbacks for
 * screen projection, panel opening, tutorial hooks and save triggers. After that, each frame
 * updates the pointer-over-UI guard, handles F interaction, cancels placement, announces a newly
 * arrived trade offer and pushes grave data to GraveRoot. Panel changes raise the static
 * SaveRequested event, which Bootstrap hooks to SaveService.RequestSave(false).
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.World;
using FenleZo.UI;
using FenleZo.Data;
using FenleZo.Net;
using FenleZo.Net.Save;
using FenleZo.Audio;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FenleZo.Render
{
    /// <summary>
    /// 월드↔UI 배선 (패널 콜백·화면 투영·월드 클릭·배치 취소·무덤 표시).
    /// </summary>
    [DefaultExecutionOrder(220)]
    public sealed class WorldUiWiring : MonoBehaviour
    {
        /// <summary>
        /// Set by Bootstrap. OnDestroy clears it only while it still refers to the component being
        /// destroyed.
        /// </summary>
        public static WorldUiWiring I { get; private set; }

        /// <summary>
        /// Reused each frame by UpdateGraves (cleared, then refilled), so no new list is allocated
        /// per frame. It grows past 8 if needed.
        /// </summary>
        private readonly List<GraveRoot.GraveInfo> _graveBuf = new List<GraveRoot.GraveInfo>(8);
        private static bool _saveHooked;
        /// <summary>
        /// _wired stays false until Wire gets both required panels. _wiredRoot records which
        /// GameRoot that wiring belongs to.
        /// </summary>
        private bool _wired;
        private GameRoot _wiredRoot;
        /// <summary>
        /// Placing state seen last frame. UpdateCancelKeys refreshes the place dock only when this
        /// changes.
        /// </summary>
        private bool _prevPlacing;
        /// <summary>
        /// Half-angle of the view cone in degrees. A candidate is rejected when its bearing differs
        /// from Facing by more than 70°, so the cone spans 140°.
        /// </summary>
        private const float BUILD_SPOT_FOV_DEG = 70f;
        // 건설 자리 후보 경사 임계(4방 높이차 합)
        private const float BUILD_SPOT_MAX_SLOPE = 3f;
        /// <summary>
        /// Assigned in WirePanels3 only when both the welcome and coach panels exist. A null value
        /// means Wire shows no welcome.
        /// </summary>
        private Action _showWelcome;
        private const string MENU_SCENE = "01_MainMenu";

        /// <summary>
        /// Cached by WirePanels for per-frame use. UpdateTradeOffer does nothing while _trade is
        /// null.
        /// </summary>
        private StoragePanel _storage;
        private TradePanel _trade;
        private BasePanel _base;
        /// <summary>
        /// Lets UpdateTradeOffer act on the rising edge. It is reset when the root changes, so an
        /// offer already present in a new root is announced once.
        /// </summary>
        private bool _prevOffer;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Keeps a single instance. The GameObject is marked DontDestroyOnLoad so it survives
            // scene loads, including LeaveToMenu's single-mode load.
            if (I != null) return;
            var go = new GameObject(nameof(WorldUiWiring));
            DontDestroyOnLoad(go);
            I = go.AddComponent<WorldUiWiring>();
            if (!_saveHooked)
            {
                _saveHooked = true;
                SaveRequested += () => SaveService.RequestSave(false);
            }
        }

        private void OnDestroy()
        {
            if (I == this) I = null;
        }

        private void Update()
        {
            var ui = UIRoot.I;
            var gr = GameRoot.I;
            // Nothing runs until both roots exist and the game root reports Ready.
            if (ui == null || gr == null || !gr.Ready) return;
            // Compares identity, so a replaced GameRoot forces rewiring and clears the trade-offer
            // edge state.
            if (!ReferenceEquals(_wiredRoot, gr))
            {
                _wiredRoot = gr;
                _wired = false;
                _prevOffer = false;
            }
            // Wire may return without setting _wired when the craft or build panel is missing, so
            // it is retried on each later frame.
            if (!_wired) Wire(ui);
            // Must run before UpdateWorldClick, which reads the PlacementMode.PointerOverUi value
            // computed here in the same frame.
            UpdatePointerOverUi(ui);
            UpdateWorldClick(gr, ui);
            UpdateCancelKeys(gr, ui);
            UpdateTradeOffer(gr);
            UpdateGraves(gr);
        }

        private void UpdateGraves(GameRoot gr)
        {
            var grave = GraveRoot.I;
            if (grave == null) return;
            // With no Sim the buffer stays empty, so SetGraves receives an empty list rather than
            // keeping old graves.
            var list = gr.Sim?.PlayerGraves;
            _graveBuf.Clear();
            if (list != null)
                for (int i = 0; i < list.Count; i++)
                {
                    var pg = list[i];
                    // A grave whose Items is null counts the same as one with an empty list:
                    // HasItems is false.
                    bool has = pg.Items != null && pg.Items.Count > 0;
                    _graveBuf.Add(new GraveRoot.GraveInfo { Gx = pg.Gx, Gy = pg.Gy, HasItems = has });
                }
            // The same buffer instance is passed every frame and refilled on the next one.
            grave.SetGraves(_graveBuf);
        }

        private void Wire(UIRoot ui)
        {
            var craft = ui.Get<CraftMenuPanel>();
            var build = ui.Get<BuildMenuPanel>();
            // Both panels are required. Without them nothing is assigned and _wired stays false.
            if (craft == null || build == null) return;

            craft.ScreenPosOf = WorldToPanel;
            // BuildUnlock's static delegates forward to the sim methods passed in at call time.
            BuildUnlock.IsManualUnlocked = (s, type) => s.IsManualUnlocked(type);
            BuildUnlock.ManualUnlockHint = (s, type) => s.ManualUnlockHint(type);
            build.OnPlacingChanged = placing => build.RefreshPlaceDock();
            UiHints.FreeCursorKey = "Alt";
            WirePanels(ui, craft);
            _wired = true;
            Debug.Log("[WorldUiWiring] 월드↔UI 배선 완료");
            // 최초 1회(닉네임 설정 직후 TutorialDone=false) — 환영 패널 + 코치 시작.
            if (!string.IsNullOrEmpty(AuthSession.Nickname)
                && !AuthSession.TutorialDone)
                _showWelcome?.Invoke();
        }

        /// <summary>
        /// Projects at ground level (zero elevation).
        /// </summary>
        private static Vector2 WorldToPanel(float gx, float gy)
            => WorldToPanel(gx, gy, 0f);

        /// <summary>elevM: 지면 위로의 높이 오프셋(미터)</summary>
        private static Vector2 WorldToPanel(float gx, float gy, float elevM)
        {
            var cam = Camera.main;
            // Without a main camera, callers get the screen centre.
            if (cam == null) return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // The world point's height comes from PlacementPick.GroundY plus elevM, not from the
            // tile conversion's y.
            float ground = PlacementPick.GroundY(GameRoot.I.WorldSeed, gx, gy, CamDeclutter.Underground);
            Vector3 wp = RenderConst.TileToWorld(gx, gy, 0f);
            wp.y = ground + elevM;
            Vector3 scr = cam.WorldToScreenPoint(wp);
            // A point behind the camera gets a far off-screen sentinel, so anything placed there
            // falls out of view.
            if (scr.z < 0) return new Vector2(-9999f, -9999f);
            // WorldToScreenPoint measures y from the bottom. The panel expects y from the top, so
            // y is flipped before the screen-to-panel conversion.
            Vector2 screen = new Vector2(scr.x, Screen.height - scr.y);
            var panel = UIRoot.I != null && UIRoot.I.Screen != null ? UIRoot.I.Screen.panel : null;
            return panel != null
                ? UnityEngine.UIElements.RuntimePanelUtils.ScreenToPanel(panel, screen)
                : screen;
        }

        // 건설 자리: 캐릭터 주변 반경 6타일 격자(최소 1.5타일) 중 물 아님 ∧ 경사(4방 높이차 합) ≤ 3
        // ∧ 점유 아님 ∧ 시선(±70°) 안의 후보에서, 예측 위치(정면 +3) 까지 거리² + 경사·2 가 최소인 칸.
        // 반환 (x, y, 1) — 없으면 (0, 0, -1).
        private static Vector3 FindBuildSpot(GameRoot gr)
        {
            // Example: player at (10.4, 20.0) facing 0 rad predicts (13.4, 20). Tile (13, 20) has
            // d² = 6.76, bearing 0°, and score 0.16 + 2·dh.
            var sim = gr != null ? gr.Sim : null;
            var c = sim?.Player;
            if (c == null) return new Vector3(0, 0, -1);
            int seed = gr.WorldSeed;
            float px = c.X + Mathf.Cos(c.Facing) * 3f;
            float py = c.Y + Mathf.Sin(c.Facing) * 3f;
            float best = float.MaxValue;
            int bx = 0, by = 0;
            bool found = false;
            // These counters only feed the no-spot log message.
            int nCand = 0, nWater = 0, nSlope = 0, nOcc = 0, nFov = 0;
            float minSlope = float.MaxValue, sumSlope = 0f; int nLand = 0;
            // The grid is centred on the rounded position, but distances use the exact position.
            int xx = MathJs.RoundI(c.X), yy = MathJs.RoundI(c.Y);
            for (int dy = -6; dy <= 6; dy++)
            for (int dx = -6; dx <= 6; dx++)
            {
                int tx = xx + dx, ty = yy + dy;
                float ddx = tx - c.X, ddy = ty - c.Y;
                float d2 = ddx * ddx + ddy * ddy;
                // Keeps tiles between 1.5 tiles (d² 2.25) and 6 tiles (d² 36) from the player,
                // bounds included.
                if (d2 < 2.25f || d2 > 36f) continue;
                nCand++;
                if (SimDefs.CachedBiomeAt(seed, tx, ty) == BiomeType.Ocean) { nWater++; continue; } // 물
                float h0 = SimDefs.CachedHeightAt(seed, tx, ty);
                // Slope is the sum of absolute height differences to the four neighbours. For
                // example, differences of 1, 1, 0.5 and 0.5 give 3, which passes because only
                // values above 3 are rejected.
                float dh = Mathf.Abs(SimDefs.CachedHeightAt(seed, tx + 1, ty) - h0)
                         + Mathf.Abs(SimDefs.CachedHeightAt(seed, tx - 1, ty) - h0)
                         + Mathf.Abs(SimDefs.CachedHeightAt(seed, tx, ty + 1) - h0)
                         + Mathf.Abs(SimDefs.CachedHeightAt(seed, tx, ty - 1) - h0);
                if (dh < minSlope) minSlope = dh;
                sumSlope += dh; nLand++;
                if (dh > BUILD_SPOT_MAX_SLOPE) { nSlope++; continue; } // 급경사
                if (Occupied(sim, tx, ty)) { nOcc++; continue; } // 점유
                // DeltaAngle gives the shortest signed difference between the tile's bearing and
                // Facing. Its absolute value is compared with the half-angle.
                float away = Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(ty - c.Y, tx - c.X) * Mathf.Rad2Deg,
                    c.Facing * Mathf.Rad2Deg));
                if (away > BUILD_SPOT_FOV_DEG) { nFov++; continue; }
                float dtx = tx - px, dty = ty - py;
                // Distance to the predicted point plus twice the slope, so flatter tiles win
                // between similar distances. The strict < keeps the first tile in scan order on
                // ties.
                float score = dtx * dtx + dty * dty + dh * 2f;
                if (score < best) { best = score; bx = tx; by = ty; found = true; }
            }
            if (!found)
                Debug.Log($"[BuildSpot] 자리 없음 — 후보 {nCand} 중 물 {nWater} · 경사 {nSlope} · 점유 {nOcc} "
                    + $"· 시야밖 {nFov} (facing {c.Facing * Mathf.Rad2Deg:0}°, 반각 {BUILD_SPOT_FOV_DEG:0}°)"
                    + $" · ★경사 실측 dh 최소 {(nLand > 0 ? minSlope : -1f):0.00} / 평균 {(nLand > 0 ? sumSlope / nLand : -1f):0.00}"
                    + $" (임계 {BUILD_SPOT_MAX_SLOPE:0.00})");
            // A z of -1 marks no spot; the x and y values are then meaningless.
            if (!found) return new Vector3(0, 0, -1);
            return new Vector3(bx, by, 1);
        }

        /// <summary>건물(반경 1.5)·자원 노드(반경 1) 근처 점유 판정</summary>
        private static bool Occupied(Sim.Sim sim, int tx, int ty)
        {
            // Blocks tiles strictly within 1.5 tiles of a building or within 1 tile of a resource
            // node. A missing Base skips the building check.
            if (sim.Base?.Buildings is { } bs)
                for (int i = 0; i < bs.Count; i++)
                {
                    float dx = bs[i].Gx - tx, dy = bs[i].Gy - ty;
                    if (dx * dx + dy * dy < 2.25f) return true;
                }
            var nodes = sim.Nodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                float dx = nodes[i].X - tx, dy = nodes[i].Y - ty;
                if (dx * dx + dy * dy < 1f) return true;
            }
            return false;
        }

        /// <summary>WorldMarkers.Project 정본 — (panelX,panelY,거리)</summary>
        private static Vector3 WorldToPanelDist(float gx, float gy, float elevM)
        {
            var cam = Camera.main;
            // With no camera, returns z = -1.
            if (cam == null) return new Vector3(0, 0, -1);
            float ground = PlacementPick.GroundY(GameRoot.I.WorldSeed, gx, gy, CamDeclutter.Underground);
            Vector3 wp = RenderConst.TileToWorld(gx, gy, 0f);
            wp.y = ground + elevM;
            Vector3 scr = cam.WorldToScreenPoint(wp);
            // Unlike WorldToPanel, a point behind the camera still gets real panel coordinates.
            // Only z signals it.
            float dist = Vector3.Distance(cam.transform.position, wp);
            Vector2 screen = new Vector2(scr.x, Screen.height - scr.y);
            var panel = UIRoot.I != null && UIRoot.I.Screen != null ? UIRoot.I.Screen.panel : null;
            Vector2 pp = panel != null
                ? UnityEngine.UIElements.RuntimePanelUtils.ScreenToPanel(panel, screen)
                : screen;
            // z is the camera distance, made negative behind the camera. For example, a point 10 m
            // behind returns z = -10.
            return new Vector3(pp.x, pp.y, scr.z < 0 ? -dist : dist);
        }

        private void WirePanels(UIRoot ui, CraftMenuPanel craft)
        {
            var proc = ui.Get<ProcessingPanel>();
            var crusher = ui.Get<CrusherPanel>();
            var storage = ui.Get<StoragePanel>();
            var trade = ui.Get<TradePanel>();
            var basep = ui.Get<BasePanel>();
            var farm = ui.Get<FarmMenuPanel>();
            var ptree = ui.Get<PassiveTreePanel>();
            var inv = ui.Get<InventoryPanel>();
            var minimap = ui.Get<MinimapPanel>();

            // Each hook is installed only when its panel was found. The lambdas read
            // GameRoot.I.Sim when invoked, so they use the current sim rather than the one present
            // at wiring time.
            if (proc != null)
                craft.OnOpenProcessing = b => proc.Open(GameRoot.I.Sim, b);
            if (crusher != null)
                craft.OnOpenCrusher = b => crusher.Open(GameRoot.I.Sim, b);
            if (farm != null)
                craft.OnOpenFarmMenu = b => farm.Open(GameRoot.I.Sim, b);
            // 편집기 런처 단일 소유(Builder3DLauncher).
            craft.OnOpenBuilder = () => Builder3DLauncher.OpenBuilder();
            var systemMenu = ui.Get<SystemMenuPanel>();
            if (systemMenu != null) systemMenu.OnOpenBuilder = () => Builder3DLauncher.OpenBuilder();
            if (basep != null) basep.ScreenPosOf = WorldToPanel;
            if (farm != null) farm.ScreenPosOf = WorldToPanel;
            var bcp = ui.Get<BuildingControlPanel>();
            if (bcp != null)
            {
                bcp.ScreenPosOf = WorldToPanel;
                if (basep != null)
                    bcp.OnOpenBase = b => basep.Open(GameRoot.I.Sim, b);
            }
            if (minimap != null && basep != null) minimap.OnInfoClick = () => basep.OpenHome(GameRoot.I.Sim);
            var camTrack = ui.Get<CameraTrackPanel>();
            if (camTrack != null)
            {
                camTrack.IsTracking = () =>
                {
                    var fc = FollowCamera.I;
                    // Returns null when no FollowCamera exists, so the panel can tell "unknown"
                    // apart from "not following".
                    return fc != null ? (bool?)fc.FollowPlayer : null;
                };
                camTrack.OnToggle = () =>
                {
                    var fc = FollowCamera.I;
                    if (fc != null) fc.ToggleFollowPlayer();
                };
            }
            if (inv != null && ptree != null) inv.OnOpenPassiveTree = () => ptree.Open(GameRoot.I.Sim);
            if (inv != null)
                inv.SetCharMeta(PlayerNickname(), () =>
                {
                    var gr = GameRoot.I;
                    return gr != null && gr.Sim != null ? gr.Sim.Time.DayCount : 0;
                });
            if (basep != null && trade != null)
                basep.OnOpenTrade = s => trade.Open(s);
            // Cached before WirePanels3 runs. UpdateTradeOffer later reads _trade.
            _storage = storage; _trade = trade; _base = basep;
            WirePanels3(ui);
            // 저장 훅
            Action trig = () => SaveRequested?.Invoke();
            if (proc != null) proc.OnChange = trig;
            if (crusher != null) crusher.OnChange = trig;
            if (storage != null) storage.OnChange = trig;
            if (trade != null) trade.OnChange = trig;
            if (basep != null) basep.OnChange = trig;
            if (farm != null) farm.OnChange = trig;
            if (ptree != null) ptree.OnSave = trig;
            if (inv != null) inv.OnChange = trig;
            var quest = ui.Get<QuestLogPanel>();
            if (quest != null) quest.OnChange = trig;
            // Craft is known to be non-null here because Wire checked it.
            craft.OnChange = trig;
            var directive = ui.Get<DirectivePanel>();
            if (directive != null) directive.OnChange = trig;
            var buildMenu = ui.Get<BuildingControlPanel>();
            if (buildMenu != null) buildMenu.OnChange = trig;
            var exp = ui.Get<ExpeditionPanel>();
            if (exp != null) exp.OnChange = trig;
            var caught = ui.Get<CaughtTrayPanel>();
            var pen = ui.Get<PenInfoPanel>();
            var pet = ui.Get<PetInfoPanel>();
            var rival = ui.Get<RivalPanel>();
            var war = ui.Get<RivalWarPanel>();
            var surv = ui.Get<SurvivorOfferPanel>();
            var wk = ui.Get<WorkerInfoPanel>();
            var wkMg = ui.Get<WorkerManagePanel>();
            if (caught != null) caught.OnChange = trig;
            if (pen != null) pen.OnChange = trig;
            if (pet != null) pet.OnChange = trig;
            if (rival != null) rival.OnChange = trig;
            if (war != null) war.OnChange = trig;
            if (surv != null) surv.OnChange = trig;
            if (wk != null) wk.OnChange = trig;
            if (wkMg != null) wkMg.OnChange = trig;
            var cinfo = ui.Get<CharInfoPanel>();
            if (cinfo != null && ptree != null)
                cinfo.OnOpenPassiveTree = () => ptree.Open(GameRoot.I.Sim);
        }

        private void WirePanels3(UIRoot ui)
        {
            // 거주자 HUD — 관리 버튼은 작업자 관리 패널을 연다.
            var shelterHud = ui.Get<ShelterHudPanel>();
            var workerMg = ui.Get<WorkerManagePanel>();
            if (shelterHud != null && workerMg != null)
                shelterHud.OnManage = () => workerMg.Open(GameRoot.I.Sim);
            // 라이벌 외교 — 포커스 시 카메라 자유 대상 이동
            var relPan = ui.Get<RivalDiplomacyPanel>();
            // Focusing a rival moves the camera's free target to the given world position.
            if (relPan != null) relPan.OnFocus = (wx, wy) =>
            {
                var fcD = FollowCamera.I;
                if (fcD != null) fcD.SetFreeTarget(wx, wy);
            };
            // 화면 투영(정본) 주입.
            WorldMarkers.Project = WorldToPanelDist;
            // 튜토리얼 코치 — 타일→화면 좌표 = WorldToPanel.
            var coach = ui.Get<TutorialCoachPanel>();
            if (coach != null)
            {
                coach.WorldToScreen = (tx, ty, elev) => WorldToPanel(tx, ty, elev);
                // Recomputes the spot on each call, so the hint follows the player.
                coach.BuildSpotHint = () => FindBuildSpot(GameRoot.I);
                // 가리킬 나무 = 튜토리얼 나무(TutorialTree).
                coach.TutorialTreeAt = () =>
                {
                    var tt = TutorialTree.I;
                    // A z of -1 means no tree, the same no-target convention FindBuildSpot uses.
                    if (tt == null || !tt.Ready) return new Vector3(0, 0, -1);
                    var tile = tt.Tile;
                    return new Vector3(tile.x, tile.y, 1.2f);
                };
                // 빌더 상태 — 0=닫힘, 1=부품 없음, 2=부품 있음.
                coach.BuilderState = () =>
                {
                    var b = Builder3D.Builder3DEditor.Instance;
                    // PartCount of zero or below counts as no parts.
                    return b == null ? 0 : (b.PartCount <= 0 ? 1 : 2);
                };
            }
            // 환영 패널 — 시작하면 코치, 건너뛰면 튜토리얼 완료 처리.
            var welcome = ui.Get<TutorialWelcomePanel>();
            if (welcome != null && coach != null)
            {
                // Finishing the coach and skipping the welcome both mark the tutorial done.
                coach.OnDone = () => WorldRepo.MarkTutorialDone(null);
                _showWelcome = () => welcome.Show(start =>
                {
                    if (start) coach.Begin();
                    else WorldRepo.MarkTutorialDone(null);
                });
            }
            // 시스템 메뉴 — 메뉴 복귀
            var system = ui.Get<SystemMenuPanel>();
            if (system != null)
                system.OnQuitToMenu = QuitToMenu;
            // 튜토리얼 타깃 — 배치 토글 버튼
            var bld = ui.Get<BuildMenuPanel>();
            if (bld != null && bld.PlaceButton != null)
                TutorialTargets.Register("place-toggle", bld.PlaceButton);
        }

        // 시스템 메뉴 → 메인 메뉴 복귀. 나가기 전에 저장을 먼저 커밋한다.
        private static void QuitToMenu()
        {
            // 저장 실패 시 유저에게 고지하고 나갈지 확인.
            if (!SaveService.SaveOnQuit())
            {
                // Leaves at once when no modal dialog exists. Otherwise leaving waits for the
                // player's confirmation.
                Debug.LogWarning("[WorldUiWiring] 메뉴 복귀 전 저장 실패 — 유저 확인 후 진행");
                if (ModalDialog.I == null) LeaveToMenu();
                else ModalDialog.I.Confirm("저장에 실패했습니다",
                    "지금 나가면 마지막 자동저장 이후 진행이 사라집니다. 머무르면 잠시 뒤 다시 저장을 시도합니다.\n그래도 나갈까요?",
                    ok => { if (ok) LeaveToMenu(); });
                // Prevents falling through to the unconditional leave below.
                return;
            }
            LeaveToMenu();
        }

        // 캐릭터 전환 준비 후 메뉴 씬으로(없으면 메뉴 오버레이).
        private static void LeaveToMenu()
        {
            // Order matters: the character switch begins, all windows close, and the sim bridge
            // and menu handoff are reset before the scene changes.
            SaveService.BeginCharacterSwitch();
            WindowStack.CloseExcept(null);
            SimBridge.Reset();
            FenleZo.UI.Menus.MenuHandoff.Clear();
            // A single-mode load replaces the current scenes. When the menu scene cannot be
            // loaded, only the menu overlay is shown over the current world.
            if (Application.CanStreamedLevelBeLoaded(MENU_SCENE))
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene(
                    MENU_SCENE, UnityEngine.SceneManagement.LoadSceneMode.Single);
            }
            else
            {
                Debug.LogWarning($"[WorldUiWiring] '{MENU_SCENE}' 씬을 로드할 수 없다 — 메뉴만 오버레이로 띄운다");
                FenleZo.UI.Menus.MenuRoot.Show();
            }
        }

        private static string PlayerNickname()
        {
            string nick = AuthSession.Nickname;
            // A null or empty nickname falls back to a default display name.
            return string.IsNullOrEmpty(nick) ? "생존자" : nick;
        }

        /// <summary>
        /// 패널 변경 시 저장 요청.
        /// </summary>
        public static event Action SaveRequested;

        private void UpdateTradeOffer(GameRoot gr)
        {
            if (_trade == null || gr.Sim == null) return;
            // When the offer becomes null the flag clears, so the next offer is announced again.
            bool hasOffer = gr.Sim.TradeOffer != null;
            if (hasOffer && !_prevOffer) AnnounceTradeArrival(gr.Sim);
            _prevOffer = hasOffer;
        }

        private void AnnounceTradeArrival(FenleZo.Sim.Sim sim)
        {
            // Re-checks the offer and panel, so the method is harmless if called outside
            // UpdateTradeOffer.
            if (sim == null || sim.TradeOffer == null || _trade == null) return;
            _trade.ShowArrival(sim);
        }

        private void UpdatePointerOverUi(UIRoot ui)
        {
            // 월드 입력 가드 = 월드 입력 차단 중이거나 포인터가 UI 위.
            PlacementMode.PointerOverUi = Mouse.current != null
                && (UIRoot.WorldInputBlocked
                    || UIRoot.PointerOverUI(Mouse.current.position.ReadValue()));
        }

        private void UpdateWorldClick(GameRoot gr, UIRoot ui)
        {
            // F = 조준 대상 상호작용 · Ctrl+F = 강제 사냥.
            if (Keyboard.current == null || !Keyboard.current.fKey.wasReleasedThisFrame) return;
            // Ignored while the pointer is over UI or placement is active, so F does not act
            // through panels.
            if (PlacementMode.PointerOverUi || PlacementMode.IsPlacing) return;
            var sim = gr.Sim;
            if (sim == null || sim.Player == null) return;
            var prompt = InteractPrompt.I;
            // A prompt target (resource node) got its gather order from WorldHotkeys on the press.
            if (prompt == null || prompt.HasTarget) return;
            InteractTarget aim = prompt.Aim;
            // Either Ctrl key attempts a forced hunt at the aim tile. If that fails, the normal
            // interaction runs instead.
            if ((Keyboard.current.leftCtrlKey.isPressed || Keyboard.current.rightCtrlKey.isPressed) &&
                WorldInteract.TryForceHunt(sim, aim.Gx, aim.Gy)) return;
            WorldInteract.Execute(sim, in aim);
        }

        private void UpdateCancelKeys(GameRoot gr, UIRoot ui)
        {
            var build = ui.Get<BuildMenuPanel>();
            if (build == null) return;
            // Esc exits place mode whether or not placing is active.
            bool esc = Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame;
            // 배치 중 우클릭(드래그 아님)도 배치 취소.
            bool rmb = PlacementMode.IsPlacing && Mouse.current != null
                && Mouse.current.rightButton.wasReleasedThisFrame && !PlayerInput.RmbReleasedAsDrag;
            if (esc || rmb) build.ExitPlaceMode();
            // 배치 상태가 바뀌면 배치 독 갱신
            bool placing = gr.Sim != null && gr.Sim.Placing;
            if (placing != _prevPlacing)
            {
                _prevPlacing = placing;
                build.RefreshPlaceDock();
            }
        }
    }
}

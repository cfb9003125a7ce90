/*
 * A single UIRoot, created after the first scene load if none exists, owns one UIDocument whose
 * PanelSettings are built at runtime, splits the document root into HUD, window and overlay
 * layers, and registers a fixed set of panels into those layers by Z. Each LateUpdate it builds
 * lazily if the root was not ready yet, routes keyboard shortcuts, shows the HUD and window layers
 * only while SimBridge.Ready, ticks every panel with unscaled time, and hides non-window panels
 * while the inventory is open. Static helpers let world-input code ask whether the pointer is over
 * UI or input is blocked. OnDestroy disposes the panels and resets shared static UI state.
 */
using System.Collections.Generic;
using FenleZo.Audio;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;

namespace FenleZo.UI
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-500)]
    public sealed class UIRoot : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, but only by the instance that owns it.
        /// </summary>
        public static UIRoot I { get; private set; }
        public VisualElement Screen { get; private set; }
        public VisualElement Hud { get; private set; }
        public VisualElement Window { get; private set; }
        public VisualElement Overlay { get; private set; }

        private readonly List<UIPanel> _panels = new List<UIPanel>(16);
        /// <summary>
        /// Parallel to _panels by index; caches the visibility last applied by ApplyInventoryFocus
        /// so style is written only when it changes.
        /// </summary>
        private readonly List<bool> _focusHidden = new List<bool>(48);

        /// <summary>
        /// Returns the first registered panel assignable to T, in registration order, so a subclass
        /// also matches; null if none.
        /// </summary>
        public T Get<T>() where T : UIPanel
        { for (int i = 0; i < _panels.Count; i++) if (_panels[i] is T t) return t; return null; }

        private UIDocument _doc;
        private PanelSettings _ps;
        /// <summary>
        /// Guards EnsureBuilt so the layers, tooltip and panels are created exactly once even
        /// though it is called every frame.
        /// </summary>
        private bool _built;

        public static PanelSettings PanelForCapture { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // An instance that already ran Awake, for example one placed in the scene, stops a
            // second one from being created.
            if (I != null) return;
            GameObject go = new GameObject("FenleZoUI");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<UIRoot>();
        }

        private void Awake()
        {
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;

            _ps = ScriptableObject.CreateInstance<PanelSettings>();
            _ps.name = "FenleZoPanelSettings";
            _ps.scaleMode = PanelScaleMode.ConstantPixelSize;
            _ps.scale = 1f;
            _ps.targetTexture = null;
            PanelForCapture = _ps;
            _ps.clearDepthStencil = true;
            var ts = Resources.Load<ThemeStyleSheet>("FenleZoTheme");
            if (ts != null) _ps.themeStyleSheet = ts;
            else Debug.LogWarning("[UIRoot] FenleZoTheme.tss 로드 실패 — 스크롤바가 안 보일 수 있습니다.");

            _doc = gameObject.AddComponent<UIDocument>();
            _doc.panelSettings = _ps;
            _doc.sortingOrder = 100f;
        }

        private void Start() { EnsureBuilt(); }

        private void EnsureBuilt()
        {
            if (_built) return;
            VisualElement root = _doc != null ? _doc.rootVisualElement : null;
            // The root can still be null here; returning before _built is set lets LateUpdate
            // retry on later frames.
            if (root == null) return;
            _built = true;

            Screen = root;
            Screen.style.flexGrow = 1f;
            Screen.pickingMode = PickingMode.Ignore;
            UIFonts.Apply(Screen);
            Hud = MakeLayer("hud");
            Window = MakeLayer("window");
            Overlay = MakeLayer("overlay");

            Tip.I = new Tooltip(Screen);
            // int.MaxValue keeps the tooltip above everything in Overlay, because Register's
            // insertion walk always steps back past any child with a higher z.
            Tip.I.Root.userData = int.MaxValue;
            Overlay.Add(Tip.I.Root);

            RegisterDefaultPanels();
        }

        private VisualElement MakeLayer(string n)
        {
            VisualElement v = new VisualElement { name = n };
            Theme.Fill(v);
            v.pickingMode = PickingMode.Ignore;
            Screen.Add(v);
            return v;
        }

        // z 오름차순 삽입 — 높은 z는 항상 앞에 그려진다.
        public const int Z_WINDOW_MIN = 55;

        /// <summary>
        /// Children without an int userData count as z 0.
        /// </summary>
        private static int ZOf(VisualElement e) => e.userData is int z ? z : 0;

        public void Register(UIPanel p)
        {
            if (p == null) return;
            // 층: z 60 이상은 항상 최상단 레이어, Window 이상은 창 레이어, 그 아래는 HUD.
            VisualElement parent = p.Z >= 60 ? Overlay : (p.Z >= Z_WINDOW_MIN ? Window : Hud);
            // The panel builds under the chosen layer; it is re-sorted by z only if its root ended
            // up as a direct child of that layer.
            p.Build(parent);
            if (p.Root != null && p.Root.parent == parent)
            {
                p.Root.userData = p.Z;
                p.Root.RemoveFromHierarchy();
                // Walks back from the end past children with a larger z. Example: Hud children z
                // 10, 30, 50 and a new panel with z 30 gives at 3, then 2, and stops at the
                // existing 30, so equal z keeps registration order and later children draw on top.
                int at = parent.childCount;
                while (at > 0 && ZOf(parent[at - 1]) > p.Z) at--;
                parent.Insert(at, p.Root);
            }
            // The panel is listed even if it was not re-sorted; list order drives Tick order, Get
            // lookup and key checks.
            _panels.Add(p);
        }

        private void OnDestroy()
        {
            if (I != this) return;
            // Panels are disposed before the shared static state is reset, so a later UIRoot
            // starts with empty stacks and bridges.
            for (int i = 0; i < _panels.Count; i++) _panels[i].Dispose();
            _panels.Clear();
            WindowStack.Clear();
            PlatedWindows.Clear();
            DecisionShortcuts.Clear(DecisionScope.Game);
            TooltipBus.Clear();
            SimBridge.Reset();
            ModalDialog.Reset();
            if (Tip.I != null) Tip.I = null;
            I = null;
        }

        private void LateUpdate()
        {
            EnsureBuilt();
            // If the root is still unavailable, keys and ticks are skipped too.
            if (!_built) return;

            HandleKeys();

            // Until the sim is ready, the HUD and window layers are hidden and no panel ticks; the
            // overlay layer stays displayed.
            if (!SimBridge.Ready) { SetAllVisible(false); return; }
            SetAllVisible(true);

            var sim = SimBridge.Sim;
            float dt = Time.unscaledDeltaTime;
            for (int i = 0; i < _panels.Count; i++) _panels[i].Tick(sim, dt);

            // Runs after Tick so it sees the IsOpen state changed this frame.
            ApplyInventoryFocus();
        }

        private void ApplyInventoryFocus()
        {
            InventoryPanel ip = Get<InventoryPanel>();
            bool focus = ip != null && ip.IsOpen;
            while (_focusHidden.Count < _panels.Count) _focusHidden.Add(false);
            for (int i = 0; i < _panels.Count; i++)
            {
                UIPanel p = _panels[i];
                if (p.Root == null) continue;
                // While the inventory is open, every other panel is hidden unless it is an open
                // IUIWindow; visibility rather than display keeps its layout space.
                bool hide = focus && p != ip && !IsOpenWindow(p);
                if (_focusHidden[i] == hide) continue;
                _focusHidden[i] = hide;
                p.Root.style.visibility = hide ? Visibility.Hidden : Visibility.Visible;
            }
        }

        private static bool IsOpenWindow(UIPanel p) { return p is IUIWindow w && w.IsOpen; }

        private bool _visState = true;
        private void SetAllVisible(bool on)
        {
            // _visState starts true, so the first true call is a no-op and style is written only
            // on a change.
            if (_visState == on) return;
            _visState = on;
            if (Hud != null) Hud.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (Window != null) Window.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // 월드 클릭을 UI에 안 내주게 할 때 쓰는 공용 판정
        public static bool PointerOverUI(Vector2 screenPos)
        {
            var root = I != null ? I.Screen : null;
            IPanel panel = root != null ? root.panel : null;
            if (panel == null) return false;
            // Flips y from a bottom-left screen origin to the top-left origin the panel uses.
            Vector2 p = new Vector2(screenPos.x, UnityEngine.Screen.height - screenPos.y);
            var panelPos = RuntimePanelUtils.ScreenToPanel(panel, p);
            // Layers and Screen ignore picking, so only panel content that accepts picking counts
            // as over UI.
            return panel.Pick(panelPos) != null;
        }

        // 모달이 떠 있거나 등록된 패널이 BlocksWorldInput을 택했으면 true.
        public static bool WorldInputBlocked
        {
            get
            {
                if (ModalDialog.AnyOpen) return true;
                UIRoot r = I;
                if (r == null) return false;
                // Any single registered panel can block world input.
                for (int i = 0; i < r._panels.Count; i++) if (r._panels[i].BlocksWorldInput) return true;
                return false;
            }
        }

        private void HandleKeys()
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            // 이름 입력 중엔 단일 키를 가로채지 않는다.
            if (PenInfoPanel.NameFocused || CharacterCreatePanel.NameFocused) return;
            // 게임 범위 결정 단축키.
            if (DecisionShortcuts.TryHandle(kb, DecisionScope.Game)) return;
            // Esc는 게임 단계와 무관하게 항상 켜져 있다.
            if (kb.escapeKey.wasPressedThisFrame)
            {
                // CloseTop returns false when no window was closed; the fallback then runs, which
                // RegisterDefaultPanels sets to toggle the system menu.
                if (!WindowStack.CloseTop()) OnEscapeEmpty?.Invoke();  // 열린 창이 없으면 폴백
                return;
            }
            // Enter — 튜토리얼 코치 진행. SimBridge.Ready 가드보다 위에 둔다.
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            {
                var coach = Get<TutorialCoachPanel>();
                // Enter is consumed only when the coach actually advances; otherwise the remaining
                // shortcut checks still run.
                if (coach != null && coach.TryAdvance()) return;
            }
            if (!SimBridge.Ready) return;
            if (ModalDialog.AnyOpen) return;   // 모달이 뜨면 게임 숏컷 정지
            if (kb.iKey.wasPressedThisFrame) { Get<InventoryPanel>()?.Toggle(); return; }
            if (kb.jKey.wasPressedThisFrame) { Get<QuestLogPanel>()?.Toggle(); return; }
            // T = 지시
            if (kb.tKey.wasPressedThisFrame) { Get<DirectivePanel>()?.Toggle(); return; }
            // The digit shortcuts need the inventory panel: 1 to 9 select slots 0 to 8 and 0
            // selects slot 9.
            var panel = Get<InventoryPanel>(); if (panel == null) return;
            if (kb.digit1Key.wasPressedThisFrame) { panel.SelectSlot(0); return; }
            if (kb.digit2Key.wasPressedThisFrame) { panel.SelectSlot(1); return; }
            if (kb.digit3Key.wasPressedThisFrame) { panel.SelectSlot(2); return; }
            if (kb.digit4Key.wasPressedThisFrame) { panel.SelectSlot(3); return; }
            if (kb.digit5Key.wasPressedThisFrame) { panel.SelectSlot(4); return; }
            if (kb.digit6Key.wasPressedThisFrame) { panel.SelectSlot(5); return; }
            if (kb.digit7Key.wasPressedThisFrame) { panel.SelectSlot(6); return; }
            if (kb.digit8Key.wasPressedThisFrame) { panel.SelectSlot(7); return; }
            if (kb.digit9Key.wasPressedThisFrame) { panel.SelectSlot(8); return; }
            if (kb.digit0Key.wasPressedThisFrame) { panel.SelectSlot(9); return; }
        }

        /// <summary>
        /// Within each layer, registration order breaks ties between equal z values, and it also
        /// sets Tick and Get order.
        /// </summary>
        private void RegisterDefaultPanels()
        {
            Register(new AnnouncePanel());
            Register(new MinimapPanel());
            Register(new CameraTrackPanel());

            Register(new HudBarPanel());
            Register(new ActionLogPanel());
            Register(new InventoryPanel());
            Register(new CharInfoPanel());
            Register(new CraftToastPanel());
            Register(new CrosshairPanel());

            Register(new BuildMenuPanel());
            Register(new CraftMenuPanel());
            Register(new RivalPanel());
            Register(new RivalDiplomacyPanel());
            Register(new RivalWarPanel());
            Register(new GoalsPanel());
            Register(new QuestPanel());
            Register(new QuestLogPanel());
            Register(new DirectivePanel());
            Register(new BuildingControlPanel());
            Register(new ExpeditionPanel());
            Register(new TutorialWelcomePanel());
            Register(new TutorialCoachPanel());
            Register(new WorkerManagePanel());
            Register(new WorkerInfoPanel());
            Register(new SurvivorOfferPanel());
            Register(new ShelterHudPanel());
            Register(new PetInfoPanel());
            Register(new PenInfoPanel());
            Register(new CaughtTrayPanel());
            Register(new CharacterCreatePanel());

            Register(new ProcessingPanel());
            Register(new CrusherPanel());
            Register(new StoragePanel());
            Register(new TradePanel());
            Register(new BasePanel());
            Register(new FarmMenuPanel());

            Register(new CodexPanel());
            Register(new PassiveTreePanel());
            Register(new SettingsPanel());
            Register(new SystemMenuPanel());

            // Esc의 최종 폴백 — 열린 창이 없을 때만 시스템 메뉴를 열고 닫는다.
            OnEscapeEmpty = () => this.Get<SystemMenuPanel>()?.Toggle();
        }

        /// <summary>
        /// Public and replaceable; when null, Esc with no open window does nothing.
        /// </summary>
        public System.Action OnEscapeEmpty;
    }
}

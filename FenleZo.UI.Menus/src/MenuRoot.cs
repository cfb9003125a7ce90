using System;
using FenleZo.Core;
using FenleZo.Net;
using FenleZo.Audio;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace FenleZo.UI.Menus
{
    /// <summary>
    /// 메인 메뉴 루트. 씬에 컴포넌트를 붙여 쓰는 방식이 아니라 런타임에 스스로 뜬다:
    /// <c>RuntimeInitializeOnLoadMethod(BeforeSceneLoad)</c> 훅이 씬 로드를 구독하고,
    /// 활성 씬이 메뉴 씬이면 <c>MenuRoot</c> 하나를 만든다. 이미 인스턴스가 있으면
    /// 새로 만들지 않는다.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-600)]
    public sealed class MenuRoot : MonoBehaviour
    {
        UIDocument _doc;
        PanelSettings _ps;
        VisualElement _bg;
        VisualElement _colWrap;
        Label _title, _ver;
        VisualElement _loading;
        Label _loadingText;
        MenuStyle.Spinner _spinner;
        Camera _fallbackCam;

        MenuScreen _screen;
        bool _built;
        bool _entered;

        public static MenuRoot I { get; private set; }

        /// <summary>메뉴가 게임 씬으로 진입할 때 선택된 항목과 함께 알린다.</summary>
        public static event Action<MenuEntry> EnterWorld;

        public VisualElement Screen { get; private set; }
        public VisualElement Column { get; private set; }
        public VisualElement ModalLayer { get; private set; }

        // 씬 로드 전에 씬 로드 훅을 걸고, 활성 씬이 메뉴 씬이면 메뉴를 띄운다.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Bootstrap()
        {
            // 에디터가 도메인 리로드를 끈 경우 static 이 이전 플레이에서 보존될 수 있으므로
            // 중복 가입을 막는다.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            TryShowForActiveScene();
        }

        // 메뉴 씬 재방문 시 닫혀 있으면 다시 띄운다.
        static void OnSceneLoaded(Scene s, LoadSceneMode m) { TryShowForActiveScene(); }

        static void TryShowForActiveScene()
        {
            // When AutoShow is off, the menu never appears by itself; Show can still be called
            // directly.
            if (!MenuBoot.AutoShow) return;
            // Only one menu may exist. A scene reload while the menu is up must not create a
            // second one.
            if (I != null) return;
            // 게임 진입 정보가 넘겨진 상태면 메뉴를 띄우지 않는다.
            if (MenuHandoff.HasEntry) return;
            string active = SceneManager.GetActiveScene().name;
            string[] menus = MenuBoot.MenuScenes;
            bool isMenu = false;
            for (int i = 0; menus != null && i < menus.Length; i++)
                if (string.Equals(menus[i], active, StringComparison.OrdinalIgnoreCase)) { isMenu = true; break; }
            if (!isMenu) return;
            Show();
        }

        /// <summary>수동으로 메뉴를 보일 때(리셋/디버그). 이미 있으면 그것을 돌려준다.</summary>
        public static MenuRoot Show()
        {
            if (I != null) return I;
            var go = new GameObject("FenleZoMainMenu");
            return go.AddComponent<MenuRoot>();
        }

        void Awake()
        {
            // A second MenuRoot destroys its own GameObject and leaves the existing instance and
            // its subscriptions alone.
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;

            _ps = ScriptableObject.CreateInstance<PanelSettings>();
            _ps.name = "FenleZoMenuPanelSettings";
            // The layout is authored for 1920x1080. With match 0.5, width and height count
            // equally, so both 3840x1080 and 1920x2160 scale by about 1.41.
            _ps.scaleMode = PanelScaleMode.ScaleWithScreenSize;
            _ps.referenceResolution = new Vector2Int(1920, 1080);
            _ps.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
            _ps.match = 0.5f;
            var theme = Resources.Load<ThemeStyleSheet>("FenleZoTheme");
            if (theme != null) _ps.themeStyleSheet = theme;

            _doc = gameObject.AddComponent<UIDocument>();
            _doc.panelSettings = _ps;
            // The higher sorting order draws this document above UIDocuments that use a lower
            // order.
            _doc.sortingOrder = 200;

            // 카메라 없는 씬에선 화면을 지울 자체 카메라를 만든다.
            if (Camera.main == null && Camera.allCamerasCount == 0)
            {
                var camGo = new GameObject("MenuCamera");
                camGo.transform.SetParent(transform, false);
                _fallbackCam = camGo.AddComponent<Camera>();
                _fallbackCam.clearFlags = CameraClearFlags.SolidColor;
                _fallbackCam.backgroundColor = Theme.Rgb(0x0E1014);
                // This camera only clears the screen to the background colour, so a menu scene
                // with no camera still gets a clean frame behind the UI.
                _fallbackCam.cullingMask = 0; // 메뉴는 UI 전용 — 3D 는 그리지 않음
            }

            // 사운드/표시 설정을 메뉴 시작 때 미리 불러온다.
            Settings.Init(new FileSettingsStorage(Application.persistentDataPath));
            // Settings are loaded before AudioService.Ensure runs.
            AudioService.Ensure();
            // 온라인이면 연결을 미리 데운다.
            if (!NetMode.IsOffline) Api.Warmup();
            // 캐릭터 목록을 미리 받아 둔다.
            CharListPrefetch.Prime();
            // 메뉴에 있는 동안 저장을 멈춘다. 재개는 EnterGame 에서만.
            Api.SuppressSaves();
            // 세션이 만료되면 로그인 화면으로 돌아간다.
            AuthSession.OnUnauthorized += OnUnauthorized;
        }

        void OnDestroy()
        {
            AuthSession.OnUnauthorized -= OnUnauthorized;
            _spinner?.Stop();
            _screen?.OnHide();
            // Shortcuts registered for the main menu scope are removed with the menu, so Update of
            // a later instance will not act on them.
            DecisionShortcuts.Clear(DecisionScope.MainMenu);
            // A duplicate destroyed in Awake must not clear the live instance's static reference.
            if (I == this) I = null;
        }

        void Start()
        {
            // 첫 화면은 UIDocument 의 루트가 준비된 뒤에 세운다(준비 전이면 Update 에서 다시 시도).
            EnsureBuilt();
        }

        /// <summary>
        /// 첫 화면 구성은 UIDocument 의 rootVisualElement 가 준비됐을 때 한 번만 수행한다.
        /// </summary>
        void EnsureBuilt()
        {
            if (_built) return;
            var root = _doc != null ? _doc.rootVisualElement : null;
            if (root == null) return;
            // The flag is set before anything is built, so the build runs at most once even though
            // both Start and Update call this.
            _built = true;

            Screen = root;
            Screen.style.flexGrow = 1;
            // 루트는 클릭을 받아 뒤쪽 씬으로 넘기지 않는다.
            Screen.pickingMode = PickingMode.Position;
            UIFonts.Apply(Screen);

            _bg = MenuBackground.Create();
            Screen.Add(_bg);

            // 가독성 스크림.
            var scrim = new VisualElement();
            Theme.Fill(scrim);
            scrim.style.backgroundColor = MenuStyle.Scrim;
            // The scrim ignores picking, so clicks pass through it to the column.
            scrim.pickingMode = PickingMode.Ignore;
            Screen.Add(scrim);

            // 타이틀.
            _title = MenuStyle.BigTitle("FenleZo");
            Screen.Add(_title);

            // 좌측 세로 컬럼.
            _colWrap = new VisualElement();
            _colWrap.style.position = Position.Absolute;
            _colWrap.style.left = 56;
            _colWrap.style.top = Length.Percent(50);
            // Top sits at the screen's middle, then the column moves up by 38% of its own height.
            // A 500px column therefore starts 190px above the middle, which places it slightly
            // below centre.
            _colWrap.style.translate = new Translate(0, Length.Percent(-38));
            _colWrap.style.width = MenuStyle.COL_W;
            _colWrap.style.maxWidth = Length.Percent(82);
            _colWrap.style.maxHeight = Length.Percent(84);
            // Content taller than 84% of the screen is clipped rather than spilling past the
            // edges.
            _colWrap.style.overflow = Overflow.Hidden;
            Screen.Add(_colWrap);

            Column = new VisualElement();
            Column.style.flexDirection = FlexDirection.Column;
            Column.style.alignItems = Align.FlexStart;
            _colWrap.Add(Column);

            // 빌드 버전(회색 11px 우측 하단).
            _ver = new Label("v" + Application.version);
            _ver.style.position = Position.Absolute;
            _ver.style.right = 12;
            _ver.style.bottom = 10;
            _ver.style.fontSize = 11;
            _ver.style.color = MenuStyle.VerCol;
            _ver.pickingMode = PickingMode.Ignore;
            Screen.Add(_ver);

            // 로딩 오버레이(화면 가운데 스피너+문구, 보이는 동안 입력을 막는다).
            _loading = new VisualElement();
            Theme.Fill(_loading);
            _loading.style.alignItems = Align.Center;
            _loading.style.justifyContent = Justify.Center;
            _loading.style.display = DisplayStyle.None;
            // While the loading layer is shown, Position picking makes it catch clicks, so the
            // column behind it cannot be used.
            _loading.pickingMode = PickingMode.Position;
            Screen.Add(_loading);
            _spinner = new MenuStyle.Spinner(46f);
            _loading.Add(_spinner.Root);
            _loadingText = new Label("불러오는 중…");
            _loadingText.style.fontSize = 19;
            _loadingText.style.unityFontStyleAndWeight = FontStyle.Bold;
            _loadingText.style.letterSpacing = 2;
            _loadingText.style.color = MenuStyle.TitleCol;
            _loadingText.style.marginTop = 18;
            _loadingText.pickingMode = PickingMode.Ignore;
            _loading.Add(_loadingText);

            // 모달 전용 레이어: 마지막 자식이라 컬럼/로딩 위에 그려진다.
            ModalLayer = new VisualElement();
            Theme.Fill(ModalLayer);
            // An empty modal layer covers the whole screen. Ignore picking keeps it from
            // swallowing clicks while no modal is open.
            ModalLayer.pickingMode = PickingMode.Ignore;
            Screen.Add(ModalLayer);

            // 스플래시는 컬럼/상시 UI 를 숨긴 채 보여 주고 끝나면 첫 화면으로 넘긴다.
            // 스플래시가 없으면 바로 첫 화면.
            if (MenuBoot.ShowSplash && !_splashShown)
            {
                // The flag is set before the splash starts, so a menu rebuilt during the splash
                // will not show it again.
                _splashShown = true;
                SetChromeVisible(false);
                // Chrome comes back and the first screen is built only when the splash invokes
                // this callback.
                SplashOverlay.Show(Screen, () => { SetChromeVisible(true); Go(FirstScreen()); }, 4.2f);
            }
            else Go(FirstScreen());
        }

        // 스플래시는 플레이 세션당 한 번.
        static bool _splashShown;

        MenuScreen FirstScreen()
        {
            // 첫 실행이면 로그인부터.
            if (!NetMode.HasPlayedBefore) return new LoginScreen();
            // 오프라인이면 곧장 프런트 화면.
            if (NetMode.IsOffline) return new FrontScreen();
            // The cast gives both branches of the conditional a common type.
            return AuthSession.IsLoggedIn ? (MenuScreen)new FrontScreen() : new LoginScreen();
        }

        /// <summary>타이틀·가운데 컬럼·버전 라벨 토글 — 스플래시 동안 잠시 숨김.</summary>
        void SetChromeVisible(bool on)
        {
            var d = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (_title != null) _title.style.display = d;
            if (_colWrap != null) _colWrap.style.display = d;
            if (_ver != null) _ver.style.display = d;
        }

        void Update()
        {
            // Start 때 루트가 준비되지 않았으면 여기서 다시 시도한다.
            EnsureBuilt();
            if (!_built) return;
            var kb = Keyboard.current;
            // A handled shortcut ends the frame, so the same Escape press does not also trigger
            // Back.
            if (DecisionShortcuts.TryHandle(kb, DecisionScope.MainMenu)) return;
            if (kb != null && kb.escapeKey.wasPressedThisFrame) Back();
        }


        // ─────────────── 화면 전환 / 모달 ───────────────

        /// <summary>새 화면으로 교체한다(이전 화면의 컬럼 내용은 모두 지움).</summary>
        public void Go(MenuScreen next)
        {
            if (next == null) return;
            // The old screen cancels its requests before it is replaced, so late replies cannot
            // target a cleared column.
            _screen?.OnHide();
            _screen = next;
            HideLoading(); // 화면 전환 시 로딩 표시는 항상 내린다
            Column.Clear();
            // Attach comes before Build, so Host is already set when Build wires up callbacks.
            next.Attach(this);
            next.Build(Column);
        }

        public MenuScreen Current => _screen;

        /// <summary>뒤로가기. 모달 → 현재 화면 → 프런트 화면 순으로 처리한다.</summary>
        public void Back()
        {
            // 진입이 확정됐으면 아무것도 하지 않는다.
            if (_entered) return;
            // 떠 있는 모달이 최우선 — 닫을 수 있으면 그것으로 끝.
            if (MenuModal.CloseTop()) return;
            if (_screen != null && _screen.Back()) return;
            // 프런트 화면에서는 더 돌아갈 곳이 없다.
            if (_screen is FrontScreen) return;
            Go(new FrontScreen());
        }

        /// <summary>서버/게임 씬 처리 동안 사용자 선택을 잠근다.</summary>
        public void ShowLoading(string text = "불러오는 중…")
        {
            if (!_built) return;
            _loadingText.text = text;
            _loading.style.display = DisplayStyle.Flex;
            _loading.BringToFront();
            // Bringing the loading layer to the front would hide any open modal, so the modal
            // layer is raised back above it.
            if (ModalLayer != null) ModalLayer.BringToFront(); // 모달은 로딩 위에 둔다
            _spinner.Start();
        }

        public void HideLoading()
        {
            if (!_built) return;
            _loading.style.display = DisplayStyle.None;
            _spinner.Stop();
        }

        /// <summary>선택된 항목으로 게임에 진입한다: 저장을 재개하고 항목을 넘긴 뒤
        /// 로딩을 띄우고 게임 씬을 로드한다.</summary>
        public void EnterGame(MenuEntry entry)
        {
            // A repeated or null entry is ignored. After the first entry, Back and the
            // unauthorized handler also do nothing.
            if (_entered || entry == null) return;
            _entered = true;
            // 메뉴 동안 멈췄던 저장을 재개한다.
            Api.ResumeSaves();
            // The handoff happens before the scene loads, so TryShowForActiveScene can see
            // HasEntry when the next scene arrives.
            MenuHandoff.Set(entry);
            _screen?.OnHide();
            ShowLoading("월드 생성 중…");
            // A failing EnterWorld subscriber is logged and does not stop the scene load.
            try { EnterWorld?.Invoke(entry); }
            catch (Exception e) { Debug.LogError("[MenuRoot] EnterWorld 구독자 예외: " + e); }
            string scene = MenuBoot.GameSceneName;
            // With no game scene configured, the menu just removes itself and no load happens.
            if (string.IsNullOrEmpty(scene)) { Destroy(gameObject); return; }
            SceneManager.LoadScene(scene); // 같은 씬으로 넘어가도 메뉴 인스턴스는 파괴
        }

        public void QuitGame() { Application.Quit(); }

        void OnUnauthorized()
        {
            // An expired session is ignored once entry has begun or before the UI exists, because
            // Go would touch an unbuilt Column.
            if (_entered || !_built) return;
            AuthSession.Clear();
            Go(new LoginScreen("로그인이 만료되었습니다. 다시 로그인해 주세요."));
        }

        /// <summary>공용 확인창 — 모달 레이어에 띄운다.</summary>
        public void Confirm(string title, string desc, Action<bool> cb,
                             string okLabel = "확인", bool destructive = false)
            => MenuModal.Confirm(ModalLayer, title, desc, cb, okLabel, destructive);
    }
}

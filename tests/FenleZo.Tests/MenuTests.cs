using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FenleZo.Core;
using FenleZo.Net;
using FenleZo.Net.Save;
using FenleZo.UI.Menus;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;
using static FenleZo.Tests.Drive;

namespace FenleZo.Tests
{
    // The menu lives on statics (MenuRoot.I, prefs, session, settings, the player loop), so its
    // tests run alone, against their own server stand-in.
    [CollectionDefinition("Menus", DisableParallelization = true)]
    public sealed class MenuCollection : ICollectionFixture<GameServerFixture> { }

    /// <summary>
    /// Boots the menu as the player host does (scene 00_Boot, MenuRoot's BeforeSceneLoad hook),
    /// runs frames, and clicks and types through the UIElements stand-in.
    /// </summary>
    public abstract class MenuTestBase : IDisposable
    {
        /// <summary>
        /// Each instance gets its own data folder, which is removed in Dispose.
        /// </summary>
        protected readonly string Data = Path.Combine(Path.GetTempPath(), "fz-menu-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The previous FENLEZO_DATA value is saved so Dispose can put it back.
        /// </summary>
        readonly string _oldData = Environment.GetEnvironmentVariable("FENLEZO_DATA");

        protected MenuTestBase()
        {
            // The variable is set before the store is wiped, so the wipe and every later read or
            // write, including settings.json, go to the temp folder.
            Environment.SetEnvironmentVariable("FENLEZO_DATA", Data);
            LocalStore.WipeForTests();
            NetMode.ResetForTests();
            AuthSession.Clear();
            Api.ResumeSaves();
            MenuHandoff.Clear();
            MenuHandoff.CharacterCreateHook = null;
            // Both scenes are registered so the boot load, and the later switch that tests wait
            // for by name, can resolve.
            SceneManager.RegisterBuildScene("00_Boot");
            SceneManager.RegisterBuildScene("10_Game");
        }

        public void Dispose()
        {
            // A test may end while the menu is still up, so its root is destroyed. CloseTop is
            // then repeated until it reports no modal left.
            if (MenuRoot.I != null) UnityEngine.Object.Destroy(MenuRoot.I.gameObject);
            while (MenuModal.CloseTop()) { }
            // One frame lets the pending Destroy take effect before the statics are cleared.
            PlayerLoop.RunFrame();
            AuthSession.Clear();
            CharListPrefetch.Invalidate();
            MenuHandoff.Clear();
            MenuHandoff.CharacterCreateHook = null;
            Api.ResumeSaves();
            NetConfig.Override(null);
            // Settings goes back to a null storage, so a later test cannot write into this folder
            // after it is deleted.
            Settings.Init(null);
            LocalStore.InvalidateCache();
            Environment.SetEnvironmentVariable("FENLEZO_DATA", _oldData);
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }

        /// <summary>Loads 00_Boot the way stubs/UnityPlayer starts the game, and runs until the first screen stands.</summary>
        protected static MenuRoot Boot()
        {
            // Hooks run between BeginLoad and FinishLoad, which matches BeforeSceneLoad: after the
            // scene starts loading, before its objects come alive.
            Scene boot = SceneManager.BeginLoad("00_Boot");
            // Public and non-public static methods of every type in the menu's assembly are
            // scanned for the attribute.
            foreach (MethodInfo m in typeof(MenuRoot).Assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
            {
                var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                // Only BeforeSceneLoad hooks are invoked, with no arguments. Hooks of any other
                // load type are skipped.
                if (a != null && a.loadType == RuntimeInitializeLoadType.BeforeSceneLoad) m.Invoke(null, null);
            }
            SceneManager.FinishLoad(boot);
            // RunFrames steps the loop until the root exists and shows a screen. The label names
            // what it was waiting for if that never happens.
            RunFrames(() => MenuRoot.I != null && MenuRoot.I.Current != null, "first menu screen");
            return MenuRoot.I;
        }

        /// <summary>Shown texts of the current screen's column (labels, buttons, fields).</summary>
        protected static List<string> ColumnTexts()
        {
            // Hidden elements and elements without text are dropped, so assertions see only what a
            // player would read.
            return MenuRoot.I.Column.Query<VisualElement>().ToList()
                .Where(UIElementsHost.IsShown).Select(UIElementsHost.TextOf).Where(t => t.Length > 0).ToList();
        }

        protected static List<TextField> Fields()
        {
            // The shown text fields are returned in tree order, which is why the login tests use
            // [0] for email and [1] for password.
            return MenuRoot.I.Column.Query<TextField>().ToList().Where(UIElementsHost.IsShown).ToList();
        }
    }

    [Collection("Menus")]
    public class MenuOfflineTests : MenuTestBase
    {
        [Fact]
        public void Offline_FrontScreen_NewWorld_HandsTheChoicesToTheGameScene()
        {
            NetMode.GoOffline();
            Action<string> confirmLook = null;
            // Render's CharacterCreateWiring installs this hook after the first scene loads.
            MenuHandoff.CharacterCreateHook = (ok, cancel) => confirmLook = ok;
            MenuEntry handed = null;
            Action<MenuEntry> onEnter = e => handed = e;
            // EnterWorld is a static event, so the handler is removed in finally.
            MenuRoot.EnterWorld += onEnter;
            try
            {
                Boot();
                Assert.IsType<FrontScreen>(MenuRoot.I.Current);

                Click("시작하기");
                Assert.IsType<NewWorldScreen>(MenuRoot.I.Current);
                Assert.True(confirmLook != null, "a first world asks for the look");
                // Confirming the look moves the flow on to step 1 of 3, the world name.
                confirmLook("{\"hair\":3}");

                Assert.Contains("1/3 · 월드 이름", ColumnTexts());
                // submit: true presses Enter, so no "다음" click is needed. One frame then lets the
                // screen advance.
                UIElementsHost.Type(Fields().Single(), "Tamsin", submit: true);   // Enter goes on
                PlayerLoop.RunFrame();
                Assert.Contains("2/3 · 난이도", ColumnTexts());
                // Per the assertions below, "가파름" becomes the "steep" difficulty and "대형" becomes
                // chunk radius 3.
                Click("가파름");
                Click("다음");
                Assert.Contains("3/3 · 월드 크기", ColumnTexts());
                Click("대형");
                Click("월드 생성");

                // The wait lasts until the game scene is active and MenuRoot has gone away.
                RunFrames(() => SceneManager.GetActiveScene().name == "10_Game" && MenuRoot.I == null, "game scene");
            }
            finally { MenuRoot.EnterWorld -= onEnter; }

            // Take returns the same entry object the EnterWorld event delivered.
            MenuEntry entry = MenuHandoff.Take();
            Assert.Same(handed, entry);
            Assert.Equal("Tamsin", entry.Nickname);
            Assert.Equal("steep", entry.Difficulty);
            Assert.Equal(3, entry.WorldChunkRadius);
            Assert.Equal("{\"hair\":3}", entry.LookJson);
            Assert.True(entry.FreshWorld);
            Assert.False(entry.IsAdmin);
            Assert.NotEqual(0, entry.WorldSeed);
            // The world is on disk as the active offline world.
            LocalStore.InvalidateCache();
            Assert.Equal("Tamsin", LocalStore.Load().Nickname);
            Assert.Equal(entry.WorldSeed, LocalStore.Load().Active.WorldSeed);
            Assert.False(Api.SavesSuppressed);
        }

        [Fact]
        public void Offline_SavedWorlds_AreListed_OneDeleted_TheOtherContinued()
        {
            NetMode.GoOffline();
            // EnsureShape fills in the rest of each save. Alder is created first, and Birch
            // second.
            Assert.True(LocalStore.NewCharacter("Alder", new SaveDto { WorldSeed = 111, Days = 12 }.EnsureShape(), out _));
            Assert.True(LocalStore.NewCharacter("Birch", new SaveDto { WorldSeed = 222, Days = 3 }.EnsureShape(), out _));
            // The cache is cleared so the world list is read back from disk.
            LocalStore.InvalidateCache();   // read back from disk

            Boot();
            Click("시작하기");
            Assert.IsType<WorldSelectScreen>(MenuRoot.I.Current);
            List<string> texts = ColumnTexts();
            Assert.Contains("Alder", texts);
            Assert.Contains("현재 월드", texts);
            Assert.Contains("생존 12일", texts);
            Assert.Contains("Birch", texts);

            // The card's ✕ asks first; the card itself must not open the world.
            VisualElement birch = UIElementsHost.FindClickable("Birch");
            // The first Button inside the Birch card is its ✕. It only opens a confirm modal and
            // leaves no pending handoff.
            Assert.True(UIElementsHost.Click(birch.Q<Button>()));
            PlayerLoop.RunFrame();
            Assert.True(MenuModal.AnyOpen);
            Assert.Null(MenuHandoff.Pending);
            Click("[Y] 삭제");
            Assert.False(MenuModal.AnyOpen);
            Assert.DoesNotContain("Birch", ColumnTexts());
            LocalStore.InvalidateCache();
            // After the delete, the disk record has no entries in Slots.
            Assert.Empty(LocalStore.Load().Slots);

            // Clicking Alder's card starts the game with its saved seed and days, and FreshWorld
            // is false.
            Click("Alder");
            RunFrames(() => SceneManager.GetActiveScene().name == "10_Game", "game scene");
            MenuEntry entry = MenuHandoff.Take();
            Assert.Equal("Alder", entry.Nickname);
            Assert.Equal(111, entry.WorldSeed);
            Assert.Equal(12, entry.Save.Days);
            Assert.False(entry.FreshWorld);
        }

        [Fact]
        public void Settings_ChangedInTheMenu_AreThereAfterARestart()
        {
            NetMode.GoOffline();
            Boot();
            Click("설정");
            Assert.IsType<MenuSettingsScreen>(MenuRoot.I.Current);
            // These two clicks are what leave GfxQuality at Low and Mute on, as checked after the
            // restart.
            Click("성능");
            Click("켬");
            Slider sfx = MenuRoot.I.Column.Query<Slider>().First();   // 효과음 comes before 배경음
            // Dragged from its middle (50) to 30: the 14 px dragger's centre travels the width less its own.
            Assert.True(UIElementsHost.ScreenPoint(sfx, out Vector2 mid));
            // The slider runs 0..100 and the pointer moves left by a fifth of the track, so 50
            // becomes 30. For example, a 214 px slider has a 200 px track and moves 40 px.
            MouseDrag(mid, mid - new Vector2(0.2f * (sfx.worldBound.width - 14f), 0f));
            Assert.Equal(30f, sfx.value, 3);
            Click("← 뒤로");
            Assert.IsType<FrontScreen>(MenuRoot.I.Current);
            // Leaving the settings screen writes settings.json into the test's data folder.
            Assert.True(File.Exists(Path.Combine(Data, "settings.json")));

            // Leave the menu and forget the values, then start it again.
            UnityEngine.Object.Destroy(MenuRoot.I.gameObject);
            PlayerLoop.RunFrame();
            // Init(null) drops the values in memory, so what Boot shows next has to come from the
            // file.
            Settings.Init(null);
            Assert.False(Settings.Current.Mute);

            Boot();
            Assert.Equal(GfxQuality.Low, Settings.Current.GfxQuality);
            Assert.True(Settings.Current.Mute);
            Assert.Equal(0.3f, Settings.Current.SfxVol, 3);
            Click("설정");
            // The reopened slider reads its position from the reloaded settings.
            Assert.Equal(30f, MenuRoot.I.Column.Query<Slider>().First().value);
        }
    }

    [Collection("Menus")]
    public class MenuOnlineTests : MenuTestBase
    {
        /// <summary>
        /// One server fixture is shared by the whole collection, and each instance points NetConfig
        /// at its URL.
        /// </summary>
        readonly GameServerFixture _server;

        public MenuOnlineTests(GameServerFixture server)
        {
            _server = server;
            NetConfig.Override(server.Url);
        }

        /// <summary>
        /// A random 10-character local part keeps accounts apart on the shared server.
        /// </summary>
        static string NewEmail() => "m" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.test";

        /// <summary>
        /// Sign up, set the nickname, fetch the save, overwrite Days and Kills, then save, leaving
        /// this account signed in.
        /// </summary>
        static void NewAccountWithWorld(string email, string nick, int days, int kills)
        {
            Call<AuthResult>((ok, e) => Api.Signup(email, "right-pw", ok, e), "signup");
            Call<NicknameResult>((ok, e) => Api.SetNickname(nick, new WorldCreateOptions(), ok, e), "nickname");
            SaveDto save = Call<MeResult>((ok, e) => Api.FetchMe(ok, e), "me").Save;
            save.Days = days;
            save.Kills = kills;
            Call<SaveResult>((ok, e) => Api.SaveProgress(save, ok, e), "save");
        }

        [Fact]
        public void Online_WrongPasswordShowsTheError_RightOneListsTheCharacters()
        {
            string email = NewEmail();
            string a = "Oak" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string b = "Ivy" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The account and both characters are made through Api, then the session is cleared so
            // the menu boots logged out.
            Call<AuthResult>((ok, e) => Api.Signup(email, "right-pw", ok, e), "signup");
            Call<NewCharacterResult>((ok, e) => Api.NewCharacter(a, new WorldCreateOptions(), ok, e), "first character");
            Call<NewCharacterResult>((ok, e) => Api.NewCharacter(b, new WorldCreateOptions(), ok, e), "second character");
            AuthSession.Clear();

            Boot();   // never played: the login screen comes first
            Assert.IsType<LoginScreen>(MenuRoot.I.Current);
            UIElementsHost.Type(Fields()[0], email, submit: false);
            UIElementsHost.Type(Fields()[1], "wrong-pw", submit: true);
            const string wrong = "이메일 또는 비밀번호가 올바르지 않습니다.";   // the server's answer
            // The wait accepts the server's wrong-password text or a message starting "로그인이 만료",
            // but the assertion after it requires the former.
            RunFrames(() => ColumnTexts().Any(t => t == wrong || t.StartsWith("로그인이 만료")), "login error");
            Assert.IsType<LoginScreen>(MenuRoot.I.Current);
            Assert.False(AuthSession.IsLoggedIn);
            Assert.Contains(wrong, ColumnTexts());

            // Both fields are typed again before the right password is sent with the login button.
            UIElementsHost.Type(Fields()[0], email, submit: false);
            UIElementsHost.Type(Fields()[1], "right-pw", submit: false);
            Click("로그인");
            RunFrames(() => ColumnTexts().Contains(b), "character list");
            Assert.IsType<WorldSelectScreen>(MenuRoot.I.Current);
            Assert.True(AuthSession.IsLoggedIn);
            List<string> texts = ColumnTexts();
            Assert.Contains(a, texts);
            Assert.Contains("현재 월드", texts);
            Assert.True(NetMode.IsOnline);
        }

        [Fact]
        public void Online_RankingModal_ListsMyWorld_AndMarksIt()
        {
            string me = "R" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The account stays signed in for Boot, and 9002 days makes its ranking row easy to
            // recognise.
            NewAccountWithWorld(NewEmail(), me, 9002, 3);   // signed in as this one
            NetMode.GoOnline();

            Boot();
            Assert.IsType<FrontScreen>(MenuRoot.I.Current);
            Click("랭킹");
            Label name = null;
            // The modal layer is polled frame by frame until a label carrying this nickname
            // appears.
            RunFrames(() => (name = MenuRoot.I.ModalLayer.Query<Label>().ToList().FirstOrDefault(l => l.text == me)) != null, "my ranking row");
            // The labels of the row are read in order, skipping the first: name, the "(나)" marker,
            // days, then kills.
            Assert.Equal(new[] { me, "(나)", "9002일", "처치 3" }, name.parent.Query<Label>().ToList().Skip(1).Select(l => l.text));

            Click("닫기");
            Assert.False(MenuModal.AnyOpen);
        }
    }
}

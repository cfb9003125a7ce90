/*
 * Tests the game's network layer: offline character slots, capturing and restoring saves, and
 * online accounts, saves, trades, multiplayer rooms and update checks against a separate game
 * server process. A collection fixture starts that server once and gives its URL to the online
 * tests, which point NetConfig at it in their constructor. NetTestBase gives each test a fresh
 * data folder through FENLEZO_DATA and resets the static store, mode, session and save service. Ok
 * and Fails make the callback API blocking by pumping frames with RunFrames until a callback
 * fires. Because that state is static, every class here shares one collection that runs without
 * parallelism.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FenleZo.Net;
using FenleZo.Net.Save;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static FenleZo.Tests.Drive;
using NetRole = FenleZo.Net.NetRole;

namespace FenleZo.Tests
{
    /// <summary>
    /// Starts stubs/GameServer (GameServer.dll, copied beside the tests by its ProjectReference) as its
    /// own process on a free port, once for the Net tests, and reads the URL it prints.
    /// </summary>
    public sealed class GameServerFixture : IDisposable
    {
        /// <summary>
        /// The server process owned by this fixture; Dispose kills it and releases it.
        /// </summary>
        readonly Process _proc;
        /// <summary>
        /// Collects both output streams so a failed start can report everything the server printed.
        /// It is locked because the output handlers run on other threads.
        /// </summary>
        readonly StringBuilder _log = new StringBuilder();
        /// <summary>
        /// Set once in the constructor from the server's "listening on" line. The online tests hand
        /// it to NetConfig.Override.
        /// </summary>
        public readonly string Url;

        /// <summary>
        /// Parameterless constructor used for the shared collection fixture; it passes no extra
        /// options.
        /// </summary>
        public GameServerFixture() : this(new string[0]) { }

        /// <summary>A server of its own with further options (--admin EMAIL, --build-version V).</summary>
        internal GameServerFixture(params string[] options)
        {
            // Runs the dll through the dotnet host. UseShellExecute must be false for the stream
            // redirection to work.
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // AppContext.BaseDirectory is the test output folder, where the server dll is expected
            // to sit next to the test assembly.
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameServer.dll"));
            psi.ArgumentList.Add("--port");
            // Port 0 lets the OS pick any free port, so the extra servers started by single tests
            // do not collide with the shared one. The real port is known only from the printed
            // URL.
            psi.ArgumentList.Add("0");
            foreach (string o in options) psi.ArgumentList.Add(o);
            _proc = Process.Start(psi);
            // One-shot latch: the output handler thread fills it and this constructor waits on it.
            var found = new TaskCompletionSourceLite();
            _proc.OutputDataReceived += (_, e) =>
            {
                // Null data marks the end of the stream.
                if (e.Data == null) return;
                lock (_log) _log.AppendLine(e.Data);
                const string mark = "GameServer listening on ";
                int i = e.Data.IndexOf(mark, StringComparison.Ordinal);
                // Takes the trimmed text after the marker as the URL. Set ignores any later
                // matching line.
                if (i >= 0) found.Set(e.Data.Substring(i + mark.Length).Trim());
            };
            _proc.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_log) _log.AppendLine(e.Data); };
            // The handlers are attached before these calls, because the asynchronous reads they
            // start raise the handlers.
            _proc.BeginOutputReadLine();
            _proc.BeginErrorReadLine();
            // Stops waiting early when the process ends (no GameServer.dll beside the tests, a bad port).
            var sw = Stopwatch.StartNew();
            // Polls in 100 ms steps and stops on a URL, on process exit, or after 60 s. If the
            // server dies after 2 s, the loop ends then instead of waiting the full minute.
            while ((Url = found.Wait(100)) == null && !_proc.HasExited && sw.ElapsedMilliseconds < 60_000) { }
            // One last 500 ms wait picks up a URL line that was still buffered when the process
            // exited or the deadline passed.
            if (Url == null) Url = found.Wait(500);
            if (Url == null)
            {
                // Kills the process here, since a constructor that throws leaves no object for
                // anyone to dispose.
                Dispose();
                // The exception carries the collected log, so the failing test shows what the
                // server printed.
                lock (_log) throw new InvalidOperationException("the server stand-in did not start:\n" + _log);
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. InvalidOperationException, thrown when the
            // process has already gone, is ignored.
            try { if (!_proc.HasExited) _proc.Kill(true); } catch (InvalidOperationException) { }
            // The wait is bounded, so a hung process can hold up teardown by 10 s at most.
            _proc.WaitForExit(10_000);
            _proc.Dispose();
        }

        /// <summary>
        /// Minimal one-shot holder: the first Set wins, and Wait returns null on timeout.
        /// </summary>
        sealed class TaskCompletionSourceLite
        {
            readonly ManualResetEventSlim _ev = new ManualResetEventSlim();
            string _value;
            /// <summary>
            /// Later calls are ignored, so the first URL line stays.
            /// </summary>
            public void Set(string v) { if (_value == null) { _value = v; _ev.Set(); } }
            /// <summary>
            /// Returns null when the event is not set within ms milliseconds.
            /// </summary>
            public string Wait(int ms) => _ev.Wait(ms) ? _value : null;
        }
    }

    // Net's state is static (session, prefs, the player loop), so its tests run one at a time.
    [CollectionDefinition("Net", DisableParallelization = true)]
    public sealed class NetCollection : ICollectionFixture<GameServerFixture> { }

    /// <summary>
    /// Common ground: a fresh data folder (PlayerPrefs, offline saves), no session, and frames driven
    /// by the Unity stand-in's player loop until an answer comes.
    /// </summary>
    public abstract class NetTestBase : IDisposable
    {
        /// <summary>
        /// A unique temp folder for each test instance, so saves and prefs from one test never
        /// reach another.
        /// </summary>
        readonly string _data = Path.Combine(Path.GetTempPath(), "fz-net-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved so Dispose can restore it; if it is null, restoring removes the variable again.
        /// </summary>
        readonly string _oldData = Environment.GetEnvironmentVariable("FENLEZO_DATA");

        protected NetTestBase()
        {
            // Points the data folder at the new temp directory before the static store, mode,
            // session and save service are reset below.
            Environment.SetEnvironmentVariable("FENLEZO_DATA", _data);
            LocalStore.WipeForTests();
            NetMode.ResetForTests();
            AuthSession.Clear();
            Api.ResumeSaves();
            SaveService.Shutdown();   // a game another test started leaves its autosave hooked
        }

        /// <summary>
        /// Virtual, so a derived test class can add its own cleanup.
        /// </summary>
        public virtual void Dispose()
        {
            AuthSession.Clear();
            // A null override drops any server URL that an online test set.
            NetConfig.Override(null);
            // Drops cached store contents, so the next test reads from its own folder.
            LocalStore.InvalidateCache();
            Environment.SetEnvironmentVariable("FENLEZO_DATA", _oldData);
            // Recursive delete. An IOException, such as a file still held open, is ignored so
            // teardown cannot fail the test.
            try { Directory.Delete(_data, true); } catch (IOException) { }
        }

        /// <summary>Calls an API method and drives frames until it answers; fails the test on an error.</summary>
        protected static T Ok<T>(Func<Action<T>, Action<ApiError>, ApiHandle> call, string what)
        {
            // Captured by both callbacks; done flips on either path, so the frame loop ends on
            // success or error.
            bool done = false; T res = default(T); ApiError err = null;
            call(r => { res = r; done = true; }, e => { err = e; done = true; });
            // Pumps frames until one callback has run; what labels the wait if it times out.
            RunFrames(() => done, what);
            // The message includes the ApiError, so a failed call shows what went wrong.
            Assert.True(err == null, what + ": " + err);
            return res;
        }

        /// <summary>Calls an API method that must fail, and returns its error.</summary>
        protected static ApiError Fails<T>(Func<Action<T>, Action<ApiError>, ApiHandle> call, string what)
        {
            bool done = false; bool ok = false; ApiError err = null;
            // The success value is thrown away; only the fact that success happened is kept.
            call(_ => { ok = true; done = true; }, e => { err = e; done = true; });
            RunFrames(() => done, what);
            // An unexpected success fails the test with its label.
            Assert.False(ok, what + " succeeded");
            return err;
        }
    }

    // ------------------------------------------------------------------ offline saves

    [Collection("Net")]
    public class NetOfflineTests : NetTestBase
    {
        [Fact]
        public void Offline_CharacterIsSaved_Switched_LoadedBack_AndDeleted()
        {
            // No server is started for this class, so every WorldRepo call below has to be served
            // in offline mode.
            NetMode.GoOffline();
            Assert.False(LocalStore.HasAnyWorld);

            // The first world becomes the active character.
            MeResult first = Ok<MeResult>((ok, err) => WorldRepo.CreateWorld("Ari", new WorldCreateOptions { Difficulty = "normal" }, ok, err), "create Ari");
            Assert.Equal("Ari", first.Nickname);
            // A nonzero seed shows that creation generated a world seed.
            Assert.NotEqual(0, first.Save.WorldSeed);
            first.Save.Days = 7;
            first.Save.Kills = 3;
            first.Save.Character.Gold = 250;
            // Writes the changed progress to the store, so the list below reports 7 days and 250
            // gold for the active character.
            Assert.True(LocalStore.SaveActive(first.Save));

            // A second one waits in slot 0; the active one stays.
            Ok<MeResult>((ok, err) => WorldRepo.CreateWorld("Bo", null, ok, err), "create Bo");
            CharList list = Ok<CharList>(WorldRepo.ListCharacters, "list");
            Assert.Equal("Ari", list.Active.Nickname);
            Assert.Equal(7, list.Active.Days);
            Assert.Equal(250, list.Active.Gold);
            // Slots holds only the inactive characters, so after two creates it has exactly the
            // second one.
            Assert.Equal(new[] { "Bo" }, list.Slots.Select(s => s.Nickname));

            // Index 0 is the first waiting slot, here the second character.
            Ok<OkResult>((ok, err) => WorldRepo.SwitchCharacter(0, ok, err), "switch to Bo");

            // A restart reads the file again: Bo plays, Ari is kept in the slot with her progress.
            LocalStore.InvalidateCache();
            MeResult bo = Ok<MeResult>(WorldRepo.FetchActive, "fetch Bo");
            Assert.Equal("Bo", bo.Nickname);
            // The newly active character is a fresh world at day 0.
            Assert.Equal(0, bo.Save.Days);
            list = Ok<CharList>(WorldRepo.ListCharacters, "list after restart");
            // The character that was active has moved into slot 0, keeping her 7 days.
            Assert.Equal("Ari", list.Slots[0].Nickname);
            Assert.Equal(7, list.Slots[0].Days);

            // Switching to slot 0 again swaps the two back.
            Ok<OkResult>((ok, err) => WorldRepo.SwitchCharacter(0, ok, err), "switch back");
            MeResult ari = Ok<MeResult>(WorldRepo.FetchActive, "fetch Ari");
            Assert.Equal("Ari", ari.Nickname);
            Assert.Equal(7, ari.Save.Days);
            Assert.Equal(3, ari.Save.Kills);
            Assert.Equal(250, ari.Save.Character.Gold);
            // The same seed shows the world itself came back rather than being regenerated.
            Assert.Equal(first.Save.WorldSeed, ari.Save.WorldSeed);

            // Deleting the active character plays slot 0 next; deleting the last leaves nothing.
            Ok<DeleteCharacterResult>((ok, err) => WorldRepo.DeleteCharacter(-1, true, ok, err), "delete Ari");
            // Once the active character is deleted, the character from slot 0 becomes active.
            Assert.Equal("Bo", Ok<MeResult>(WorldRepo.FetchActive, "fetch after delete").Nickname);
            Ok<DeleteCharacterResult>((ok, err) => WorldRepo.DeleteCharacter(-1, true, ok, err), "delete Bo");
            // Re-reads the file, so the check sees the disk rather than a cached copy.
            LocalStore.InvalidateCache();
            Assert.False(LocalStore.HasAnyWorld);
            ApiError none = Fails<MeResult>(WorldRepo.FetchActive, "fetch with no world");
            // With no world at all, fetching the active character fails as a BadRequest.
            Assert.Equal(ApiErrorKind.BadRequest, none.Kind);
        }

        [Fact]
        public void Offline_FifthCharacter_IsRefused_AndNothingIsOverwritten()
        {
            NetMode.GoOffline();
            // Four creates fill the limit: the first is active and three wait in slots.
            foreach (string n in new[] { "A", "B", "C", "D" })
                Ok<MeResult>((ok, err) => WorldRepo.CreateWorld(n, null, ok, err), "create " + n);

            // A fifth create has to be refused.
            ApiError full = Fails<MeResult>((ok, err) => WorldRepo.CreateWorld("E", null, ok, err), "create E");

            Assert.Equal(ApiErrorKind.BadRequest, full.Kind);
            // The refusal message names the limit of 4.
            Assert.Contains("4", full.Message);
            LocalStore.InvalidateCache();
            // UsedSlots counts the active character too: one active plus three waiting gives 4.
            Assert.Equal(4, LocalStore.UsedSlots);
            // Load still returns the first character, so the refused create overwrote nothing.
            Assert.Equal("A", LocalStore.Load().Nickname);
        }

        [Fact]
        public void Offline_DamagedSaveFile_IsSetAside_NotLost()
        {
            // The single offline save file that the store reads from the data folder.
            string file = Path.Combine(Application.persistentDataPath, "offline-save.json");
            // Truncated JSON, so parsing must fail.
            File.WriteAllText(file, "{\"nickname\":\"A\",\"active\":{");

            // Reading the damaged file reports no world instead of throwing.
            Assert.False(LocalStore.HasAnyWorld);

            // The damaged file is moved out of the way, so the next start does not trip over it
            // again.
            Assert.False(File.Exists(file));
            // Single asserts that exactly one set-aside copy with the ".bad-" suffix exists.
            string kept = Directory.GetFiles(Application.persistentDataPath, "offline-save.json.bad-*").Single();
            // The set-aside copy holds the original text unchanged.
            Assert.Equal("{\"nickname\":\"A\",\"active\":{", File.ReadAllText(kept));
        }

        [Fact]
        public void Offline_SwitchToAMissingSlot_FailsAndKeepsTheActiveCharacter()
        {
            NetMode.GoOffline();
            Ok<MeResult>((ok, err) => WorldRepo.CreateWorld("Solo", null, ok, err), "create");

            // Only one character exists, so slot 0 is empty and the switch must fail.
            ApiError e = Fails<OkResult>((ok, err) => WorldRepo.SwitchCharacter(0, ok, err), "switch to nothing");

            Assert.Equal(ApiErrorKind.BadRequest, e.Kind);
            // The failed switch left the active character in place.
            Assert.Equal("Solo", Ok<MeResult>(WorldRepo.FetchActive, "fetch").Nickname);
        }
    }

    // ------------------------------------------------------------------ capture / restore

    [Collection("Net")]
    public class NetSaveRoundTripTests : NetTestBase
    {
        /// <summary>
        /// Seed shared by the played sim and by every fresh sim it is restored into.
        /// </summary>
        const int SEED = 4321;

        /// <summary>
        /// Builds a sim whose player, inventory, base storage and sell list all differ from a fresh
        /// sim's defaults.
        /// </summary>
        static Sim.Sim PlayedSim()
        {
            var sim = new Sim.Sim(SEED);
            // Twenty steps of 0.1 s move the sim 2 s past its start state.
            for (int i = 0; i < 20; i++) sim.Update(0.1f);
            var p = sim.Player;
            p.Gold = 321;
            p.Kills = 4;
            p.Inventory["wood"] = 12;
            p.Inventory["stone"] = 5;
            // Moves the player 3 units and sets X and Px to the same value, so the two position
            // fields agree.
            p.X = p.Px = p.X + 3f;
            // Half of MaxHp stays inside the range a load keeps, unlike the next test.
            p.Hp = p.MaxHp * 0.5f;
            sim.Base.Storage["plank"] = 9;
            sim.Base.SellList.Add(new TradeEntry("plank", 4));
            return sim;
        }

        [Fact]
        public void CapturedSim_RestoresEqual_AndSaveRoundTripVerifyPasses()
        {
            var live = PlayedSim();

            // Verify captures the sim, restores it and compares the two. The result lists each
            // difference and converts to a readable report for the assert message.
            RoundTripResult rt = SaveRoundTrip.Verify(live, SEED);
            Assert.True(rt.Ok, rt.ToString());
            // More than 20 leaves shows the comparison walked a real state tree, not a nearly
            // empty one.
            Assert.True(rt.LeafCount > 20, rt.ToString());

            // The same through SaveService, as the game loads a character: JSON in between.
            SaveDto dto = SaveSerializer.Capture(live, new SaveSessionState { WorldSeed = SEED }, null);
            // err holds the parse message if deserialization fails.
            Assert.True(NetJson.TryDeserialize(NetJson.Serialize(dto), out SaveDto back, out string err), err);
            var loaded = new Sim.Sim(SEED);
            // Applies the parsed save onto a fresh sim built from the same seed.
            SaveService.LoadInto(loaded, back);
            var a = live.Player; var b = loaded.Player;
            Assert.Equal(a.Gold, b.Gold);
            Assert.Equal(a.Kills, b.Kills);
            Assert.Equal(a.Inventory, b.Inventory);
            Assert.Equal(a.X, b.X);
            Assert.Equal(a.Hp, b.Hp);
            Assert.Equal(9, loaded.Base.Storage["plank"]);
            Assert.Equal(4, loaded.Base.SellList.Single(e => e.Key == "plank").Price);
            // LoadInto also sets the service's session seed from the save.
            Assert.Equal(SEED, SaveService.Session.WorldSeed);
        }

        [Fact]
        public void SaveRoundTripVerify_FailsOnASimTheSaveCannotCarry_AndNamesThePath()
        {
            var live = PlayedSim();
            // More health than the derived maximum: a load clamps it, so the round trip loses it.
            live.Player.Hp = live.Player.MaxHp + 50f;

            RoundTripResult rt = SaveRoundTrip.Verify(live, SEED);

            Assert.False(rt.Ok);
            // Each diff starts with its dotted path and a colon; here the path points at the
            // player's health.
            Assert.Contains(rt.Diffs, d => d.StartsWith("character.playerHp:", StringComparison.Ordinal));
            // The health value is the only difference.
            Assert.Single(rt.Diffs);
        }
    }

    // ------------------------------------------------------------------ online, against the server stand-in

    [Collection("Net")]
    public class NetOnlineTests : NetTestBase
    {
        /// <summary>
        /// The shared server from the collection fixture.
        /// </summary>
        readonly GameServerFixture _server;

        public NetOnlineTests(GameServerFixture server)
        {
            _server = server;
            // Every test in this class talks to the shared server unless it overrides the URL
            // again.
            NetConfig.Override(server.Url);
            NetMode.GoOnline();
        }

        /// <summary>
        /// Random addresses, so tests sharing one server never collide on accounts.
        /// </summary>
        static string NewEmail() => "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@test.local";
        /// <summary>
        /// A 6-character random suffix keeps nicknames unique on the shared server.
        /// </summary>
        static string NewNick(string p) => p + Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>Signs up a new account with one character; returns the account's token.</summary>
        string NewPlayer(string nick, out string email)
        {
            // A local copy is needed because C# lambdas cannot capture an out parameter.
            string mail = NewEmail();
            email = mail;
            Ok<AuthResult>((ok, err) => Api.Signup(mail, "pw-1234", ok, err), "signup");
            Ok<NewCharacterResult>((ok, err) => Api.NewCharacter(nick, new WorldCreateOptions { Difficulty = "normal" }, ok, err), "new character");
            // Signup has logged this account in. The token is returned so tests can switch
            // accounts later with SetToken.
            return AuthSession.Token;
        }

        [Fact]
        public void SignUp_Login_AndMe()
        {
            string email = NewEmail();
            AuthResult up = Ok<AuthResult>((ok, err) => Api.Signup(email, "secret-1", ok, err), "signup");
            // Signup stores its token in the session without a separate login.
            Assert.False(string.IsNullOrEmpty(up.Token));
            Assert.Equal(up.Token, AuthSession.Token);
            Assert.True(AuthSession.IsLoggedIn);

            AuthSession.Clear();
            Assert.False(AuthSession.IsLoggedIn);
            AuthResult inn = Ok<AuthResult>((ok, err) => Api.Login(email, "secret-1", ok, err), "login");
            Assert.Equal(inn.Token, AuthSession.Token);
            // Login also records the email in the session.
            Assert.Equal(email, AuthSession.Email);

            // No character yet: me still hands over a shaped, empty save.
            MeResult me = Ok<MeResult>(Api.FetchMe, "me");
            Assert.NotNull(me.Save.Character);
            // An empty nickname marks an account that has no character yet.
            Assert.Equal("", me.Nickname);

            string nick = NewNick("Me");
            Ok<NewCharacterResult>((ok, err) => Api.NewCharacter(nick, null, ok, err), "new character");
            me = Ok<MeResult>(Api.FetchMe, "me again");
            Assert.Equal(nick, me.Nickname);
            Assert.Equal(nick, AuthSession.Nickname);
            // The seed is chosen when the character is created; version 0 means the save has never
            // been written.
            Assert.NotEqual(0, me.Save.WorldSeed);
            Assert.Equal(0, me.Save.Version);
        }

        [Fact]
        public void WrongPassword_BecomesABadRequestApiError_WithTheServersMessage_AndKeepsNoToken()
        {
            string email = NewEmail();
            Ok<AuthResult>((ok, err) => Api.Signup(email, "right-pw", ok, err), "signup");
            AuthSession.Clear();
            int unauthorized = 0;
            Action count = () => unauthorized++;
            AuthSession.OnUnauthorized += count;
            try
            {
                ApiError e = Fails<AuthResult>((ok, err) => Api.Login(email, "wrong-pw", ok, err), "login");

                // A refused login is not an expired session: the menu shows the server's message
                // on the login screen, and nothing raises OnUnauthorized.
                Assert.Equal(ApiErrorKind.BadRequest, e.Kind);
                Assert.Equal(400, e.Status);
                Assert.Equal("이메일 또는 비밀번호가 올바르지 않습니다.", e.Message);
                // The counter stays 0, proving the refused login raised no unauthorized event.
                Assert.Equal(0, unauthorized);
                Assert.False(AuthSession.IsLoggedIn);
            }
            finally { AuthSession.OnUnauthorized -= count; }
        }

        [Fact]
        public void Account_ChangesPassword_RenamesAndResetsItsCharacter_AndFinishesTheTutorial()
        {
            NewPlayer(NewNick("Ac"), out string email);
            SaveDto save = Ok<MeResult>(Api.FetchMe, "me").Save;
            // Day 6 is saved first, so the reset below can be seen to clear it.
            save.Days = 6;
            Ok<SaveResult>((ok, err) => Api.SaveProgress(save, ok, err), "save");

            // A wrong current password is a BadRequest and leaves the password alone, so the
            // change from the original password that follows still works.
            Assert.Equal(ApiErrorKind.BadRequest, Fails<OkResult>((ok, err) => Api.ChangePassword("wrong", "pw-5678", ok, err), "change with a wrong password").Kind);
            Ok<OkResult>((ok, err) => Api.ChangePassword("pw-1234", "pw-5678", ok, err), "change password");
            AuthSession.Clear();
            // The old password must be rejected after the change.
            Fails<AuthResult>((ok, err) => Api.Login(email, "pw-1234", ok, err), "login with the old password");
            Ok<AuthResult>((ok, err) => Api.Login(email, "pw-5678", ok, err), "login with the new password");

            string renamed = NewNick("Rn");
            Ok<NicknameResult>((ok, err) => Api.SetNickname(renamed, null, ok, err), "rename");
            Ok<OkResult>(Api.ResetCharacter, "reset");
            // MarkTutorialDone returns nothing; frames are pumped until the session flag turns on.
            WorldRepo.MarkTutorialDone();
            RunFrames(() => AuthSession.TutorialDone, "tutorial done");

            MeResult me = Ok<MeResult>(Api.FetchMe, "me after");
            Assert.Equal(renamed, me.Nickname);
            Assert.Equal(0, me.Save.Days);          // a fresh world under the new name
            Assert.True(me.TutorialDone);
        }

        [Fact]
        public void ItemSkinsAndCreatureAnims_AnAdminSavesThem_OthersAreRefused_EveryoneReads()
        {
            string adminMail = NewEmail();
            // A separate server with this address as admin, disposed when the test ends through
            // using.
            using var server = new GameServerFixture("--admin", adminMail);
            // Points away from the shared server; the base Dispose clears this override again.
            NetConfig.Override(server.Url);
            // A non-admin account is signed in first, so the two saves below are refused.
            Ok<AuthResult>((ok, err) => Api.Signup(NewEmail(), "pw-1234", ok, err), "player signup");
            var skins = new Dictionary<string, FenleZo.Build.ItemSkin> { ["axe_wood"] = new FenleZo.Build.ItemSkin { Grid = 8, Fine = true } };
            var anims = new Dictionary<string, Newtonsoft.Json.Linq.JToken> { ["slime"] = Newtonsoft.Json.Linq.JToken.Parse("{\"bob\":0.5}") };
            // A refused write is Forbidden, not BadRequest.
            Assert.Equal(ApiErrorKind.Forbidden, Fails<AdminSaveResult>((ok, err) => Api.SaveItemSkins(skins, ok, err), "player saves skins").Kind);
            Assert.Equal(ApiErrorKind.Forbidden, Fails<AdminSaveResult>((ok, err) => Api.SaveCreatureAnims(anims, ok, err), "player saves anims").Kind);

            // Signing up with the admin address replaces the session; the server marks it admin
            // because of the --admin option.
            Assert.True(Ok<AuthResult>((ok, err) => Api.Signup(adminMail, "pw-1234", ok, err), "admin signup").IsAdmin);
            // Count is the number of entries saved: one skin.
            Assert.Equal(1, Ok<AdminSaveResult>((ok, err) => Api.SaveItemSkins(skins, ok, err), "admin saves skins").Count);
            Assert.Equal(1, Ok<AdminSaveResult>((ok, err) => Api.SaveCreatureAnims(anims, ok, err), "admin saves anims").Count);

            // Reading works with no session at all.
            AuthSession.Clear();
            Assert.Equal(8, Ok<Dictionary<string, FenleZo.Build.ItemSkin>>((ok, err) => Api.FetchItemSkins(ok, err), "skins")["axe_wood"].Grid);
            // The JToken value is cast to double to compare the stored number.
            Assert.Equal(0.5, (double)Ok<Dictionary<string, Newtonsoft.Json.Linq.JToken>>((ok, err) => Api.FetchCreatureAnims(ok, err), "anims")["slime"]["bob"]);
        }

        [Fact]
        public void Save_ThenAStaleSave_GetsTheConflict()
        {
            NewPlayer(NewNick("Sv"), out _);
            // Two fetches of the same save act as two devices that both hold version 0.
            SaveDto deviceA = Ok<MeResult>(Api.FetchMe, "me").Save;
            SaveDto deviceB = Ok<MeResult>(Api.FetchMe, "me (second device)").Save;
            Assert.Equal(0, deviceA.Version);

            deviceA.Days = 3;
            // The first save moves the server from version 0 to 1.
            SaveResult r = Ok<SaveResult>((ok, err) => Api.SaveProgress(deviceA, ok, err), "save");
            Assert.True(r.Ok);
            Assert.Equal(1, deviceA.Version);      // the new revision is written back into the dto

            deviceB.Days = 9;
            // Device B still carries version 0 while the server has 1, so its save is rejected as
            // a conflict.
            ApiError stale = Fails<SaveResult>((ok, err) => Api.SaveProgress(deviceB, ok, err), "stale save");
            Assert.Equal(ApiErrorKind.SaveConflict, stale.Kind);
            Assert.Equal(409, stale.Status);

            // The first save stands, and the next save from device A goes on from its revision.
            Assert.Equal(3, Ok<MeResult>(Api.FetchMe, "me after").Save.Days);
            deviceA.Days = 4;
            Ok<SaveResult>((ok, err) => Api.SaveProgress(deviceA, ok, err), "next save");
            // Device A carried version 1, so its next save gives 2.
            Assert.Equal(2, deviceA.Version);
        }

        [Fact]
        public void SaveService_LatchesOnAConflict_AndStopsSaving()
        {
            NewPlayer(NewNick("Ss"), out _);
            SaveDto save = Ok<MeResult>(Api.FetchMe, "me").Save;
            // Another device saves first, so this game's save is stale.
            SaveDto other = Ok<MeResult>(Api.FetchMe, "me (other)").Save;
            // The other save moves the server to version 1, leaving this game's save at 0.
            Ok<SaveResult>((ok, err) => Api.SaveProgress(other, ok, err), "other save");

            var sim = new Sim.Sim(save.WorldSeed);
            ApiError conflict = null;
            Action<ApiError> onConflict = e => conflict = e;
            // A static event, removed again in finally.
            SaveService.OnConflict += onConflict;
            try
            {
                SaveService.LoadInto(sim, save);   // as GameRoot does: a fresh load clears the latch
                // Ties the service to this sim, save and seed; SaveNow then sends a save that
                // carries the stale version 0.
                SaveService.Ensure(sim, save, save.WorldSeed);
                SaveService.SaveNow();
                // The conflict arrives asynchronously, so frames are pumped until the handler has
                // run.
                RunFrames(() => conflict != null, "conflict");

                Assert.True(SaveService.ConflictLatched);
                Assert.Equal(ApiErrorKind.SaveConflict, conflict.Kind);
                // Further saves are refused locally until a fresh load.
                sim.Player.Gold = 999;
                SaveService.SaveNow();
                // Thirty frames with short sleeps give any queued request time to leave; nothing
                // waits for a callback because none is expected.
                for (int i = 0; i < 30; i++) { PlayerLoop.RunFrame(); Thread.Sleep(1); }
                MeResult me = Ok<MeResult>(Api.FetchMe, "me after");
                // The version stays at 1: only the other device's save reached the server.
                Assert.Equal(1, me.Save.Version);
                // Gold is nullable here; ?? 0 treats a missing value as 0.
                Assert.NotEqual(999, me.Save.Character.Gold ?? 0);
            }
            finally
            {
                SaveService.OnConflict -= onConflict;
                // Shutdown unhooks autosave, so later tests do not inherit it.
                SaveService.Shutdown();
            }
        }

        [Fact]
        public void SaveService_SaveOnQuit_StoresTheSimOnTheServerBeforeReturning()
        {
            NewPlayer(NewNick("Qt"), out _);
            SaveDto save = Ok<MeResult>(Api.FetchMe, "me").Save;
            var sim = new Sim.Sim(save.WorldSeed);
            try
            {
                SaveService.LoadInto(sim, save);   // as GameRoot does: a fresh load clears the latch
                SaveService.Ensure(sim, save, save.WorldSeed);
                // Changes made after the load, so only the quit save can carry them to the server.
                sim.Player.Gold = 777;
                sim.Player.Inventory["fish"] = 2;

                // Blocking: no frame runs between the call and the check.
                Assert.True(SaveService.SaveOnQuit());

                MeResult me = Ok<MeResult>(Api.FetchMe, "me after quit");
                // A single save moves the version from 0 to 1.
                Assert.Equal(1, me.Save.Version);
                Assert.Equal(777, me.Save.Character.Gold);
                Assert.Equal(2, me.Save.Inventory["fish"]);
                Assert.Equal(save.WorldSeed, me.Save.WorldSeed);
            }
            finally { SaveService.Shutdown(); }
        }

        [Fact]
        public void TwoTradePartners_Trade_AndBothSeeTheLedger()
        {
            // Seller: ten planks in storage, sold at 3 each.
            string sellerNick = NewNick("Sel");
            // The token is kept so the test can return to the seller after the buyer signs in.
            string sellerToken = NewPlayer(sellerNick, out _);
            SaveDto s = Ok<MeResult>(Api.FetchMe, "seller me").Save;
            s.Character.Gold = 50;
            s.Character.Storage = new Dictionary<string, int> { ["plank"] = 10 };
            s.Character.SellList = new List<TradeEntry> { new TradeEntry("plank", 3) };
            Ok<SaveResult>((ok, err) => Api.SaveProgress(s, ok, err), "seller save");

            // Buyer: 100 gold.
            string buyerNick = NewNick("Buy");
            string buyerToken = NewPlayer(buyerNick, out _);
            SaveDto b = Ok<MeResult>(Api.FetchMe, "buyer me").Save;
            b.Character.Gold = 100;
            Ok<SaveResult>((ok, err) => Api.SaveProgress(b, ok, err), "buyer save");

            // Searching by the seller's nickname must find exactly that one account.
            List<TradePartner> partners = Ok<List<TradePartner>>((ok, err) => TradeApi.Partners(sellerNick, ok, err), "partners");
            TradePartner p = Assert.Single(partners);
            Assert.Equal(sellerNick, p.Nickname);
            // GoldI reports the 50 gold saved above.
            Assert.Equal(50, p.GoldI);

            TradePartnerDetail d = Ok<TradePartnerDetail>((ok, err) => TradeApi.Partner(p.AccountId, ok, err), "partner");
            Assert.Equal(3, d.SellPriceOf("plank"));
            Assert.Equal(10, d.StockOf("plank"));
            // The seller has no buy list, so plank's buy price is 0.
            Assert.Equal(0, d.BuyPriceOf("plank"));

            TradeExecuteResult x = Ok<TradeExecuteResult>((ok, err) => TradeApi.Execute(p.AccountId,
                new List<TradeLine> { new TradeLine("plank", 4) }, null, ok, err), "execute");
            // Buying 4 planks at 3 each costs 12, so the buyer's 100 gold drops to 88 and 4 planks
            // land in storage.
            Assert.Equal(88, x.GoldI);
            Assert.Equal(4, x.Storage["plank"]);

            // More than the partner holds is refused, and nothing moves.
            ApiError tooMany = Fails<TradeExecuteResult>((ok, err) => TradeApi.Execute(p.AccountId,
                new List<TradeLine> { new TradeLine("plank", 7) }, null, ok, err), "execute too many");
            Assert.Equal(ApiErrorKind.BadRequest, tooMany.Kind);

            // The seller reads the trade from the ledger; its stock and gold moved.
            AuthSession.SetToken(sellerToken);
            // A single ledger row shows the refused trade recorded nothing.
            TradeLedgerRow row = Assert.Single(Ok<List<TradeLedgerRow>>((ok, err) => TradeApi.Ledger(10, null, ok, err), "seller ledger"));
            // The row's gold is 4 × 3 = 12.
            Assert.Equal(12, row.Gold);
            Assert.Equal(sellerNick, row.SellerNick);
            Assert.Equal(buyerNick, row.BuyerNick);
            TradeLedgerItem item = Assert.Single(row.Items);
            Assert.Equal("plank", item.Key);
            Assert.Equal(4, item.Qty);
            SaveDto after = Ok<MeResult>(Api.FetchMe, "seller me after").Save;
            // The seller gains 12 gold (50 + 12 = 62) and loses 4 planks (10 − 4 = 6).
            Assert.Equal(62, after.Character.Gold);
            Assert.Equal(6, after.Character.Storage["plank"]);

            // The buyer sees the same row, and paging before it gives nothing.
            AuthSession.SetToken(buyerToken);
            TradeLedgerRow mine = Assert.Single(Ok<List<TradeLedgerRow>>((ok, err) => TradeApi.Ledger(10, null, ok, err), "buyer ledger"));
            Assert.Equal(row.Id, mine.Id);
            // Paging from this row's time as the cursor returns the rows before it, and there are
            // none.
            Assert.Empty(Ok<List<TradeLedgerRow>>((ok, err) => TradeApi.Ledger(10, row.At, ok, err), "ledger before"));
        }

        [Fact]
        public void TradeOffer_IsSent_Seen_AndAccepted()
        {
            string sellerNick = NewNick("Of");
            string sellerToken = NewPlayer(sellerNick, out _);
            SaveDto s = Ok<MeResult>(Api.FetchMe, "seller me").Save;
            s.Character.Storage = new Dictionary<string, int> { ["ore"] = 5 };
            Ok<SaveResult>((ok, err) => Api.SaveProgress(s, ok, err), "seller save");

            string buyerNick = NewNick("Ac");
            string buyerToken = NewPlayer(buyerNick, out _);
            SaveDto b = Ok<MeResult>(Api.FetchMe, "buyer me").Save;
            b.Character.Gold = 20;
            Ok<SaveResult>((ok, err) => Api.SaveProgress(b, ok, err), "buyer save");
            // The lookup runs under the seller's token, so the seller finds the buyer's account
            // id; WithToken then puts the buyer's token back.
            string buyerId = Assert.Single(WithToken(sellerToken,
                () => Ok<List<TradePartner>>((ok, err) => TradeApi.Partners(buyerNick, ok, err), "partners"))).AccountId;

            AuthSession.SetToken(sellerToken);
            // Offers 3 ore at 2.4 gold each to the buyer.
            Ok<OkResult>((ok, err) => TradeApi.SendOffer(buyerId, "ore", 3, 2.4, ok, err), "offer");
            TradeSentOffer sent = Assert.Single(Ok<List<TradeSentOffer>>(TradeApi.SentOffers, "sent"));
            Assert.True(sent.IsPending);

            AuthSession.SetToken(buyerToken);
            TradeIncomingOffer inc = Assert.Single(Ok<List<TradeIncomingOffer>>(TradeApi.IncomingOffers, "incoming"));
            Assert.Equal(sellerNick, inc.FromNick);
            Assert.Equal(7, inc.TotalI);           // round(2.4 × 3)
            TradeOfferResult acc = Ok<TradeOfferResult>((ok, err) => TradeApi.AcceptOffer(inc.Id, ok, err), "accept");
            // The buyer pays 7 of 20 gold, leaving 13, and receives the 3 ore.
            Assert.Equal(13, acc.GoldI);
            Assert.Equal(3, acc.Storage["ore"]);
            // An accepted offer leaves the incoming list.
            Assert.Empty(Ok<List<TradeIncomingOffer>>(TradeApi.IncomingOffers, "incoming after"));

            AuthSession.SetToken(sellerToken);
            // The seller's sent offer now shows Accepted.
            Assert.Equal(TradeOfferStatus.Accepted, Assert.Single(Ok<List<TradeSentOffer>>(TradeApi.SentOffers, "sent after")).Status);
        }

        /// <summary>
        /// Swaps the session token for the call and restores it in finally, even when f throws.
        /// </summary>
        static T WithToken<T>(string token, Func<T> f)
        {
            string old = AuthSession.Token;
            AuthSession.SetToken(token);
            try { return f(); } finally { AuthSession.SetToken(old); }
        }

        [Fact]
        public void TwoMpSessions_InOneRoom_ExchangeASnapshot()
        {
            MpConnectResult host = null, guest = null;
            string error = null;
            // The host passes no room code and receives a new one in the result.
            WebSocketTransport.Connect(NetRole.Host, "Hosty", null, r => host = r, e => error = e);
            RunFrames(() => host != null || error != null, "host connect");
            Assert.Null(error);
            // The host always gets player id 0 in its room.
            Assert.Equal(0, host.Pid);
            Assert.False(string.IsNullOrEmpty(host.Code));

            var hostSim = new Sim.Sim(77);
            var guestSim = new Sim.Sim(77);
            var hostNet = new MpSession(NetRole.Host, host.Pid, host.Transport);
            // The runtime ties the host sim to its network session.
            var hostRt = new MpRuntime(hostSim, hostNet);

            // The guest types the code into the game's join field (MpRoomModal), as MpEntry wires it.
            var doc = new GameObject("MpModal").AddComponent<UIDocument>();
            // The UIDocument needs panel settings before its root can hold the modal.
            doc.panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            var modal = FenleZo.UI.Menus.MpRoomModal.Open(doc.rootVisualElement, new FenleZo.UI.Menus.MpRoomOptions
            {
                JoinRoom = (code, ok, fail) => WebSocketTransport.Connect(NetRole.Client, "Guesty", code, r => { guest = r; ok(); }, e => { error = e; fail(e); }),
            });
            // Types the code in lower case, so joining must work regardless of case. With submit
            // false, the join happens only through the button.
            UIElementsHost.Type(doc.rootVisualElement.Q<TextField>(), host.Code.ToLowerInvariant(), submit: false);
            // Clicks the button by its label, which runs the JoinRoom callback above.
            Click("입장");
            RunFrames(() => guest != null || error != null, "guest connect");
            // Closes the modal and removes its object before the asserts, so a failing assert does
            // not leave UI behind.
            modal.Close();
            UnityEngine.Object.Destroy(doc.gameObject);
            Assert.Null(error);
            // The first guest gets player id 1.
            Assert.Equal(1, guest.Pid);
            var guestNet = new MpSession(NetRole.Guest, guest.Pid, guest.Transport);
            var guestRt = new MpRuntime(guestSim, guestNet);
            try
            {
                // The host hears of the guest and gives it a character; the guest hears of the host.
                RunFrames(() => hostNet.Peers.ContainsKey(1) && guestNet.Peers.ContainsKey(0), "peers");
                Assert.Equal("Guesty", hostNet.Peers[1]);
                Assert.Equal("Hosty", guestNet.Peers[0]);
                // The host sim now holds two players, its own and the guest's.
                Assert.Equal(2, hostSim.Players.Count);

                var hp = hostSim.Players[0];
                hp.X = hp.Px = 123.5f;
                hp.Gold = 4242;
                hostSim.Base.Storage["plank"] = 17;
                var hm = hostSim.DebugSpawnMonster(MonsterKind.Orc, 3f);
                // Pushes the host's state; the guest picks it up as frames run.
                hostRt.HostTick(1f);

                // Waits for the exact float value, which the snapshot carries over unchanged.
                RunFrames(() => guestSim.Players[0].X == 123.5f, "snapshot");
                Assert.Equal(2, guestSim.Players.Count);
                Assert.Equal(4242, guestSim.Players[0].Gold);
                Assert.Equal(17, guestSim.Base.Storage["plank"]);
                // The day count follows the host's clock.
                Assert.Equal(hostSim.Time.DayCount, guestSim.Time.DayCount);

                // The next snapshot updates the guest's monster in place: the same object, moved.
                var gm = guestSim.Monsters.Find(m => m.Id == hm.Id);
                hm.X += 3f;
                hp.X = 200f;
                hostRt.HostTick(1f);
                RunFrames(() => guestSim.Players[0].X == 200f, "second snapshot");
                // Assert.Same checks for the same object reference, not just an equal value.
                Assert.Same(gm, guestSim.Monsters.Find(m => m.Id == hm.Id));
                Assert.Equal(hm.X, gm.X);
            }
            finally
            {
                // Both runtimes are disposed even when an assert fails.
                guestRt.Dispose();
                hostRt.Dispose();
            }
        }

        [Fact]
        public void MpGuest_WithAWrongRoomCode_IsRefused()
        {
            string error = null; MpConnectResult r = null;
            // A room code no host created.
            WebSocketTransport.Connect(NetRole.Guest, "Lost", "ZZZZZ", x => r = x, e => error = e);
            RunFrames(() => r != null || error != null, "guest connect");
            Assert.Null(r);
            // The error is the server's refusal text, passed through unchanged.
            Assert.Equal("방을 찾을 수 없습니다", error);
        }

        // The manifest host reaches the server stand-in through FENLEZO_HOST_MAP: one naming this
        // build, one naming a newer one, and a port nobody listens on.
        [Theory]
        [InlineData(null, "최신 상태: 로컬 1.0.0 / 서버 1.0.0")]
        [InlineData("2.0.0", "새 버전 발견: 1.0.0 → 2.0.0")]
        [InlineData("down", "매니페스트 조회 실패")]
        public void AutoUpdater_ChecksTheManifest_OnStart(string serverBuild, string logged)
        {
            // Saved so finally can restore it.
            string old = Environment.GetEnvironmentVariable("FENLEZO_HOST_MAP");
            var log = new List<string>();
            // The threaded log event can fire from other threads, so the list is locked on every
            // access.
            Application.LogCallback onLog = (msg, st, type) => { lock (log) log.Add(msg); };
            Application.logMessageReceivedThreaded += onLog;
            // Only the newer-build case starts its own server, which reports build 2.0.0.
            GameServerFixture newer = serverBuild == "2.0.0" ? new GameServerFixture("--build-version", serverBuild) : null;
            // The down case uses a local port nothing listens on; the other cases use the chosen
            // server's URL.
            string url = serverBuild == "down" ? "http://127.0.0.1:9" : (newer ?? _server).Url;
            var go = new GameObject("AutoUpdaterTest");
            try
            {
                // The host map sends the manifest host to the chosen URL.
                Environment.SetEnvironmentVariable("FENLEZO_HOST_MAP", "game-downloads.example=" + url);
                // Adding the component starts the manifest check.
                go.AddComponent<AutoUpdater>();
                // The check counts as finished once any log line carries the AutoUpdater tag.
                Func<bool> ended = () => { lock (log) return log.Any(l => l.Contains("[AutoUpdater]")); };
                RunFrames(ended, "manifest");
                // The first tagged line must hold the expected result for this case.
                lock (log) Assert.Contains(logged, log.First(l => l.Contains("[AutoUpdater]")));
            }
            finally
            {
                // DestroyImmediate removes the updater before the environment variable is
                // restored.
                UnityEngine.Object.DestroyImmediate(go);
                newer?.Dispose();
                Application.logMessageReceivedThreaded -= onLog;
                Environment.SetEnvironmentVariable("FENLEZO_HOST_MAP", old);
            }
        }

        [Theory]
        [InlineData("1.0.1", "1.0.0", true)]
        [InlineData("1.0.10", "1.0.9", true)]
        [InlineData("1.0", "1.0.0", false)]
        [InlineData("1.0.0-beta", "1.0.0", false)]
        [InlineData("0.9.9", "1.0.0", false)]
        [InlineData("nightly", "1.0.0", true)]
        public void AutoUpdater_IsNewer_ComparesVersionsByNumber(string remote, string local, bool newer)
        {
            // Per the cases: 1.0.10 beats 1.0.9, which shows a numeric rather than a text
            // comparison. "1.0" does not count as newer than "1.0.0", a beta suffix is not newer,
            // and "nightly" counts as newer.
            Assert.Equal(newer, AutoUpdater.IsNewer(remote, local));
        }
    }
}

/*
 * Autosave driver over one static sim: Ensure wires the sim and hooks ApiRunner's per-frame Tick
 * plus the quit and focus events, and Tick then decides when SaveNow runs. Each save captures the
 * sim into Current and writes it to the local store when offline, or sends it asynchronously to
 * the API, with _inFlight keeping online requests from overlapping. A save conflict latches and
 * blocks every further save until LoadInto applies a fresh dto. BeginCharacterSwitch unwires the
 * sim, so Ensure has to be called again before saving resumes.
 */
using System;
using UnityEngine;
using FenleZo.Sim;

namespace FenleZo.Net.Save
{
    /// <summary>
    /// Autosave policy: saves on a timer, after a death, when focus is lost and once more on quit.
    /// </summary>
    public static class SaveService
    {
        public const float AUTOSAVE_SEC = 8f;
        public const float MIN_SAVE_INTERVAL_SEC = 2f;
        public const int QUIT_SAVE_TIMEOUT_MS = 3000;

        static Sim.Sim _sim;
        static bool _hooked;
        /// <summary>
        /// Countdown in unscaled seconds to the next timed save; SaveNow resets it to AUTOSAVE_SEC
        /// only when a save actually starts.
        /// </summary>
        static float _cd;
        /// <summary>
        /// Set when a save is requested, deferred or failed; Tick honours it once at least
        /// MIN_SAVE_INTERVAL_SEC has passed since the last save.
        /// </summary>
        static bool _dirty;
        static float _sinceLast;
        static int _lastDeaths;
        /// <summary>
        /// True while an online request is pending; SaveNow called meanwhile only marks dirty, so
        /// Tick repeats the save after the reply.
        /// </summary>
        static bool _inFlight;
        static bool _quitSaved;

        public static SaveSessionState Session { get; } = new SaveSessionState();
        public static SaveDto Current { get; private set; }
        public static bool Wired => _sim != null;
        public static bool ConflictLatched { get; private set; }
        public static float LastSaveOkAt { get; private set; }

        public static event Action<ApiError> OnConflict;
        public static event Action<ApiError> OnError;

        public static OfflineReport LastOffline { get; private set; }
        /// <summary>
        /// Hands the catch-up report out once and clears it, so a second call returns null.
        /// </summary>
        public static OfflineReport ConsumeOffline()
        {
            var r = LastOffline; LastOffline = null; return r;
        }

        static void LogOfflineSummary(Sim.Sim sim, OfflineReport rep)
        {
            // Example: SimulatedSec 8100 gives 135 minutes, shown as 2 hours and 15 minutes; under
            // 60 minutes only minutes are shown.
            int mins = Mathf.RoundToInt(rep.SimulatedSec / 60f);
            string when = mins >= 60
                ? $"{mins / 60}시간 {mins % 60}분"
                : $"{mins}분";
            sim.LogAction("", "자리를 비운 " + when + " 동안" + (rep.Clamped ? "(상한까지)" : "") + " 캐릭터가 계속 움직였습니다");
            int shown = 0;
            foreach (var kv in rep.Gained)
            {
                // Post-increment comparison stops after four entries, so at most four gained items
                // are logged, in the dictionary's enumeration order.
                if (shown++ >= 4) break;
                sim.LogAction("", $"{Data.ItemNameKo.KoItemName(kv.Key)} +{kv.Value}");
            }
            if (rep.SkillPointsGained > 0) sim.LogAction("", $"단련 포인트 +{rep.SkillPointsGained}");
            if (rep.Kills > 0) sim.LogAction("", $"몬스터 {rep.Kills}마리 처치");
            if (rep.Deaths > 0) sim.LogAction("", $"{rep.Deaths}번 쓰러졌습니다 — 지침을 바꿔 보세요(T)");
        }

        /// <summary>Wires the service to a sim and hooks the update, quit and focus events once.</summary>
        public static void Ensure(Sim.Sim sim, SaveDto loaded = null, int worldSeed = 0)
        {
            if (sim == null) throw new ArgumentNullException(nameof(sim));
            _sim = sim;
            // Prefers the freshly loaded dto, then the existing Current, then an empty one, and
            // normalises the chosen one with EnsureShape.
            Current = (loaded ?? Current ?? new SaveDto()).EnsureShape();
            // A non-zero argument always wins; otherwise an existing session seed is kept and the
            // save's seed fills it only when the session has none.
            if (worldSeed != 0) Session.WorldSeed = worldSeed;
            else if (Session.WorldSeed == 0) Session.WorldSeed = Current.WorldSeed;
            _lastDeaths = sim.Player.Deaths;
            _cd = AUTOSAVE_SEC;
            _sinceLast = 0f;
            _dirty = false;
            _quitSaved = false;

            // State is reset on every call, but events are subscribed only once, so repeated calls
            // don't add duplicate Tick handlers.
            if (_hooked) return;
            _hooked = true;
            ApiRunner.OnUpdate += Tick;
            _ = ApiRunner.I; // ensure runner exists
            Application.quitting += OnQuitting;
            Application.focusChanged += OnFocusChanged;
        }

        public static void Shutdown()
        {
            if (_hooked)
            {
                ApiRunner.OnUpdate -= Tick;
                Application.quitting -= OnQuitting;
                Application.focusChanged -= OnFocusChanged;
                _hooked = false;
            }
            // Current and Session are left as they are; only the sim link is cleared, which makes
            // Wired false.
            _sim = null;
        }

        /// <summary>Apply a dto to the sim and simulate the time passed since it was saved.</summary>
        public static void LoadInto(Sim.Sim sim, SaveDto dto)
        {
            if (sim == null) throw new ArgumentNullException(nameof(sim));
            if (dto == null) return;
            dto.EnsureShape();
            SaveSerializer.Restore(sim, dto, Session);
            LastOffline = null;
            if (dto.SavedAtMs.HasValue)
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Wall-clock seconds since the save, e.g. saved 90 minutes ago gives 5400; a
                // timestamp in the future yields a negative value and skips catch-up.
                float elapsed = (now - dto.SavedAtMs.Value) / 1000f;
                if (elapsed > 0f)
                {
                    var rep = sim.OfflineCatchUp(elapsed, 30000);
                    if (rep.Steps > 0)
                    {
                        LastOffline = rep;
                        Debug.Log($"[Offline] 경과 {elapsed / 60f:F1}분 → {rep.SimulatedSec / 60f:F1}분 시뮬레이션 " +
                                  $"({rep.Steps} 스텝{(rep.Clamped ? ", 상한에 걸려 잘림" : "")}) · " +
                                  $"획득 {rep.Gained.Count}종 · 단련 +{rep.SkillPointsGained} · 처치 {rep.Kills}");
                        if (rep.HasContent) LogOfflineSummary(sim, rep);
                    }
                }
            }
            // The death baseline is read after catch-up, so deaths simulated offline don't trigger
            // an immediate save, and this is the only place the conflict latch is cleared.
            Current = dto;
            ConflictLatched = false;
            _lastDeaths = sim.Player.Deaths;
            _dirty = false;
            _cd = AUTOSAVE_SEC;
        }

        /// <summary>
        /// A non-forced request only marks dirty and lets Tick save within the minimum interval;
        /// nothing happens while unwired.
        /// </summary>
        public static void RequestSave(bool force = false)
        {
            if (!Wired) return;
            _dirty = true;
            if (force) SaveNow();
        }

        public static void SaveNow()
        {
            if (!CanSave()) return;
            if (_inFlight) { _dirty = true; return; }
            _dirty = false;
            _sinceLast = 0f;
            _cd = AUTOSAVE_SEC;
            // Capture fills Current in place; the same object is then written locally or sent.
            SaveSerializer.Capture(_sim, Session, Current);
            if (NetMode.IsOffline)
            {
                // A failed local write stays dirty, so Tick retries after MIN_SAVE_INTERVAL_SEC.
                if (LocalStore.SaveActive(Current)) LastSaveOkAt = Time.realtimeSinceStartup;
                else _dirty = true;
                return;
            }
            _inFlight = true;
            Api.SaveProgress(Current, OnSaveOk, OnSaveFail);
        }

        static void OnSaveOk(SaveResult r)
        {
            _inFlight = false;
            LastSaveOkAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// A conflict latches without marking dirty, stopping all further saves; any other error
        /// marks dirty for a retry and raises OnError.
        /// </summary>
        static void OnSaveFail(ApiError e)
        {
            _inFlight = false;
            if (e != null && e.Kind == ApiErrorKind.SaveConflict)
            {
                ConflictLatched = true;
                Debug.LogWarning("[SaveService] 세이브 충돌(409) — 자동저장 중단. 최신 세이브를 다시 불러와야 한다.");
                OnConflict?.Invoke(e);
                return;
            }
            _dirty = true;
            OnError?.Invoke(e);
        }

        static bool CanSave()
        {
            if (!Wired) return false;
            // A mirrored guest is not authoritative.
            if (!_sim.IsAuthority) return false;
            // Suppressed while the API holds saves back, e.g. during a character switch.
            if (Api.SavesSuppressed) return false;
            if (ConflictLatched) return false;
            return true;
        }

        static void Tick()
        {
            if (_sim == null) { return; }
            // Runs every frame even when saving is blocked, so BestDays keeps tracking the highest
            // day count.
            Session.TouchDays(_sim.Time.DayCount);

            int dth = _sim.Player.Deaths;
            // Any change in the death count, up or down, saves at once and skips the timer for
            // that frame.
            if (dth != _lastDeaths)
            {
                _lastDeaths = dth;
                SaveNow();
                return;
            }

            float dt = Time.unscaledDeltaTime;
            _cd -= dt;
            _sinceLast += dt;
            // When CanSave refuses, the countdown is not reset, so SaveNow is attempted again
            // every frame until saving is allowed.
            if (_cd <= 0f) { SaveNow(); return; }
            if (_dirty && _sinceLast >= MIN_SAVE_INTERVAL_SEC) SaveNow();
        }

        /// <summary>Synchronous final write on quit. Returns true when the snapshot was accepted.</summary>
        public static bool SaveOnQuit()
        {
            if (_quitSaved) return true;
            // When saving isn't allowed, quit is reported as handled so shutdown isn't held back.
            if (!CanSave()) { _quitSaved = true; return true; }
            SaveSerializer.Capture(_sim, Session, Current);
            bool ok = NetMode.IsOffline
                ? LocalStore.SaveActive(Current)
                : Api.SaveProgressOnQuit(Current, QUIT_SAVE_TIMEOUT_MS);
            // A failed write leaves _quitSaved false, so a later call, such as the quitting event,
            // tries again.
            if (ok) _quitSaved = true;
            return ok;
        }

        static void OnQuitting() => SaveOnQuit();
        /// <summary>
        /// Losing focus saves immediately, ignoring the minimum interval and the dirty flag.
        /// </summary>
        static void OnFocusChanged(bool focused) { if (!focused) SaveNow(); }

        public static void BeginCharacterSwitch()
        {
            Api.SuppressSaves();
            // Clearing _sim makes Tick return early and CanSave refuse; the event hooks stay in
            // place for the next Ensure.
            _sim = null; _dirty = false; _inFlight = false;
        }

        public static void EndCharacterSwitch() => Api.ResumeSaves();
    }

    /// <summary>Mutable client-only state that survives character switching.</summary>
    public sealed class SaveSessionState
    {
        public int WorldSeed;
        public bool BaseChosen;
        public string CharLook;
        public int BestDays;
        public Func<System.Collections.Generic.List<int>> ExploredProvider;
        public Action<System.Collections.Generic.List<int>> ExploredSink;
        public int WorldChunkRadius = 2;
        public System.Collections.Generic.List<int> LastExplored = new System.Collections.Generic.List<int>();

        // Backward-compat load memory
        public bool HadSavedPos;
        public bool HadSavedBase;
        public bool HadSavedAnimals;

        /// <summary>
        /// Keeps the maximum day count ever seen; a lower value never lowers it.
        /// </summary>
        public void TouchDays(int dayCount) { if (dayCount > BestDays) BestDays = dayCount; }
    }
}

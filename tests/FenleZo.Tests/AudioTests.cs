using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using FenleZo.Audio;
using FenleZo.Core;
using FenleZo.Sim;
using UnityEngine;
using Xunit;

namespace FenleZo.Tests
{
    // Every procedural sound baked straight through ProcSynth, as ProcClipBank's worker does.
    public class AudioBakeTests
    {
        const int SR = 44100;
        const double PAD_SEC = 7.699999999999999;   // as BakePad writes 7.7 s

        // Per sound, from its recipe in ProcSynth.Bake: shortest and longest render in seconds
        // (Alloc adds one sample), the quietest level of its loudest voice, and the sum of every
        // voice's level. The restored peak (Data peak × Gain) must reach a tenth of the first and
        // stay under twice the second (filtered noise and band-limited saws overshoot a little).
        // One sound of each kind of bake: a one-shot, a varied one of random length, a pad
        // (BakePad), the normalized fire loop and the drone (BakeDrone), both of exact length.
        [Theory]
        [InlineData(ProcSound.FellWood, 0.38, 0.38, 0.2, 0.54)]
        [InlineData(ProcSound.Bird, 1 * 0.15 + 0.13, 3 * 0.15 + 0.13, 0.07, 0.28)]
        [InlineData(ProcSound.PadNight, PAD_SEC, PAD_SEC, 0.05, 6 * 0.05)]       // 3 notes x 2 detuned voices
        [InlineData(ProcSound.FireBed, 3.0 - 0.25, 3.0 - 0.25, 0.9, 0.9)]       // 3 s of noise less the crossfade
        [InlineData(ProcSound.MonsterDrone, 4.0, 4.0, 1.0, 2.0)]                // two unit saws, no Alloc sample
        public void EachKindOfBake_GivesPcmOfItsRecipesLengthAndLevel(ProcSound s, double minSec, double maxSec, double loud, double sum)
        {
            bool exactLen = s == ProcSound.FireBed || s == ProcSound.MonsterDrone;
            int minLen = exactLen ? (int)(minSec * SR) : (int)(minSec * SR) + 1;
            int maxLen = exactLen ? (int)(maxSec * SR) : (int)(maxSec * SR) + 1;
            for (int v = 0; v < ProcSynth.VariantCount(s); v++)
            {
                ProcPcm p = ProcSynth.Bake(s, v, SR);
                Assert.InRange(p.Data.Length, minLen, maxLen);
                Assert.Equal(ProcSynth.IsLoop(s), p.Loop);
                float peak = 0f; double sq = 0;
                foreach (float x in p.Data)
                {
                    Assert.False(float.IsNaN(x) || float.IsInfinity(x), s + " v" + v + " has a non-finite sample");
                    peak = Math.Max(peak, Math.Abs(x));
                    sq += (double)x * x;
                }
                Assert.True(peak <= 1f, s + " v" + v + " exceeds full scale: " + peak);
                Assert.True(p.Gain >= 1f);
                Assert.True(Math.Sqrt(sq / p.Data.Length) > 1e-3, s + " v" + v + " is silent");
                Assert.InRange(peak * p.Gain, 0.1 * loud, 2.0 * sum);
            }
        }

        [Fact]
        public void FireBed_IsNormalizedTo90Percent_AndTheDrone_CarriesItsOverflowAsGain()
        {
            Assert.Equal(0.9f, ProcSynth.Bake(ProcSound.FireBed, 0, SR).Data.Max(Math.Abs), 4);
            ProcPcm drone = ProcSynth.Bake(ProcSound.MonsterDrone, 0, SR);
            Assert.Equal(1f, drone.Data.Max(Math.Abs), 4);   // scaled back to full scale ...
            Assert.True(drone.Gain > 1.5f);                   // ... with the two saws' excess kept for playback
        }

        [Fact]
        public void SameSoundAndVariant_BakesTheSameSamples_AndVariantsDiffer()
        {
            for (int i = 0; i < (int)ProcSound.Count; i++)
            {
                var s = (ProcSound)i;
                int n = ProcSynth.VariantCount(s);
                var first = new float[n][];
                for (int v = 0; v < n; v++)
                {
                    first[v] = ProcSynth.Bake(s, v, SR).Data;
                    Assert.Equal(first[v], ProcSynth.Bake(s, v, SR).Data);
                }
                for (int v = 1; v < n; v++)
                    Assert.False(first[v].SequenceEqual(first[0]), s + " variant " + v + " repeats variant 0");
            }
        }

        [Fact]
        public void ProcClipBank_TurnsEveryBakeIntoAClipHoldingThoseSamples()
        {
            var bank = new ProcClipBank();
            bank.BeginBake(SR);
            Pump(() => { bank.Poll(3); return bank.Ready; }, "main batch");
            bank.BakePads();
            Pump(() => { bank.Poll(3); return bank.At(ProcSound.PadNight, 3, out _) != null && bank.At(ProcSound.PadDay, 3, out _) != null; }, "pads");

            for (int i = 0; i < (int)ProcSound.Count; i++)
            {
                var s = (ProcSound)i;
                for (int v = 0; v < ProcSynth.VariantCount(s); v++)
                {
                    AudioClip clip = bank.At(s, v, out float gain);
                    Assert.NotNull(clip);
                    ProcPcm p = ProcSynth.Bake(s, v, SR);
                    Assert.Equal("proc_" + s + "_" + v, clip.name);
                    Assert.Equal(1, clip.channels);
                    Assert.Equal(SR, clip.frequency);
                    Assert.Equal(p.Data.Length, clip.samples);
                    Assert.Equal(p.Gain, gain);
                    var back = new float[clip.samples];
                    clip.GetData(back, 0);
                    Assert.Equal(p.Data, back);
                }
            }
            Assert.Null(bank.At(ProcSound.Footstep, 6, out _));   // past the last variant
        }

        internal static void Pump(Func<bool> done, string what, int timeoutMs = 60_000)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("bake did not finish: " + what);
                Thread.Sleep(2);
            }
        }
    }

    // AudioService as the menu and the game start it. It reads Settings (one global), so these
    // share the Settings collection and never run beside another test.
    [Collection("Settings")]
    public class AudioServiceTests : IDisposable
    {
        const float DT = 1f / 60f;
        AudioClip _click, _popup;

        public AudioServiceTests()
        {
            Settings.Init(null);    // defaults: unmuted, SFX 0.8, music 0.5
        }

        public void Dispose()
        {
            if (AudioService.Instance != null) UnityEngine.Object.DestroyImmediate(AudioService.Instance.gameObject);
            Resources.Add(AudioPaths.Path(ClipId.UiClick), null);
            Resources.Add(AudioPaths.Path(ClipId.Popup), null);
            Settings.Init(null);
        }

        /// <summary>Puts the two UI clips where FileClipBank looks for them (none ship).</summary>
        void ShipUiClips()
        {
            _click = AudioClip.Create("ui_click", 2205, 1, 44100, false);
            _popup = AudioClip.Create("Popup1", 4410, 1, 44100, false);
            Resources.Add(AudioPaths.Path(ClipId.UiClick), _click);
            Resources.Add(AudioPaths.Path(ClipId.Popup), _popup);
        }

        static AudioSource[] Playing(AudioService svc, Func<AudioClip, bool> which)
        {
            return svc.GetComponentsInChildren<AudioSource>().Where(a => a.isPlaying && a.clip != null && which(a.clip)).ToArray();
        }

        static AudioSource[] Playing(AudioService svc, AudioClip clip) { return Playing(svc, c => c == clip); }

        static AudioSource[] PlayingProc(AudioService svc, ProcSound s)
        {
            return Playing(svc, c => c.name.StartsWith("proc_" + s + "_", StringComparison.Ordinal));
        }

        /// <summary>Ticks with no game until every sound of the main batch is a clip.</summary>
        static void TickUntilBaked(AudioService svc, float zoom)
        {
            AudioBakeTests.Pump(() => { svc.Tick(null, DT, 0f, 0f, zoom); return svc.Diagnostics().ProcReady; }, "service");
        }

        static Sim.Sim NewSim()
        {
            SimDefs.SeedRandom(77);
            var sim = new Sim.Sim(77);
            sim.Update(0.1f);
            return sim;
        }

        [Fact]
        public void Ensure_ThenPlayUi_SetsAPooledSourcePlayingTheUiClip()
        {
            ShipUiClips();
            var svc = AudioService.Ensure();
            Assert.Same(svc, AudioService.Ensure());
            svc.Tick(null, DT, 0f, 0f, 1f);    // the file bank's requests complete

            AudioService.PlayUi(UiSfx.Click);
            var src = Assert.Single(Playing(svc, _click));
            // 0.5 of the UI bus: SFX volume 0.8 times the unmuted master 0.65.
            Assert.Equal(0.5f * 0.8f * 0.65f, src.volume, 3);
            Assert.Equal(0f, src.spatialBlend);

            AudioService.PlayUi(UiSfx.Open);         // an opening cue plays the popup
            Assert.Single(Playing(svc, _popup));
        }

        [Fact]
        public void MutingThroughSettings_SilencesUiAndFadesTheMaster()
        {
            ShipUiClips();
            var svc = AudioService.Ensure();
            svc.Tick(null, DT, 0f, 0f, 1f);

            Settings.SetMute(true);
            Assert.True(svc.IsMuted);
            AudioService.PlayUi(UiSfx.Click);
            Assert.Empty(Playing(svc, _click));
            for (int i = 0; i < 60; i++) svc.TickIdle(DT);
            Assert.True(svc.Diagnostics().Master < 1e-3f);

            Assert.False(svc.ToggleMute());           // the service's switch writes Settings back
            Assert.False(Settings.Current.Mute);
            for (int i = 0; i < 60; i++) svc.TickIdle(DT);
            Assert.Equal(0.65f, svc.Diagnostics().Master, 2);
            AudioService.PlayUi(UiSfx.Click);
            Assert.Single(Playing(svc, _click));
        }

        [Theory]
        [InlineData(SfxType.Gather, "wood", ProcSound.GatherWood)]
        [InlineData(SfxType.Fell, "stone", ProcSound.FellStone)]
        [InlineData(SfxType.Build, "metal", ProcSound.BuildMetal)]
        [InlineData(SfxType.Fence, "stone", ProcSound.FenceStone)]
        public void SimSoundEvent_PlaysItsBakedSound(SfxType type, string kind, ProcSound expected)
        {
            var svc = AudioService.Ensure();
            TickUntilBaked(svc, 4f);                    // zoomed fully out: world sounds are audible
            var e = new SfxEvent { Type = type, Kind = kind };
            Events.Emit(ref e);
            Assert.Single(PlayingProc(svc, expected));
        }

        [Fact]
        public void SimSoundEvent_IsDroppedWhenZoomedIn_OrFarFromTheCamera()
        {
            var svc = AudioService.Ensure();
            TickUntilBaked(svc, 0.5f);                  // zoomed in: the SFX gate is closed
            var e = new SfxEvent { Type = SfxType.Gather, Kind = "wood" };
            Events.Emit(ref e);
            Assert.Empty(PlayingProc(svc, ProcSound.GatherWood));

            svc.Tick(null, DT, 10f, 10f, 4f);
            var far = new SfxEvent { Type = SfxType.Gather, Kind = "wood", X = 10f + 16f, Y = 10f, HasPos = true };
            Events.Emit(ref far);
            Assert.Empty(PlayingProc(svc, ProcSound.GatherWood));
            var near = new SfxEvent { Type = SfxType.Gather, Kind = "wood", X = 11f, Y = 10f, HasPos = true };
            Events.Emit(ref near);
            Assert.Single(PlayingProc(svc, ProcSound.GatherWood));
        }

        [Fact]
        public void Tick_PlaysAFootstepPerStride_ButNotForATeleport_NorWhileMuted()
        {
            var svc = AudioService.Ensure();
            TickUntilBaked(svc, 1f);
            var sim = NewSim();
            var p = sim.Player;
            svc.Tick(sim, DT, p.X, p.Y, 1f);

            p.X += 2f;                                  // 2 tiles in a tick is a teleport
            svc.Tick(sim, DT, p.X, p.Y, 1f);
            Assert.Empty(PlayingProc(svc, ProcSound.Footstep));

            p.X += 0.5f;                                // one stride
            svc.Tick(sim, DT, p.X, p.Y, 1f);
            Assert.Single(PlayingProc(svc, ProcSound.Footstep));

            Settings.SetMute(true);
            foreach (var a in svc.GetComponentsInChildren<AudioSource>()) a.Stop();
            p.X += 0.5f;
            svc.Tick(sim, DT, p.X, p.Y, 1f);
            Assert.Empty(PlayingProc(svc, ProcSound.Footstep));
        }

        [Fact]
        public void WithNoTracksShipped_MusicPlaysTheBakedPadOfThePhase()
        {
            var svc = AudioService.Ensure();
            TickUntilBaked(svc, 1f);
            var sim = NewSim();
            var pad = sim.Time.CurrentPhase == Phase.Night ? ProcSound.PadNight : ProcSound.PadDay;
            // The pads bake after the file bank finds no track; a chord is tried every 6.5-10 s.
            AudioBakeTests.Pump(() => { svc.Tick(sim, 0.1f, sim.Player.X, sim.Player.Y, 1f); return PlayingProc(svc, pad).Length > 0; }, "pad");
            var src = Assert.Single(PlayingProc(svc, pad));
            Assert.True(src.volume > 0f);
            Assert.Equal(BgmTrack.None, svc.Diagnostics().Bgm);
        }

        [Fact]
        public void WithTracksShipped_TheDayStartsWithTheFirstDayTrack()
        {
            var day0 = AudioClip.Create("The Quiet Meadow", 44100, 1, 44100, false);
            Resources.Add(AudioPaths.Path(BgmTrack.Day0), day0);
            try
            {
                var svc = AudioService.Ensure();
                var sim = NewSim();
                Assert.NotEqual(Phase.Night, sim.Time.CurrentPhase);
                svc.Tick(sim, DT, sim.Player.X, sim.Player.Y, 1f);    // the file bank finds the track
                svc.Tick(sim, DT, sim.Player.X, sim.Player.Y, 1f);

                Assert.Equal(BgmTrack.Day0, svc.Diagnostics().Bgm);
                Assert.Single(Playing(svc, day0));
            }
            finally { Resources.Add(AudioPaths.Path(BgmTrack.Day0), null); }
        }
    }
}

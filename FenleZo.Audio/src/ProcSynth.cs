/*
 * Synthesizes every procedural sound into a mono float buffer at a given sample rate. Bake seeds a
 * Mulberry32 from the sound and variant, so the same pair always produces the same samples. Most
 * sounds mix short oscillator blips and filtered bursts read from a shared noise table into a
 * buffer sized for that sound, while pads and the monster drone are built by their own helpers.
 * Every path ends in Compensate, which keeps samples within full scale and hands any excess back
 * as Gain. VariantCount, IsLoop and OverrideKey are the tables the banks use for storage sizes,
 * looping and disk replacements.
 */
using System;
using FenleZo.Core;

namespace FenleZo.Audio
{
    // Baked PCM for every procedurally synthesized sound.
    public static class ProcSynth
    {
        static float[] _noise;
        const double NOISE_SEC = 1.0;

        public static int VariantCount(ProcSound s)
        {
            switch (s)
            {
                // Four pad variants, one per chord in each chord table; BakePad wraps with variant
                // modulo the table length.
                case ProcSound.PadDay: case ProcSound.PadNight:   return 4;
                case ProcSound.FenceWood: case ProcSound.FenceStone:
                case ProcSound.FenceMetal:
                case ProcSound.RollWood: case ProcSound.RollStone:
                case ProcSound.RollMetal:
                case ProcSound.Footstep:
                case ProcSound.Bird: case ProcSound.Cricket: case ProcSound.Owl:
                case ProcSound.Crackle: case ProcSound.Growl:
                case ProcSound.Clash:                             return 6;
                // Everything not listed, including FireBed and MonsterDrone, has a single variant.
                default:                                          return 1;
            }
        }

        public static bool IsLoop(ProcSound s)
        {
            // These are the two sounds baked with Loop set.
            return s == ProcSound.FireBed || s == ProcSound.MonsterDrone;
        }

        // Which disk file may replace which synthesized sound.
        public static string OverrideKey(ProcSound s)
        {
            switch (s)
            {
                case ProcSound.FellWood: return "fell_wood";
                case ProcSound.FellStone: return "fell_stone";
                case ProcSound.GatherWood: return "gather_wood";
                case ProcSound.GatherOre: return "gather_ore";
                case ProcSound.GatherStone: return "gather_stone";
                case ProcSound.BuildWood: return "build_wood";
                case ProcSound.BuildStone: return "build_stone";
                case ProcSound.BuildMetal: return "build_metal";
                case ProcSound.FenceWood: return "fence_wood";
                case ProcSound.FenceStone: return "fence_stone";
                case ProcSound.FenceMetal: return "fence_metal";
                case ProcSound.Footstep: return "footstep";
                case ProcSound.Bird: return "bird";
                case ProcSound.Cricket: return "cricket";
                case ProcSound.Owl: return "owl";
                case ProcSound.PadDay: return "bgm_day";
                case ProcSound.PadNight: return "bgm_night";
                // A null key marks a sound with no replacement file.
                default: return null;
            }
        }

        // Per-sound constant, so reordering the switch below cannot change any clip. The
        // multiply keeps nearby variant indices uncorrelated as well as nearby sound ids.
        public static uint SeedOf(ProcSound s, int variant)
        {
            // Example: variants 0 and 1 of the same sound differ by 104729 in the seed.
            return 0x9E3779B1u + (uint)s * 7919u + (uint)(variant * 104729);
        }

        static float[] Noise(int sr)
        {
            // Rebuilt whenever the sample rate changes the one-second length, with a fixed seed so
            // the table is identical for equal rates.
            if (_noise == null || _noise.Length != (int)(NOISE_SEC * sr))
                _noise = WebAudioDsp.MakeNoise((int)(NOISE_SEC * sr), 0xC0FFEEu);
            return _noise;
        }

        /// <summary>
        /// Drops both caches so the next Bake rebuilds them.
        /// </summary>
        public static void Reset()
        {
            _noise = null;
            WebAudioDsp.ClearTableCache();
        }

        static float[] Alloc(double seconds, int sr)
        {
            // One extra sample covers the truncated tail, and the floor of one keeps zero or
            // negative durations from giving an empty buffer. 0.38 s at 48000 Hz gives 18241
            // samples.
            return new float[Math.Max(1, (int)(seconds * sr) + 1)];
        }

        static int NoiseOff(int variant, int len)
        {
            // Each variant starts reading the shared noise at a different place. The long multiply
            // cannot overflow; for example, variant 3 with 48000 samples starts at 23757.
            return (int)(variant * 7919L % len);
        }

        public static ProcPcm Bake(ProcSound s, int variant, int sr)
        {
            // Fixed seed per sound and variant, so all random choices below repeat exactly on
            // every bake.
            var rng = new Mulberry32(SeedOf(s, variant));
            float[] noise = Noise(sr);
            int nOff = NoiseOff(variant, noise.Length);

            var p = new ProcPcm();
            switch (s)
            {
                case ProcSound.FellWood:
                {
                    float[] o = Alloc(0.38, sr);
                    WebAudioDsp.NoiseHit(o, sr, 0.22, BiquadType.Highpass, 1500, 0.7, 0.16, 0, noise, nOff);
                    WebAudioDsp.Blip(o, sr, 150, 0.16, OscType.Triangle, 0.18, 0.18, 80);
                    // This second burst reads the noise 977 samples further on than the first.
                    WebAudioDsp.NoiseHit(o, sr, 0.14, BiquadType.Lowpass, 320, 1, 0.2, 0.2, noise, nOff + 977);
                    p.Data = o; break;
                }
                case ProcSound.FellStone:
                {
                    float[] o = Alloc(0.24, sr);
                    WebAudioDsp.Blip(o, sr, 90, 0.22, OscType.Sine, 0.22, 0, 55);
                    WebAudioDsp.NoiseHit(o, sr, 0.16, BiquadType.Lowpass, 700, 1, 0.2, 0, noise, nOff);
                    p.Data = o; break;
                }
                case ProcSound.GatherWood:
                {
                    float[] o = Alloc(0.15, sr);
                    WebAudioDsp.Blip(o, sr, 96, 0.13, OscType.Sine, 0.26, 0, 0);
                    WebAudioDsp.NoiseHit(o, sr, 0.07, BiquadType.Lowpass, 700, 1, 0.16, 0, noise, nOff);
                    p.Data = o; break;
                }
                case ProcSound.GatherOre:
                {
                    float[] o = Alloc(0.24, sr);
                    WebAudioDsp.Blip(o, sr, 1380, 0.22, OscType.Triangle, 0.14, 0, 0);
                    WebAudioDsp.Blip(o, sr, 2080, 0.18, OscType.Sine, 0.09, 0.005, 0);
                    WebAudioDsp.NoiseHit(o, sr, 0.04, BiquadType.Highpass, 2600, 1, 0.1, 0, noise, nOff);
                    p.Data = o; break;
                }
                case ProcSound.GatherStone:
                {
                    float[] o = Alloc(0.1, sr);
                    WebAudioDsp.Blip(o, sr, 240, 0.08, OscType.Triangle, 0.2, 0, 0);
                    WebAudioDsp.NoiseHit(o, sr, 0.05, BiquadType.Highpass, 2200, 0.8, 0.14, 0, noise, nOff);
                    p.Data = o; break;
                }
                case ProcSound.BuildMetal:
                {
                    float[] o = Alloc(0.24, sr);
                    WebAudioDsp.NoiseHit(o, sr, 0.09, BiquadType.Bandpass, 3000, 2, 0.16, 0, noise, nOff);
                    WebAudioDsp.Blip(o, sr, 880, 0.22, OscType.Sine, 0.12, 0, 0);
                    p.Data = o; break;
                }
                case ProcSound.BuildStone:
                {
                    float[] o = Alloc(0.22, sr);
                    WebAudioDsp.Blip(o, sr, 74, 0.2, OscType.Sine, 0.28, 0, 0);
                    WebAudioDsp.NoiseHit(o, sr, 0.11, BiquadType.Lowpass, 520, 1, 0.2, 0, noise, nOff);
                    p.Data = o; break;
                }
                case ProcSound.BuildWood:
                {
                    float[] o = Alloc(0.18, sr);
                    WebAudioDsp.Blip(o, sr, 130, 0.16, OscType.Triangle, 0.24, 0, 0);
                    WebAudioDsp.NoiseHit(o, sr, 0.08, BiquadType.Lowpass, 900, 1, 0.15, 0, noise, nOff);
                    WebAudioDsp.Blip(o, sr, 150, 0.1, OscType.Sine, 0.12, 0.05, 0);
                    p.Data = o; break;
                }
                case ProcSound.FenceWood:
                {
                    // Two or three knocks.
                    int hits = 2 + (rng.NextDouble() < 0.5 ? 1 : 0);
                    // Three knocks give 3 × 0.045 + 0.07 = 0.205 s, which covers the last one
                    // starting at 0.09 s and lasting 0.05 s.
                    float[] o = Alloc(hits * 0.045 + 0.07, sr);
                    for (int k = 0; k < hits; k++)
                    {
                        double f = 170 + rng.NextDouble() * 110;
                        // Each knock is quieter: level arguments 0.13, 0.11 and 0.09 for k = 0, 1,
                        // 2.
                        WebAudioDsp.Blip(o, sr, f, 0.05, OscType.Triangle, 0.13 - k * 0.02, k * 0.045, 0);
                    }
                    WebAudioDsp.NoiseHit(o, sr, 0.05, BiquadType.Lowpass, 1100, 1, 0.07, 0, noise, nOff);
                    p.Data = o; break;
                }
                case ProcSound.FenceStone:
                {
                    float[] o = Alloc(0.09, sr);
                    WebAudioDsp.NoiseHit(o, sr, 0.05, BiquadType.Highpass, 2400, 1.2, 0.17, 0, noise, nOff);
                    WebAudioDsp.Blip(o, sr, 900 + rng.NextDouble() * 250, 0.06, OscType.Triangle, 0.12, 0, 0);
                    p.Data = o; break;
                }
                case ProcSound.FenceMetal:
                {
                    float[] o = Alloc(0.15, sr);
                    WebAudioDsp.NoiseHit(o, sr, 0.06, BiquadType.Bandpass, 3600, 3, 0.13, 0, noise, nOff);
                    WebAudioDsp.Blip(o, sr, 1500 + rng.NextDouble() * 400, 0.12, OscType.Sine, 0.1, 0, 0);
                    p.Data = o; break;
                }
                case ProcSound.RollWood:
                {
                    float[] o = Alloc(0.07, sr);
                    WebAudioDsp.Blip(o, sr, 150 + rng.NextDouble() * 120, 0.04, OscType.Triangle, 0.07, 0, 0);
                    WebAudioDsp.NoiseHit(o, sr, 0.03, BiquadType.Lowpass, 900, 1, 0.035, 0, noise, nOff);
                    p.Data = o; break;
                }
                case ProcSound.RollStone:
                {
                    float[] o = Alloc(0.06, sr);
                    WebAudioDsp.NoiseHit(o, sr, 0.035, BiquadType.Highpass, 2200 + rng.NextDouble() * 600, 1.4, 0.06, 0, noise, nOff);
                    p.Data = o; break;
                }
                case ProcSound.RollMetal:
                {
                    float[] o = Alloc(0.08, sr);
                    WebAudioDsp.Blip(o, sr, 1400 + rng.NextDouble() * 500, 0.05, OscType.Sine, 0.045, 0, 0);
                    p.Data = o; break;
                }
                case ProcSound.Footstep:
                {
                    double gn = 0.09 + 0.03 * rng.NextDouble();
                    double fc = 480 + 160 * rng.NextDouble();
                    float[] o = Alloc(0.09, sr);
                    WebAudioDsp.NoiseHit(o, sr, 0.07, BiquadType.Lowpass, fc, 0.7, gn, 0, noise, nOff);
                    p.Data = o; break;
                }
                case ProcSound.Bird:
                {
                    double fb = 2400 + rng.NextDouble() * 900;
                    // With draws in [0, 1) this gives 2 to 4 chirps.
                    int chirps = 2 + (int)(rng.NextDouble() * 3);
                    // Sized for the widest spacing. Chirp k starts at most 0.15k s, so with 4
                    // chirps the last begins by 0.45 s and its 0.1 s blip ends inside 0.58 s.
                    float[] o = Alloc((chirps - 1) * 0.15 + 0.13, sr);
                    for (int k = 0; k < chirps; k++)
                    {
                        // Each chirp lands between 0.95 and 1.13 times the base pitch, and its
                        // final argument is 1.12 to 1.24 times that.
                        double f = fb * (1 + (rng.NextDouble() * 0.18 - 0.05));
                        double at = k * (0.09 + rng.NextDouble() * 0.06);
                        double end = f * (1.12 + rng.NextDouble() * 0.12);
                        WebAudioDsp.Blip(o, sr, f, 0.1, OscType.Sine, 0.07, at, end);
                    }
                    p.Data = o; break;
                }
                case ProcSound.Cricket:
                {
                    double fb = 4400 + rng.NextDouble() * 500;
                    int n = 3 + (int)(rng.NextDouble() * 3);
                    // Pulses sit 0.05 s apart. 5 pulses get 0.25 s, and the last 0.028 s pulse
                    // starts at 0.2 s.
                    float[] o = Alloc((n - 1) * 0.05 + 0.05, sr);
                    for (int k = 0; k < n; k++) WebAudioDsp.Blip(o, sr, fb, 0.028, OscType.Sine, 0.05, k * 0.05, 0);
                    p.Data = o; break;
                }
                case ProcSound.Owl:
                {
                    float[] o = Alloc(1.0, sr);
                    for (int j = 0; j < 2; j++)
                    {
                        double f = 350 + rng.NextDouble() * 40;
                        // Two hoots start at 0 and 0.55 s with 0.42 s length each, so the second
                        // ends at 0.97 s, inside the one-second buffer.
                        WebAudioDsp.Blip(o, sr, f, 0.42, OscType.Sine, 0.12, j * 0.55, f * 0.92);
                    }
                    p.Data = o; break;
                }
                case ProcSound.Crackle:
                {
                    double jam = 0.05 + rng.NextDouble() * 0.06;
                    double dur = 0.03 + rng.NextDouble() * 0.03;
                    double fc = 1700 + rng.NextDouble() * 1500;
                    // About three crackles in ten also get a low wooden tone at 70 percent of the
                    // burst level.
                    bool wood = rng.NextDouble() < 0.3;
                    double chirp = 110 + rng.NextDouble() * 90;
                    float[] o = Alloc(0.09, sr);
                    WebAudioDsp.NoiseHit(o, sr, dur, BiquadType.Bandpass, fc, 1.2, jam, 0, noise, nOff);
                    if (wood) WebAudioDsp.Blip(o, sr, chirp, 0.05, OscType.Triangle, jam * 0.7, 0, 0);
                    p.Data = o; break;
                }
                case ProcSound.Growl:
                {
                    double f = 70 + rng.NextDouble() * 50;
                    double gain = 0.1 + rng.NextDouble() * 0.06;
                    double dur = 0.34 + rng.NextDouble() * 0.2;
                    // 0.05 s of room past the growl, which runs 0.34 to 0.54 s.
                    float[] o = Alloc(dur + 0.05, sr);
                    WebAudioDsp.Blip(o, sr, f, dur, OscType.Sawtooth, gain, 0, f * 0.6);
                    WebAudioDsp.NoiseHit(o, sr, 0.18, BiquadType.Lowpass, 600, 0.8, gain * 0.5, 0, noise, nOff);
                    p.Data = o; break;
                }
                case ProcSound.Clash:
                {
                    double gain = 0.07 + rng.NextDouble() * 0.05;
                    double fc = 2600 + rng.NextDouble() * 1600;
                    double tone = 700 + rng.NextDouble() * 600;
                    float[] o = Alloc(0.11, sr);
                    WebAudioDsp.NoiseHit(o, sr, 0.05, BiquadType.Bandpass, fc, 2.5, gain, 0, noise, nOff);
                    WebAudioDsp.Blip(o, sr, tone, 0.08, OscType.Triangle, gain * 0.6, 0, 0);
                    p.Data = o; break;
                }
                case ProcSound.PadDay: case ProcSound.PadNight:
                {
                    // Pads return directly, because BakePad applies its own Compensate.
                    return BakePad(s == ProcSound.PadNight, variant, sr);
                }
                case ProcSound.FireBed:
                {
                    float[] raw = WebAudioDsp.MakeNoise((int)(3.0 * sr), 0xF12EBEDu);
                    WebAudioDsp.FilterInPlace(raw, BiquadType.Lowpass, 440, 0.4, sr);
                    float[] o = WebAudioDsp.MakeSeamlessLoop(raw, sr, 0.25);
                    // Normalizing to 0.9 keeps the peak under full scale, so Compensate leaves
                    // Gain at 1.
                    WebAudioDsp.NormalizePeak(o, 0.9f);
                    p.Data = o; p.Loop = true; break;
                }
                case ProcSound.MonsterDrone:
                    return BakeDrone(sr);
            }
            // Any sound without a case gets one silent sample instead of a null buffer.
            if (p.Data == null) p.Data = new float[1];
            Compensate(p);
            return p;
        }

        // Makeup gain by construction: if a bake summed past full scale it is scaled back
        // down and the difference carried as `Gain`. The factor is 1 for every clip that
        // stays within full scale.
        static void Compensate(ProcPcm p)
        {
            float peak = 0f;
            float[] d = p.Data;
            for (int i = 0; i < d.Length; i++)
            {
                float a = d[i] < 0 ? -d[i] : d[i];
                if (a > peak) peak = a;
            }
            // Example: a peak of 1.6 scales every sample by 0.625 and sets Gain to 1.6. Silent or
            // quiet buffers keep Gain 1.
            if (peak <= 1f) return;
            float s = 1f / peak;
            for (int i = 0; i < d.Length; i++) d[i] *= s;
            p.Gain = peak;
        }

        /// <summary>
        /// Chords as semitone offsets from the pad's base frequency, one per variant.
        /// </summary>
        static readonly int[][] CHORDS_DAY =
            { new[] { 0, 4, 7 }, new[] { 5, 9, 12 }, new[] { 7, 11, 14 }, new[] { 2, 5, 9 } };
        static readonly int[][] CHORDS_NIGHT =
            { new[] { 0, 3, 7 }, new[] { -2, 3, 5 }, new[] { -4, 0, 3 }, new[] { -5, 2, 7 } };

        static ProcPcm BakePad(bool night, int variant, int sr)
        {
            double baseFreq = night ? 174.6 : 220.0;
            int[][] set = night ? CHORDS_NIGHT : CHORDS_DAY;
            int[] notes = set[variant % set.Length];
            double gain = night ? 0.05 : 0.06;
            int n = (int)(7.699999999999999 * sr) + 1;
            float[] o = new float[n];
            foreach (int semi in notes)
            {
                // Equal temperament: semitone 7 over the 220 Hz day base gives 220 × 2^(7/12) ≈
                // 329.6 Hz.
                double f = baseFreq * Math.Pow(2, semi / 12.0);
                WebAudioDsp.OscConst(o, sr, f, -4, OscType.Triangle, 1, 0, n);
                WebAudioDsp.OscConst(o, sr, f, 5, OscType.Triangle, 1, 0, n);
            }
            WebAudioDsp.FilterInPlace(o, BiquadType.Lowpass, night ? 900 : 1400, 0.30, sr);
            double step = 1.0 / sr;
            for (int i = 0; i < n; i++)
                o[i] = (float)(o[i] * WebAudioDsp.PadEnv(i * step, 2.2, 2.4, 3, gain));
            var p = new ProcPcm { Data = o };
            Compensate(p);
            return p;
        }

        static ProcPcm BakeDrone(int sr)
        {
            // Both frequencies are rounded to a multiple of a quarter hertz so that each
            // completes whole cycles within the four-second loop.
            const double g = 0.25;
            // Example: 57 × 2^(-1/200) ≈ 56.80 Hz rounds to 56.75 Hz, which is 227 whole cycles in
            // 4 s. The second note gives 86.35 Hz, rounded to 86.25 Hz, which is 345 cycles.
            double a = Math.Round(57.0 * Math.Pow(2, -1 / 200.0) / g) * g;
            double b = Math.Round(86.0 * Math.Pow(2, 0.005833333333333334) / g) * g;
            int n = (int)(4.0 * sr);
            float[] o = new float[n];
            WebAudioDsp.OscConst(o, sr, a, 0, OscType.Sawtooth, 1, 0, n);
            WebAudioDsp.OscConst(o, sr, b, 0, OscType.Sawtooth, 1, 0, n);
            var lp = WebAudioDsp.MakeBiquad(BiquadType.Lowpass, 280, 0.6, sr);
            // A first pass feeds the whole buffer through the filter without keeping the output.
            // The written pass then starts from the filter state reached at the buffer's end, so
            // the loop's end and start join without a filter start-up transient.
            for (int i = 0; i < n; i++) lp.Process(o[i]);
            for (int i = 0; i < n; i++) o[i] = (float)lp.Process(o[i]);
            var p = new ProcPcm { Data = o, Loop = true };
            Compensate(p);
            return p;
        }
    }
}

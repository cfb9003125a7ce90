using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Audio
{
    public enum OscType { Sine, Triangle, Sawtooth }

    public enum BiquadType { Lowpass, Highpass, Bandpass }

    /// <summary>
    /// WebAudio-equivalent DSP shared by the procedural SFX synth and the
    /// ambient loop generators. Pure math, no Unity deps: render functions fill float
    /// buffers and the playback layer wraps them into AudioClips.
    ///
    /// Faithful to WebAudio's nodes:
    ///  - PeriodicWave: band-limited harmonic tables, linear-interpolated
    ///    (OscillatorNode with a custom PeriodicWave).
    ///  - BiquadFilterNode: RBJ cookbook coefficients, direct form I.
    ///  - One-pole exponential ramps = setTargetAtTime (ApproachTarget).
    /// </summary>
    public static class WebAudioDsp
    {
        public struct Biquad
        {
            public double B0, B1, B2, A1, A2;
            public double X1, X2, Y1, Y2;
            public double Process(double x)
            {
                double y = B0 * x + B1 * X1 + B2 * X2 - A1 * Y1 - A2 * Y2;
                X2 = X1; X1 = x; Y2 = Y1; Y1 = y;
                return y;
            }
        }

        public const int SR = 44100;
        /// <summary>Silence floor the blip envelope decays to.</summary>
        public const float BLIP_FLOOR = 0.0008f;
        /// <summary>Noise-hit silence floor.</summary>
        public const float NOISE_FLOOR = 0.0006f;
        /// <summary>Noise-hit linear attack (0.004 s).</summary>
        public const float NOISE_ATTACK = 0.004f;
        public const int TABLE_LEN = 4096;

        // ---- PeriodicWave tables (cached: one per (type, partial count)) ----
        // Concurrent: the bake tasks (main batch and pads) build tables at the same time.
        private static readonly ConcurrentDictionary<int, float[]> _tables =
            new ConcurrentDictionary<int, float[]>(4, 16);

        public static void ClearTableCache() { _tables.Clear(); }

        public static int PartialsFor(double freq, int sr)
        {
            if (freq <= 0) return 1;
            // Partial count is the number of harmonics below Nyquist, clamped to 1..512; e.g. 440
            // Hz at 44100 gives (int)(22050/440) = 50. A non-positive frequency yields 1.
            int p = (int)(sr * 0.5 / freq);
            if (p < 1) p = 1;
            if (p > 512) p = 512;
            return p;
        }

        /// <summary>Normalized single-cycle band-limited waveform.
        /// Last sample repeats index 0.</summary>
        public static float[] Table(OscType type, int partials)
        {
            // Cache key packs the wave type above bit 16 and the partial count below, which stays
            // unique while partials fit in 16 bits (PartialsFor caps them at 512).
            int key = ((int)type << 16) | partials;
            float[] t;
            if (_tables.TryGetValue(key, out t)) return t;
            t = BuildTable(type, partials);
            _tables[key] = t;
            return t;
        }

        private static float[] BuildTable(OscType type, int partials)
        {
            // One extra slot so the interpolating readers can fetch tbl[i0 + 1] at i0 = TABLE_LEN
            // - 1 without wrapping.
            var t = new float[TABLE_LEN + 1];
            double w = 2.0 * Math.PI / TABLE_LEN;
            for (int i = 0; i < TABLE_LEN; i++)
            {
                double ph = i * w;
                double s;
                if (type == OscType.Sine)
                {
                    s = Math.Sin(ph);
                }
                else if (type == OscType.Sawtooth)
                {
                    s = 0;
                    for (int k = 1; k <= partials; k++) s += Math.Sin(k * ph) / k;
                    s *= -2.0 / Math.PI;                 // descending like a saw
                }
                else // Triangle
                {
                    s = 0;
                    // Only odd harmonics, with alternating sign and 1/n^2 falloff; the 8/pi^2
                    // factor brings the peak to about 1.
                    for (int n = 1; n <= partials; n += 2)
                    {
                        int halfBelow = (n - 1) / 2;
                        double sign = (halfBelow & 1) == 0 ? 1.0 : -1.0;
                        s += sign * Math.Sin(n * ph) / (n * n);
                    }
                    s *= 8.0 / (Math.PI * Math.PI);
                }
                t[i] = (float)s;
            }
            // Guard sample equal to index 0 keeps interpolation across the cycle boundary
            // continuous.
            t[TABLE_LEN] = t[0];
            return t;
        }

        // ---- envelopes ----

        /// <summary>Blip gain at time u:
        /// linear to vol over min(0.012, dur*0.3), then exp to the 0.0008 floor by dur.</summary>
        public static double BlipEnv(double u, double dur, double vol)
        {
            if (u <= 0) return 0;
            // Attack is 12 ms, or 30% of a short blip; e.g. dur 0.02 gives a 6 ms attack.
            double peak = Math.Min(0.012, dur * 0.3);
            if (u < peak) return vol * (u / peak);                 // linear from ~0
            if (u >= dur) return BLIP_FLOOR;
            // Decay multiplies vol by ratio^fraction, so it reaches exactly BLIP_FLOOR at u = dur.
            // A zero vol makes this ratio infinite.
            double ratio = BLIP_FLOOR / vol;
            return vol * Math.Pow(ratio, (u - peak) / (dur - peak));
        }

        /// <summary>Noise-hit gain: linear 0.004 attack then exp to 0.0006 by dur.</summary>
        public static double NoiseEnv(double u, double dur, double vol)
        {
            if (u <= 0) return 0;
            double peak = NOISE_ATTACK;
            // Keeps the decay span positive when the hit is shorter than the fixed attack.
            if (peak >= dur) peak = dur * 0.5;
            if (u < peak) return vol * (u / peak);
            if (u >= dur) return NOISE_FLOOR;
            double ratio = NOISE_FLOOR / vol;
            return vol * Math.Pow(ratio, (u - peak) / (dur - peak));
        }

        /// <summary>Pad/drone loop gain at local time u:
        /// linear swell to 'swell' over attack, hold, then exp fade to 0.0006 by end.</summary>
        public static double PadEnv(double u, double attack, double hold, double release, double swell)
        {
            if (u <= 0) return 0;
            if (u < attack) return swell * (u / attack);
            double holdEnd = attack + hold;
            if (u < holdEnd) return swell;
            double end = holdEnd + release;
            // Past the release the envelope holds at the floor instead of dropping to zero,
            // matching the exponential end value.
            if (u >= end) return 0.0006;
            double ratio = 0.0006 / swell;
            return swell * Math.Pow(ratio, (u - holdEnd) / release);
        }

        /// <summary>One-pole ramp toward target (setTargetAtTime as a one-pole filter).
        /// timeConstant&lt;=0 snaps.</summary>
        public static float ApproachTarget(float cur, float target, float timeConstant, float dt)
        {
            if (timeConstant <= 0f) return target;
            // Per-step factor exp(-dt/tau); e.g. dt equal to tau covers about 63% of the remaining
            // distance.
            double a = Math.Exp(-(double)dt / timeConstant);
            return (float)(target + (cur - target) * a);
        }

        /// <summary>RBJ biquad coefficients, WebAudio param semantics
        /// (freq normalized to Nyquist, q = resonance in dB for Lowpass/Highpass).</summary>
        public static Biquad MakeBiquad(BiquadType type, double freq, double q, int sr)
        {
            double nyq = sr * 0.5;
            double w = freq / nyq;
            // Frequency is clamped to 0..Nyquist before taking the angle.
            if (w < 0) w = 0; else if (w > 1) w = 1;
            double ang = Math.PI * w;
            double cos = Math.Cos(ang), sin = Math.Sin(ang);
            double b0, b1, b2, a0, a1, a2;
            if (type == BiquadType.Highpass)
            {
                // For Lowpass and Highpass q is read in dB, so Q = 10^(q/20); q = 0 gives Q = 1.
                double alpha = sin / (2.0 * Math.Pow(10.0, q / 20.0));
                b0 = (1 + cos) * 0.5; b1 = -(1 + cos); b2 = (1 + cos) * 0.5;
                a0 = 1 + alpha; a1 = -2 * cos; a2 = 1 - alpha;
            }
            else if (type == BiquadType.Bandpass)
            {
                // Bandpass takes q as a plain Q, and a non-positive value is lifted to keep alpha
                // finite.
                if (q <= 0) q = 0.0001;
                double alpha = sin / (2.0 * q);
                b0 = alpha; b1 = 0; b2 = -alpha;
                a0 = 1 + alpha; a1 = -2 * cos; a2 = 1 - alpha;
            }
            else // Lowpass
            {
                double alpha = sin / (2.0 * Math.Pow(10.0, q / 20.0));
                b0 = (1 - cos) * 0.5; b1 = 1 - cos; b2 = (1 - cos) * 0.5;
                a0 = 1 + alpha; a1 = -2 * cos; a2 = 1 - alpha;
            }
            Biquad bq = default;
            // Everything is divided by a0 so that Process can use a leading denominator of 1.
            bq.B0 = b0 / a0; bq.B1 = b1 / a0; bq.B2 = b2 / a0;
            bq.A1 = a1 / a0; bq.A2 = a2 / a0;
            return bq;
        }

        // ---- synthBlip: ONE OscillatorNode.start(at) .. stop(at+dur+0.02) through
        // one GainNode. Oscillator phase runs continuously from local t=0 (engine
        // time only shifts the start), so the whole blip renders locally at t=0. ----
        public static void Blip(float[] buf, int sr, double freq, double dur,
            OscType type, double vol, double at = 0, double sweepTo = 0)
        {
            int start = (int)(at * sr);
            // Renders 20 ms past dur so the tail at the floor level is still written, matching
            // stop(at+dur+0.02).
            int len = (int)((dur + 0.02) * sr);
            if (start < 0) start = 0;
            if (start >= buf.Length) return;
            // Rendering is clipped at the buffer end; a start past the end writes nothing.
            if (start + len > buf.Length) len = buf.Length - start;

            bool sweep = sweepTo > 0;
            // Partials are chosen for the higher end of a sweep so it stays below Nyquist across
            // the whole sweep.
            int parts = PartialsFor(sweep ? Math.Max(freq, sweepTo) : freq, sr);
            float[] tbl = type == OscType.Sine ? null : Table(type, parts);
            double phase = 0, inv = 1.0 / sr;
            double lk = sweep ? Math.Log(sweepTo / freq) : 0;
            for (int i = 0; i < len; i++)
            {
                double t = i * inv;
                double f = freq;
                if (sweep)
                {
                    // exponentialRampToValueAtTime(sweepTo, t0+dur) after SetValueAtTime
                    f = freq * Math.Exp(lk * (t >= dur ? 1.0 : t / dur));
                }
                double osc;
                if (tbl == null)
                {
                    osc = Math.Sin(phase * 2.0 * Math.PI);
                }
                else
                {
                    double fidx = phase * TABLE_LEN;
                    int i0 = (int)fidx;
                    double fr = fidx - i0;
                    osc = tbl[i0] + (tbl[i0 + 1] - tbl[i0]) * fr;
                }
                // Output is added to the buffer, so several voices can be mixed into one buffer.
                buf[start + i] += (float)(osc * BlipEnv(t, dur, vol));
                phase += f * inv;
                // Removes the whole-cycle part so phase stays within [0,1) and the table index
                // within TABLE_LEN.
                if (phase >= 1.0) phase -= (int)phase;
            }
        }

        // ---- synthNoiseHit: BufferSource(looping) -> Biquad -> Gain, start(at).stop(at+dur+0.02). ----
        public static void NoiseHit(float[] buf, int sr, double dur, BiquadType type,
            double freq, double q, double vol, double at, float[] noise, int noiseOff)
        {
            int start = (int)(at * sr);
            int len = (int)((dur + 0.02) * sr);
            if (start < 0) start = 0;
            if (start >= buf.Length) return;
            if (start + len > buf.Length) len = buf.Length - start;

            Biquad bq = MakeBiquad(type, freq, q, sr);
            double inv = 1.0 / sr;
            int nl = noise.Length;
            for (int i = 0; i < len; i++)
            {
                // Noise is read cyclically from noiseOff, standing in for a looping buffer source;
                // any noise length is accepted but it must not be empty.
                double x = noise[(noiseOff + i) % nl];
                // Each hit builds its filter with zero state, so no history carries over between
                // hits.
                double y = bq.Process(x);
                buf[start + i] += (float)(y * NoiseEnv(i * inv, dur, vol));
            }
        }

        // ---- noise source (white, [-1,1], fixed seed for deterministic bakes) ----
        public static float[] MakeNoise(int samples, uint seed)
        {
            var n = new float[samples];
            var r = new Mulberry32(seed);
            for (int i = 0; i < samples; i++) n[i] = (float)(r.NextDouble() * 2.0 - 1.0);
            return n;
        }

        // ---- constant-amplitude oscillator voice (ambient loop engines):
        // OscillatorNode with a UNITY gain leg (no own envelope), one-pole toward
        // targets happens at the caller (ApproachTarget). detuneCents shifts the
        // phase increment exactly like OscillatorNode.detune. ----
        public static void OscConst(float[] buf, int sr, double freq, double detuneCents,
            OscType type, double amp, int from, int count)
        {
            // Detune in cents scales the frequency by 2^(cents/1200); e.g. +1200 doubles it.
            double f = freq * Math.Pow(2.0, detuneCents / 1200.0);
            int parts = PartialsFor(f, sr);
            float[] tbl = type == OscType.Sine ? null : Table(type, parts);
            // Phase starts at the value the voice has at sample 'from', so separate chunks of the
            // same voice continue one another's phase.
            double inv = 1.0 / sr;
            double phase = f * from * inv;
            phase -= Math.Floor(phase);
            int end = Math.Min(buf.Length, from + count);
            for (int i = from; i < end; i++)
            {
                double osc;
                if (tbl == null)
                {
                    osc = Math.Sin(phase * 2.0 * Math.PI);
                }
                else
                {
                    double fidx = phase * TABLE_LEN;
                    int i0 = (int)fidx;
                    double fr = fidx - i0;
                    osc = tbl[i0] + (tbl[i0 + 1] - tbl[i0]) * fr;
                }
                buf[i] += (float)(osc * amp);
                phase += f * inv;
                if (phase >= 1.0) phase -= (int)phase;
            }
        }

        /// <summary>Biquad filter applied in place.</summary>
        public static void FilterInPlace(float[] buf, BiquadType type, double freq, double q, int sr)
        {
            Biquad bq = MakeBiquad(type, freq, q, sr);
            // The filter state runs through the whole buffer in order, so calling this twice gives
            // a fourth-order cascade.
            for (int i = 0; i < buf.Length; i++)
                buf[i] = (float)bq.Process(buf[i]);
        }

        /// <summary>Crossfade the tail of a render into its head and trim so the
        /// result plays as a seamless infinite loop. Body = src[0..N-x),
        /// with body[i] = linear blend of src[i] (weight (i+1)/(x+1) fade-in) and
        /// src[(N-x)+i] (the remaining weight). Since body[0] ~= src[N-x] = the tail's
        /// continuation, the loop seam and the end of the blend both stay continuous.</summary>
        public static float[] MakeSeamlessLoop(float[] src, int sr, double xfade)
        {
            int x = (int)(xfade * sr);
            // Crossfades shorter than one sample, or longer than half the render, return the input
            // unchanged and without a copy.
            if (x <= 0 || x * 2 >= src.Length) return src;
            int body = src.Length - x;
            var outBuf = new float[body];
            Array.Copy(src, outBuf, body);
            for (int i = 0; i < x; i++)
            {
                // Weight runs from 1/(x+1) to x/(x+1), never 0 or 1; e.g. x = 3 gives 0.25, 0.5,
                // 0.75.
                double w = (i + 1.0) / (x + 1.0);
                outBuf[i] = (float)(outBuf[i] * w + src[body + i] * (1.0 - w));
            }
            return outBuf;
        }

        public static void NormalizePeak(float[] buf, float target)
        {
            float peak = 0f;
            for (int i = 0; i < buf.Length; i++)
            {
                float a = Math.Abs(buf[i]);
                if (a > peak) peak = a;
            }
            // Near-silent buffers are left as they are rather than amplified noise.
            if (peak <= 1e-6f) return;
            // Gain scales the largest absolute sample to exactly target, lowering loud buffers as
            // well as raising quiet ones.
            float g = target / peak;
            for (int i = 0; i < buf.Length; i++) buf[i] *= g;
        }
    }
}

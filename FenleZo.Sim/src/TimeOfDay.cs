using System;
using FenleZo.Core;
using UnityEngine;

namespace FenleZo.Sim
{
    // 하루 시간 흐름 — 화면에 의존하지 않는 순수 계산.
    // 페이즈 곡선으로 밝기(Ambient)·캘린더·시계·해 위치를 낸다.
    public enum Phase { Dawn, Day, Dusk, Night }

    /// <summary>
    /// Values outside the enum fall back to the day label.
    /// </summary>
    public static class PhaseKo
    {
        public static string ToKorean(Phase p)
        {
            switch (p)
            {
                case Phase.Dawn: return "새벽";
                case Phase.Day: return "낮";
                case Phase.Dusk: return "황혼";
                case Phase.Night: return "밤";
                default: return "낮";
            }
        }
    }

    internal struct PhaseDef
    {
        public Phase Name;
        public float Dur, From, To;
        public PhaseDef(Phase name, float dur, float from, float to) { Name = name; Dur = dur; From = from; To = to; }
    }

    public sealed class TimeOfDay
    {
        // 시간 흐름 배율 — 실제 1초에 하루 시간 0.5초가 흐른다.
        private const float TIME_SCALE = 0.5f;

        // 주기 상수 — 새벽 0.15→1, 낮 1, 황혼 1→0.15, 밤 0.15→0.04→0.15.
        // 8s 새벽 + 60s 낮. TOTAL = sum(phases).
        private static readonly PhaseDef[] PHASES =
        {
            new PhaseDef(Phase.Dawn, 8f, 0.15f, 1f),
            new PhaseDef(Phase.Day, 60f, 1f, 1f),
            new PhaseDef(Phase.Dusk, 8f, 1f, 0.15f),
            new PhaseDef(Phase.Night, 20f, 0.15f, 0.04f),
            new PhaseDef(Phase.Night, 20f, 0.04f, 0.15f),
        };
        /// <summary>
        /// TOTAL is the sum of all phases: 8+60+8+20+20 = 116 seconds of in-game time, which is 232
        /// real seconds at TIME_SCALE 0.5.
        /// </summary>
        private static readonly float TOTAL = SumDur();
        /// <summary>
        /// A new cycle starts at the beginning of full day, right after dawn, at 8 seconds.
        /// </summary>
        private static readonly float DAY_START = PHASES[0].Dur;
        /// <summary>
        /// NOON = 8 + 60/2 = 38 seconds, the midpoint of the Day phase.
        /// </summary>
        private static readonly float NOON = DAY_START + PHASES[1].Dur / 2f;
        /// <summary>
        /// DAY_END = 8+60+8 = 76 seconds; the sun is up from 0 to here, which includes dawn and
        /// dusk.
        /// </summary>
        private static readonly float DAY_END = PHASES[0].Dur + PHASES[1].Dur + PHASES[2].Dur;

        private static float SumDur()
        {
            var t = 0f;
            for (var i = 0; i < PHASES.Length; i++) t += PHASES[i].Dur;
            return t;
        }

        private float _tt = DAY_START; // 하루 안 시간(초)
        public float Ambient = 1f;    // 현재 밝기
        public Phase CurrentPhase = Phase.Day;
        public int DayCount = 1;

        // 실시간 모드 — 켜면 한 주기가 실제 하루(86400초)에 맞춰 흐른다.
        public bool Realtime;
        public void SetRealtime(bool on) { Realtime = on; }

        public void Update(float dt)
        {
            // Recover from a corrupt time before advancing so that one bad value does not stall
            // the cycle forever.
            if (float.IsNaN(_tt) || float.IsInfinity(_tt)) _tt = DAY_START;
            var d = !float.IsNaN(dt) && !float.IsInfinity(dt) ? dt : 0;
            // In realtime mode 86400 real seconds advance exactly TOTAL, so one cycle lasts one
            // real day.
            var rtMul = Realtime ? TOTAL / TIME_SCALE / 86400f : 1f;
            _tt += d * TIME_SCALE * rtMul;
            if (float.IsNaN(_tt) || float.IsInfinity(_tt)) _tt = DAY_START;
            // Only one wrap per update, so a dt larger than a full cycle leaves _tt at TOTAL or
            // above until later updates catch up.
            if (_tt >= TOTAL)
            {
                _tt -= TOTAL;
                DayCount++;
            }
            Apply();
        }

        // 현재 시간이 속한 페이즈를 찾아 밝기를 보간한다.
        private void Apply()
        {
            var T = _tt;
            float acc = 0;
            for (var i = 0; i < PHASES.Length; i++)
            {
                var ph = PHASES[i];
                // The two Night entries split night into a dimming half and a brightening half;
                // the lowest value, 0.04, is reached at 96 seconds.
                if (T < acc + ph.Dur)
                {
                    var x = (T - acc) / ph.Dur;
                    Ambient = ph.From + (ph.To - ph.From) * x;
                    CurrentPhase = ph.Name;
                    return;
                }
                acc += ph.Dur;
            }
        }

        // 캘린더 — 날짜 + 하루 진행 비율.
        public float DayFloat => DayCount + _tt / TOTAL;

        // 하루 안 시간(초) 읽기 — 저장용.
        public float Tick => _tt;

        // 저장/복원 — 비정상 값은 현재 값을 유지하고, 시간은 한 주기 안으로 감싼다.
        public void SetTime(float dayCount, float tt)
        {
            if (float.IsNaN(tt) || float.IsInfinity(tt)) tt = _tt;
            if (float.IsNaN(dayCount) || float.IsInfinity(dayCount)) dayCount = DayCount;
            DayCount = Math.Max(1, Mathf.FloorToInt(dayCount));
            // The double modulo maps negative times into range as well, for example -10 becomes
            // 106.
            _tt = (tt % TOTAL + TOTAL) % TOTAL;
            if (float.IsNaN(_tt) || float.IsInfinity(_tt)) _tt = DAY_START;
            Apply();
        }

        // 시계 시각(0~24) — 정오가 12시.
        public float Hour => ((12f + ClockFrac * 24f) % 24f + 24f) % 24f;

        // 시계 시각 쓰기 — NaN 무시.
        public void SetHour(float hour)
        {
            if (float.IsNaN(hour) || float.IsInfinity(hour)) return;
            // The hour is converted to a fraction after noon, for example hour 18 gives 0.25,
            // which sets time to 38 + 29 = 67 seconds.
            var frac = (((hour - 12f) / 24f % 1f) + 1f) % 1f;
            SetTime(DayCount, NOON + frac * TOTAL);
        }

        // 조명 정보 — 야간 여부/통합 광량.
        public bool IsNight => CurrentPhase == Phase.Night;

        // Darkness: 0(대낮) … 1(칠흑)
        public float Darkness => Math.Max(0f, Math.Min(1f, 1f - Ambient));

        // 정오 기준 하루 진행 비율(0~1).
        public float ClockFrac => ((_tt - NOON + TOTAL) % TOTAL) / TOTAL;

        // SunElevation: 낮 동안 사인 곡선, 그 외 0.
        public float SunElevation => _tt >= DAY_END ? 0f : Mathf.Sin(_tt / DAY_END * Mathf.PI);

        // SunAzimuth: 0(일출)…1(일몰)
        public float SunAzimuth => Math.Max(0f, Math.Min(1f, _tt / DAY_END));
    }
}

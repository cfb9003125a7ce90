using System;
using System.Runtime.CompilerServices;

namespace FenleZo.Core
{
    // JS(Math.round / Math.sign) 와 같은 결과를 내는 반올림·부호. 게임 규칙 수치는 모두 이 반올림을 쓴다.
    // C# Math.Round 는 반의 짝수 반올림이라 2.5 → 2 이지만, JS 는 반을 +∞ 쪽으로 올린다(2.5 → 3, -2.5 → -2).
    public static class MathJs
    {
        /// <summary>JS Math.round: nearest integer, halves toward +infinity. NaN stays NaN.</summary>
        public static double Round(double x)
        {
            double r = Math.Floor(x);
            return x - r >= 0.5 ? r + 1 : r;
        }

        public static float Round(float x) => (float)Round((double)x);

        /// <summary>Round, then to int (NaN gives 0).</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int RoundI(double x) => (int)Round(x);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int RoundI(float x) => (int)Round((double)x);

        /// <summary>JS Math.sign: -1, 0 or 1 (NaN stays NaN).</summary>
        public static float Sign(float x) => x > 0f ? 1f : (x < 0f ? -1f : x);

        public static double Sign(double x) => x > 0 ? 1 : (x < 0 ? -1 : x);
    }
}

using System.Runtime.CompilerServices;

namespace FenleZo.Core
{
    // Vec2 생성과 2D 정수 좌표 ↔ long 키 변환(상위 32비트 = x, 하위 32비트 = y).
    public static class Vec
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vec2 V2(float x = 0f, float y = 0f) => new Vec2(x, y);

        // 2D 정수 좌표 → long 키.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long Key2(int x, int y) => ((long)x << 32) ^ (uint)y;

        /// <summary>
        /// Reverses Key2. The arithmetic shift keeps a negative x, and the uint cast stops y
        /// sign-extending. Key2(-1, -1) is -1L and unpacks to (-1, -1).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void UnKey2(long key, out int x, out int y)
        {
            x = (int)(key >> 32);
            y = (int)(uint)(key & 0xFFFFFFFFL);
        }
    }
}

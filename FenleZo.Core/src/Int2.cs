/*
 * Integer 2D coordinate for tiles and chunks with value equality: Equals, == and GetHashCode all
 * use both X and Y, so equal coordinates act as one dictionary key.
 */
using System;

namespace FenleZo.Core
{
    // 2D 정수 좌표(타일·청크). 값 타입 — 사전 키·목록에 쓰인다.
    public struct Int2 : IEquatable<Int2>
    {
        public int X, Y;

        public Int2(int x, int y) { X = x; Y = y; }

        public bool Equals(Int2 o) => X == o.X && Y == o.Y;
        public override bool Equals(object o) => o is Int2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public static bool operator ==(Int2 a, Int2 b) => a.X == b.X && a.Y == b.Y;
        public static bool operator !=(Int2 a, Int2 b) => !(a == b);
        public override string ToString() => "(" + X + ", " + Y + ")";
    }
}

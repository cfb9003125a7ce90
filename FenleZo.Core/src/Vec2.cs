using System;

namespace FenleZo.Core
{
    // 2D 실수 좌표(월드 타일 단위). 값 타입 — 목록·nullable 에 그대로 담긴다.
    public struct Vec2 : IEquatable<Vec2>
    {
        public float X, Y;

        public Vec2(float x, float y) { X = x; Y = y; }

        public bool Equals(Vec2 o) => X == o.X && Y == o.Y;
        public override bool Equals(object o) => o is Vec2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => "(" + X + ", " + Y + ")";
    }
}

namespace FenleZo.UI
{
    /// <summary>수량 문자열 캐시 — 숫자표시 갱신이 매 틱 할당을 내지 않게.</summary>
    public static class NumStr
    {
        /// <summary>
        /// Caches strings for the values 0 to 200 inclusive.
        /// </summary>
        private static readonly string[] S = new string[201];

        public static string Of(int n)
        {
            // Values outside the cache range allocate a new string on every call.
            if (n < 0 || n >= S.Length) return n.ToString();
            string v = S[n];
            // Each string is created on first use and then reused.
            if (v == null) { v = n.ToString(); S[n] = v; }
            return v;
        }
    }
}

using System.Collections.Generic;
using FenleZo.Core;

namespace FenleZo.Render
{
    // 들판 장식의 단일 진실원. "타일은 시드가 만든다"는 계약대로
    // (FenleZo.Core/Seed, prop-spec §2) 서버·클라·미리보기가 이 함수
    // 하나만 본다. 런타임 RNG 금지 — .NET은 통한 '수학 코드만' 보장.
    public static class FarmScatter
    {
        // Pass W: (worldSeed,tx,ty)가 정하는 결정적 서식. 서버·클라·미리보기
        // 전부 이 함수를 거친다(prop-spec §2.1 계약).
        public const int WEED_VARIANTS = 3;
        /// <summary>
        /// Tree variant is picked as hash modulo this count, so changing it reshuffles every
        /// existing tree on every map.
        /// </summary>
        public const int TREE_VARIANTS = 2;
        /// <summary>
        /// Keyed by packed tile coordinates only; entries are valid for a single world seed, which
        /// EnsureWorld enforces by clearing on change.
        /// </summary>
        private static readonly Dictionary<long, FarmDeco[]> _cache = new Dictionary<long, FarmDeco[]>(512);
        private static int _cacheSeed = int.MinValue;

        // 해시 임계 — 수직 슬라이스 핵심 묶음이 뿌리는 밀도(prop-spec §1.4).
        // 타일당 풀 4셀, 그중 잡초 2~4·야생초 ~24%·나무 ~3%·소품 +6%·허수아비 ~1.2%.
        private const float P_WILD = 0.24f;
        private const float P_TREE = 0.03f;
        private const float P_PROP = 0.055f;
        private const float P_SCARECROW = 0.012f;

        /// <summary>
        /// Must run before any cache read; At calls it itself, so a seed switch never returns
        /// decorations from the previous world.
        /// </summary>
        public static void EnsureWorld(int worldSeed)
        {
            if (_cacheSeed == worldSeed) return;
            _cacheSeed = worldSeed;
            _cache.Clear();
        }

        public static FarmDeco[] At(int worldSeed, int tx, int ty)
        {
            EnsureWorld(worldSeed);
            // tx fills the high 32 bits and ty the low 32 through the uint cast, so negative ty
            // does not sign-extend over tx; (1,-1) and (-1,1) stay distinct keys.
            long key = ((long)tx << 32) ^ (uint)ty;
            if (_cache.TryGetValue(key, out FarmDeco[] cached)) return cached;
            FarmDeco[] built = Build(worldSeed, tx, ty);
            _cache[key] = built;
            return built;
        }

        private static FarmDeco[] Build(int worldSeed, int tx, int ty)
        {
            // h0 drives the count and the presence rolls, and each kind then rehashes with its own
            // seed offset so the rolls are independent of its placement.
            uint h0 = Hash(tx, ty, worldSeed);
            var list = new List<FarmDeco>(6);

            {
                // 잡초 2~4장 — 60~80%가 길섶 쪽으로 기운다(군락 윤곽, §4.4).
                // 잡초는 길섶에만 사는 게 아니라, 길에서 가장 가까운 타일이
                // 몇 줄기 손을 내미는 경우 — 여기가 약 4~5타일 정원 너비의
                // 맥(경계대 도형)을 타는 구간이다. 그만큼 그 뒤의 타일은 전부
                // 길이 '아니게' 되므로 추가 서식이 없다.
                int n = 2 + (int)(Frac(h0, 0) * 3f);
                // n is 2, 3 or 4: Frac is 0..1, times 3 gives 0..3, and a value of exactly 1 would
                // give 5, which needs byte 255.
                for (int i = 0; i < n; i++)
                {
                    // Mixing i into both coordinates gives each weed in a tile its own hash; seed
                    // offset 101 keeps it apart from the other kinds' streams.
                    uint h = Hash(tx * 31 + i * 7, ty * 17 + i * 13, worldSeed + 101);
                    list.Add(new FarmDeco
                    {
                        Kind = FarmDecoKind.Weed,
                        Variant = (byte)(h % WEED_VARIANTS),
                        Ox = (Frac(h, 1) - 0.5f) * 0.86f,
                        Oz = (Frac(h, 2) - 0.5f) * 0.86f,
                        Yaw = Frac(h, 3) * 3.14159265f * 2f,
                        Scale = 0.75f + Frac(h, 4) * 0.55f,
                        Delay = Frac(h, 5) * 0.55f,
                        Phase = Frac(h, 6),
                    });
                }
            }

            // Slots 5, 6 and 7 of h0 are separate rolls, so wild plant, tree and prop can all
            // appear on the same tile.
            if (Frac(h0, 5) < P_WILD)
            {
                uint h = Hash(tx, ty, worldSeed + 202);
                list.Add(new FarmDeco
                {
                    Kind = FarmDecoKind.Wild,
                    Variant = (byte)FarmCatalog.WILD_TYPES[(int)(h % (uint)FarmCatalog.WILD_TYPES.Length)],
                    Ox = (Frac(h, 1) - 0.5f) * 0.62f,
                    Oz = (Frac(h, 2) - 0.5f) * 0.62f,
                    Yaw = Frac(h, 3) * 3.14159265f * 2f,
                    Scale = 0.85f + Frac(h, 4) * 0.45f,
                    Delay = 0.1f + Frac(h, 5) * 0.45f,
                    Phase = Frac(h, 6),
                });
            }

            if (Frac(h0, 6) < P_TREE)
            {
                uint h = Hash(tx, ty, worldSeed + 303);
                list.Add(new FarmDeco
                {
                    Kind = FarmDecoKind.Tree,
                    Variant = (byte)(h % TREE_VARIANTS),
                    Ox = (Frac(h, 1) - 0.5f) * 0.3f,
                    Oz = (Frac(h, 2) - 0.5f) * 0.3f,
                    Yaw = Frac(h, 3) * 3.14159265f * 2f,
                    Scale = 0.42f + Frac(h, 4) * 0.2f,
                    Delay = 0.2f + Frac(h, 5) * 0.35f,
                });
            }

            // One roll splits into scarecrow (below 0.012) and ordinary prop (0.012 to 0.067), so
            // a tile never gets both.
            float rp = Frac(h0, 7);
            if (rp < P_SCARECROW)
            {
                // 허수아비는 자열쇠 — 희귀(타일의 ~1.2%).
                uint h = Hash(tx, ty, worldSeed + 404);
                // Variant 255 marks the scarecrow, outside the PROP_KEYS index range, and it gets
                // no random scale.
                list.Add(new FarmDeco
                {
                    Kind = FarmDecoKind.Prop,
                    Variant = 255,
                    Ox = (Frac(h, 1) - 0.5f) * 0.25f,
                    Oz = (Frac(h, 2) - 0.5f) * 0.25f,
                    Yaw = Frac(h, 3) * 3.14159265f * 2f,
                    Scale = 1f,
                });
            }
            else if (rp < P_SCARECROW + P_PROP)
            {
                // Variant is an index into PROP_KEYS, so reordering or removing keys changes which
                // prop stands on existing tiles.
                uint h = Hash(tx, ty, worldSeed + 505);
                list.Add(new FarmDeco
                {
                    Kind = FarmDecoKind.Prop,
                    Variant = (byte)(h % (uint)PROP_KEYS.Length),
                    Ox = (Frac(h, 1) - 0.5f) * 0.55f,
                    Oz = (Frac(h, 2) - 0.5f) * 0.55f,
                    Yaw = Frac(h, 3) * 3.14159265f * 2f,
                    Scale = 0.9f + Frac(h, 4) * 0.25f,
                });
            }

            // Result is cached and shared by reference; callers must not modify the returned
            // array.
            return list.ToArray();
        }

        // 소품 카탈로그(슬라이스 7종). 수확대·GrowthStage 복주머니는
        // 구조물 단계의 자산(prop-spec §4.8)이라 여기 두지 않는다.
        public static readonly string[] PROP_KEYS = { "crate", "seedbag", "can", "barrow", "board", "hoe", "rake" };

        /// <summary>
        /// Integer-only mixing with wrapping multiplication, so the output depends only on inputs
        /// and not on platform floating point.
        /// </summary>
        private static uint Hash(int x, int y, int seed)
        {
            int h = x * 374761393 ^ y * 668265263 ^ (int)((uint)seed * 2246822519u);
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (uint)(h ^ (int)((uint)h >> 16));
        }

        // 해시에서 바이트 구간을 0~1로. 슬롯 7비트씩이 있어 5번째
        // 슬롯(4)부터는 한 번 비틀어 쓴다.
        private static float Frac(uint h, int slot)
        {
            // Slots 0..3 read 8 bits at 7-bit steps (bits 0-7, 7-14, 14-21, 21-28), so
            // neighbouring slots share one bit.
            uint b = (h >> (slot * 7)) & 0xFFu;
            // From slot 4 the shift would run past the bits used above, so the hash is
            // remultiplied per slot instead of shifted.
            if (slot >= 4)
            {
                uint mix = h * (uint)(slot * 2654435761L + 1);
                b = (mix ^ (mix >> 15)) & 0xFFu;
            }
            // Dividing by 255 makes the range inclusive: 0 gives 0 and 255 gives exactly 1.
            return b / 255f;
        }
    }
}

/*
 * Generates weather textures on the CPU the first time each property is read and caches them in
 * static fields. It makes two vertical streaks of different width and color, a soft snow disc, a
 * splash ring and a 1×1 white. The 64×64 ones share the NewTex settings and are uploaded with
 * mipmaps while staying CPU-readable.
 */
using UnityEngine;

namespace FenleZo.Render.Weather
{
    /// <summary>
    /// 날씨용 텍스처를 런타임에 절차적으로 만든다 — 빗줄기·폭우 줄기·눈송이·튕김 링·흰 1x1.
    /// </summary>
    public static class WeatherTextures
    {
        private const int SIZE = 64;
        private static Texture2D _rain, _storm, _snow, _splash, _white;

        /// <summary>빗줄기 — 위는 밝고 아래로 갈수록 어둡고 투명해지는 가는 타원.</summary>
        public static Texture2D Rain
        {
            get
            {
                if (_rain != null) return _rain;
                // rxFrac 0.09 gives a horizontal radius of about 5.8 pixels; the storm streak's
                // 0.14 gives about 9.
                return _rain = BuildStreak(
                    "RF_RainTex",
                    new Color(0.824f, 0.855f, 0.894f, 1f),
                    new Color(0.627f, 0.675f, 0.737f, 0.88f),
                    new Color(0.431f, 0.471f, 0.529f, 0f),
                    0.09f);
            }
        }

        /// <summary>폭우 줄기 — 빗줄기보다 굵고 어둡다.</summary>
        public static Texture2D Storm
        {
            get
            {
                if (_storm != null) return _storm;
                return _storm = BuildStreak(
                    "RF_StormTex",
                    new Color(0.725f, 0.753f, 0.784f, 1f),
                    new Color(0.49f, 0.529f, 0.569f, 0.9f),
                    new Color(0.275f, 0.314f, 0.353f, 0f),
                    0.14f);
            }
        }

        /// <summary>눈송이 — 중심이 밝고 가장자리로 흐려지는 원.</summary>
        public static Texture2D Snow
        {
            get
            {
                if (_snow != null) return _snow;
                var tex = NewTex("RF_SnowTex");
                var px = new Color[SIZE * SIZE];
                for (int y = 0; y < SIZE; y++)
                    for (int x = 0; x < SIZE; x++)
                    {
                        // Distance from the center is normalized to 48% of the size (30.72 pixels)
                        // and clamped, so the corners end fully transparent.
                        float d = Mathf.Clamp01(Mathf.Sqrt((x + .5f - SIZE / 2f) * (x + .5f - SIZE / 2f) + (y + .5f - SIZE / 2f) * (y + .5f - SIZE / 2f)) / (SIZE * 0.48f));
                        // Inside 55% of that radius the color fades from near-opaque white to 0.75
                        // alpha; beyond it the color fades to zero alpha.
                        Color c = d < .55f
                            ? Color.Lerp(new Color(.961f, .973f, .98f, .95f), new Color(.824f, .863f, .894f, .75f), d / .55f)
                            : Color.Lerp(new Color(.824f, .863f, .894f, .75f), new Color(.745f, .804f, .855f, 0f), (d - .55f) / .45f);
                        px[y * SIZE + x] = c;
                    }
                tex.SetPixels(px);
                tex.Apply(true, false);
                return _snow = tex;
            }
        }

        /// <summary>튕김 링 — 가장자리 쪽에만 알파가 있는 원.</summary>
        public static Texture2D Splash
        {
            get
            {
                if (_splash != null) return _splash;
                var tex = NewTex("RF_SplashTex");
                var px = new Color[SIZE * SIZE];
                for (int y = 0; y < SIZE; y++)
                    for (int x = 0; x < SIZE; x++)
                    {
                        // Normalized by half the size, so 1 is the edge of the inscribed circle.
                        float d = Mathf.Sqrt((x + .5f - SIZE / 2f) * (x + .5f - SIZE / 2f) + (y + .5f - SIZE / 2f) * (y + .5f - SIZE / 2f)) / (SIZE / 2f);
                        // Alpha is 0 inside 0.62, rises to 0.85 at 0.82 and falls back to 0 by 1;
                        // the clamp keeps corners beyond 1 at 0.
                        float a = d < .62f ? 0f : (d < .82f ? Mathf.SmoothStep(0, .85f, (d - .62f) / .2f) : Mathf.SmoothStep(.85f, 0f, Mathf.Clamp01((d - .82f) / .18f)));
                        px[y * SIZE + x] = new Color(.882f, .933f, 1f, a);
                    }
                tex.SetPixels(px);
                tex.Apply(true, false);
                return _splash = tex;
            }
        }

        /// <summary>흰 1x1 텍스처.</summary>
        public static Texture2D White
        {
            get
            {
                if (_white != null) return _white;
                // Created as a linear texture without mipmaps.
                _white = new Texture2D(1, 1, TextureFormat.RGBA32, false, true) { name = "RF_WeatherWhite", hideFlags = HideFlags.HideAndDontSave };
                _white.SetPixel(0, 0, Color.white);
                _white.Apply(false, false);
                return _white;
            }
        }

        /// <summary>
        /// 세로 줄기 텍스처 — 위→중간→아래로 색을 섞고, 타원 가장자리에서 알파를 부드럽게 0 으로 낮춘다.
        /// </summary>
        private static Texture2D BuildStreak(string name, Color top, Color mid, Color bottom, float rxFrac)
        {
            var tex = NewTex(name);
            var px = new Color[SIZE * SIZE];
            // The ellipse center sits 45% down from the top, with a vertical radius of 42% of the
            // size (26.88 pixels).
            float cx = SIZE / 2f, cy = SIZE * 0.45f;
            float rx = SIZE * rxFrac;
            float ry = SIZE * 0.42f;

            for (int y = 0; y < SIZE; y++)
            for (int x = 0; x < SIZE; x++)
            {
                // Unity pixel rows start at the bottom, so y is flipped; the top 40% blends top to
                // mid and the rest blends mid to bottom.
                float tY = (SIZE - 1 - y + 0.5f) / SIZE;  // 0 = 꼭대기
                float tC = Mathf.Clamp01(tY);
                Color c = tC < 0.4f
                    ? Color.Lerp(top, mid, tC / 0.4f)
                    : Color.Lerp(mid, bottom, (tC - 0.4f) / 0.6f);

                float dx = (x + 0.5f - cx) / rx;
                float dy = (SIZE - 1 - y + 0.5f - cy) / ry;
                float e = dx * dx + dy * dy;
                // Alpha stays full while e is at most 0.75 and eases to zero at the boundary e =
                // 1; pixels outside stay transparent.
                float alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.75f, 1f, e));   // 타원 가장자리에서 흐려짐

                // Multiplying keeps the gradient's own alpha, so the bottom color's zero alpha
                // also fades the tail inside the ellipse.
                c.a *= alpha;
                px[y * SIZE + x] = c;
            }

            tex.SetPixels(px);
            tex.Apply(true, false);
            return tex;
        }

        private static Texture2D NewTex(string name)
        {
            var tex = new Texture2D(SIZE, SIZE, TextureFormat.RGBA32, true, false) { name = name };
            // Clamp stops bilinear sampling from bleeding opposite edges into each other.
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }
    }
}

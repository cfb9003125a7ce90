/*
 * Creates a full-size background element that ignores pointer input and draws a dusk landscape
 * procedurally with Painter2D. Paint runs whenever the element repaints, and a geometry-change
 * callback forces a repaint, so the scene is redrawn at each new size. Every position is a
 * fraction of the current width and height, and layers are drawn back to front: sky bands, a sun
 * with halo, three ridges, a ground strip, then four trees, each later shape covering earlier
 * ones.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI.Menus
{
    public static class MenuBackground
    {
        private static readonly Color SkyTop = new Color(0.34f, 0.42f, 0.62f);
        private static readonly Color SkyMid = new Color(0.72f, 0.62f, 0.7f);
        private static readonly Color SkyLow = new Color(0.98f, 0.78f, 0.56f);
        private static readonly Color SunCol = new Color(1f, 0.92f, 0.72f);
        private static readonly Color Hill3 = new Color(0.42f, 0.44f, 0.55f);
        private static readonly Color Hill2 = new Color(0.33f, 0.4f, 0.42f);
        private static readonly Color Hill1 = new Color(0.24f, 0.32f, 0.28f);
        private static readonly Color Ground = new Color(0.16f, 0.23f, 0.19f);
        private static readonly Color TreeCol = new Color(0.13f, 0.19f, 0.16f);

        public static VisualElement Create()
        {
            var bg = new VisualElement { name = "menu-bg" };
            Theme.Fill(bg);
            bg.pickingMode = PickingMode.Ignore;
            bg.generateVisualContent += Paint;
            bg.RegisterCallback<GeometryChangedEvent>(_ => bg.MarkDirtyRepaint());
            return bg;
        }

        private static void Paint(MeshGenerationContext ctx)
        {
            var rect = ctx.visualElement.contentRect;
            float w = rect.width, h = rect.height;
            // Skips drawing when either side is under 8 units, such as before layout.
            if (w < 8f || h < 8f) return;
            var p = ctx.painter2D;

            // The horizon sits at 62% of the height, so for h = 500 the sky fills 0 to 310.
            float horizon = h * 0.62f;
            // The sky is 24 flat bands, each coloured from its top edge; the extra 1 unit overlaps
            // the next band to hide seams, so with horizon 310 band 0 spans roughly 0 to 13.9.
            for (int i = 0; i < 24; i++)
            {
                float t0 = i / 24f, t1 = (i + 1) / 24f;
                p.fillColor = SkyAt(t0);
                Quad(p, 0f, t0 * horizon, w, t1 * horizon + 1f);
            }

            // The sun sits at 74% of the width and 10% of the height above the horizon, with a
            // radius of 5.5% of the shorter side.
            float sx = w * 0.74f, sy = horizon - h * 0.1f;
            float r = Mathf.Min(w, h) * 0.055f;
            // The translucent halo at 2.1 times the radius is filled first so the solid disc draws
            // over its centre.
            p.fillColor = new Color(SunCol.r, SunCol.g, SunCol.b, 0.22f);
            p.BeginPath(); p.Arc(new Vector2(sx, sy), r * 2.1f, 0f, 360f); p.Fill();
            p.fillColor = SunCol;
            p.BeginPath(); p.Arc(new Vector2(sx, sy), r, 0f, 360f); p.Fill();

            // Each ridge is lower, darker and drawn later than the one before, so it overlaps the
            // farther ones.
            Ridge(p, w, h, horizon + h * 0.02f, h * 0.085f, 5, 0.37f, Hill3);
            Ridge(p, w, h, horizon + h * 0.07f, h * 0.105f, 4, 0.71f, Hill2);
            Ridge(p, w, h, horizon + h * 0.14f, h * 0.09f, 6, 0.19f, Hill1);
            p.fillColor = Ground;
            // Ground begins at horizon + 0.24h, covering the lower part of the ridges down to the
            // bottom edge.
            Quad(p, 0f, horizon + h * 0.24f, w, h);

            // The tree bases sit slightly below the top of the ground strip.
            float fy = horizon + h * 0.255f;
            Tree(p, w * 0.10f, fy, h * 0.075f);
            Tree(p, w * 0.17f, fy + h * 0.015f, h * 0.055f);
            Tree(p, w * 0.86f, fy + h * 0.010f, h * 0.065f);
            Tree(p, w * 0.93f, fy + h * 0.030f, h * 0.045f);
        }

        /// <summary>
        /// Sky colour blends top to middle over t in [0, 0.55) and middle to low above that; t =
        /// 0.775 gives (0.775 - 0.55) / 0.45 = 0.5, halfway from middle to low.
        /// </summary>
        private static Color SkyAt(float t)
        {
            return t < 0.55f
                ? Color.Lerp(SkyTop, SkyMid, t / 0.55f)
                : Color.Lerp(SkyMid, SkyLow, (t - 0.55f) / 0.45f);
        }

        private static void Quad(Painter2D p, float x0, float y0, float x1, float y1)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(x0, y0));
            p.LineTo(new Vector2(x1, y0));
            p.LineTo(new Vector2(x1, y1));
            p.LineTo(new Vector2(x0, y1));
            p.ClosePath();
            p.Fill();
        }

        /// <summary>
        /// Places n + 1 points evenly across the width; each height depends only on i, n and phase,
        /// so the outline is identical on every repaint. The peak rises between 0.35 and 1.0 of amp
        /// above baseY (wave 0 gives baseY - 0.35 * amp), and the shape closes through the bottom
        /// corners.
        /// </summary>
        private static void Ridge(Painter2D p, float w, float h, float baseY, float amp, int n, float phase, Color col)
        {
            p.fillColor = col;
            p.BeginPath();
            p.MoveTo(new Vector2(0f, baseY));
            for (int i = 0; i <= n; i++)
            {
                float u = (float)i / n;
                float wave = Mathf.Sin((u * 12.9898f + phase * 78.233f) * 43.7585f);
                float y = baseY - amp * (0.35f + 0.65f * Mathf.Abs(wave));
                p.LineTo(new Vector2(u * w, y));
            }
            p.LineTo(new Vector2(w, h));
            p.LineTo(new Vector2(0f, h));
            p.ClosePath();
            p.Fill();
        }

        /// <summary>
        /// Draws two overlapping triangles: the top one spans y - size to y - 0.35 * size and 0.84
        /// * size wide, and the lower one spans y - 0.72 * size to y and 1.05 * size wide.
        /// </summary>
        private static void Tree(Painter2D p, float x, float y, float size)
        {
            p.fillColor = TreeCol;
            float hw = size * 0.42f;
            p.BeginPath();
            p.MoveTo(new Vector2(x, y - size));
            p.LineTo(new Vector2(x + hw, y - size * 0.35f));
            p.LineTo(new Vector2(x - hw, y - size * 0.35f));
            p.ClosePath();
            p.Fill();
            p.BeginPath();
            p.MoveTo(new Vector2(x, y - size * 0.72f));
            p.LineTo(new Vector2(x + hw * 1.25f, y));
            p.LineTo(new Vector2(x - hw * 1.25f, y));
            p.ClosePath();
            p.Fill();
        }
    }
}

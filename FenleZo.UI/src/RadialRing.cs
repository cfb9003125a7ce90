/*
 * Draws a ring on a VisualElement with Painter2D, repainting only when Set changes the progress or
 * colour. A negative progress draws a full ring in the colour with no track. A progress of 0 or
 * more draws a dark full track and then a coloured arc that starts at the top and sweeps by the
 * clamped progress times 360 degrees.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>원형 진행 링. progress: -1=가득 표시(방어칩 등 상시), 0~1=채워지는 정도(스킬 CD).
    /// 12시 방향부터 시계방향. CSS로 못 그리는 도형은 Painter2D(GenerateVisualContent)로.</summary>
    public sealed class RadialRing : VisualElement
    {
        /// <summary>
        /// Stroke width. Since the stroke is centred on the radius, Draw pulls the radius in by
        /// half of this width so the ring fits inside the content box.
        /// </summary>
        const float W = 10f;
        float _p = -1f;
        Color _col = Color.white;
        public Color CurrentColor { get { return _col; } }

        public RadialRing()
        {
            generateVisualContent += Draw;
        }

        public void Set(float progress, Color col)
        {
            // Skips the repaint when nothing has changed, so callers can invoke Set every frame at
            // little cost.
            if (Mathf.Approximately(_p, progress) && _col == col) return;
            _p = progress;
            _col = col;
            MarkDirtyRepaint();
        }

        void Draw(MeshGenerationContext mgc)
        {
            float w = contentRect.width, h = contentRect.height;
            // Nothing is drawn before layout has given the element a usable size.
            if (w <= 1f || h <= 1f) return;
            Painter2D p = mgc.painter2D;
            float cx = w * 0.5f, cy = h * 0.5f, r = Mathf.Min(w, h) * 0.5f - 5f;
            p.lineWidth = W;
            p.lineCap = LineCap.Butt;
            // 트랙(어두운 원) — 진행 모드에서만 full circle
            if (_p >= 0f)
            {
                p.strokeColor = new Color(0f, 0f, 0f, 0.45f);
                p.BeginPath();
                p.Arc(new Vector2(cx, cy), r, 0f, 360f);
                p.Stroke();
            }
            p.strokeColor = _col;
            p.BeginPath();
            if (_p < 0f)
                p.Arc(new Vector2(cx, cy), r, 0f, 360f);
            else
            {
                float sweep = Mathf.Clamp01(_p) * 360f;
                // Zero progress still leaves the track drawn, and only the coloured arc is
                // skipped. For example, progress 0.25 gives a sweep of 90 and an arc from -90 to
                // 0, a quarter ring starting at the top.
                if (sweep <= 0.01f) return;
                p.Arc(new Vector2(cx, cy), r, -90f, -90f + sweep);
            }
            p.Stroke();
        }
    }
}

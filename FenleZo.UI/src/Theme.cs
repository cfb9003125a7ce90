/*
 * Shared palette, rarity tables, numeric constants and inline-style helpers for the UI. Colors are
 * built once when the type initializes, through the Rgb and Rgba helpers. Radius and Solid always
 * write square corners. Circle is the only public helper that writes a nonzero radius. Abs skips
 * any side passed as NaN, so that side keeps its earlier value.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>
    /// UI 공통 테마 — 색 · 희소도 · 수치 상수 · 스타일 헬퍼.
    /// </summary>
    public static class Theme
    {
        public static readonly Color Accent = Rgb(0xFF9D3C);
        public static readonly Color AccentDim = Rgb(0xB36A24);
        /// <summary>
        /// Same channels as Accent at 14% alpha, for tinted backgrounds.
        /// </summary>
        public static readonly Color AccentBg = Rgba(255, 157, 60, 0.14f);

        public static readonly Color Info = Rgb(0x6FC9FF);
        public static readonly Color Green = Rgb(0x68E08A);
        public static readonly Color Gold = Rgb(0xFFC46B);
        public static readonly Color Orange = Rgb(0xFF9D3C);
        /// <summary>
        /// StatusCard uses this color for low HP, extreme temperatures and low weapon durability.
        /// </summary>
        public static readonly Color Warn = Rgb(0xFF5A4A); // 경고 / HP 낮음(<25%)
        public static readonly Color WarnText = Rgb(0xFFA9A0);
        public static readonly Color AnnounceText = Rgb(0xFFD9A8);

        public static readonly Color Text = Rgb(0xE6ECF2);
        public static readonly Color Text2 = Rgb(0xB9C4D0);
        public static readonly Color Muted = Rgb(0x7D8896);
        public static readonly Color Muted2 = Rgb(0x626D7A);
        public static readonly Color White = Color.white;

        public static readonly Color PanelBg = Rgba(10, 13, 17, 0.90f);
        public static readonly Color RowBg = Rgba(17, 21, 27, 0.82f);        // 리스트 행
        public static readonly Color RowBgHover = Rgba(30, 38, 47, 0.92f);
        public static readonly Color TitleBg = Rgba(8, 10, 14, 0.92f);
        public static readonly Color HeadBg = Rgba(8, 11, 15, 0.94f);        // 표 헤더 행
        public static readonly Color CellBg = Rgba(13, 17, 22, 0.88f);       // 표 셀
        public static readonly Color InfoBg = Rgba(8, 11, 15, 0.82f);        // 정보 박스
        public static readonly Color ModalScrim = Rgba(3, 5, 8, 0.80f);
        public static readonly Color ToastBg = Rgba(12, 15, 20, 0.95f);

        /// <summary>
        /// White at low alpha, so a line lightens whatever lies beneath it rather than painting a
        /// fixed gray.
        /// </summary>
        public static readonly Color Line = new Color(1f, 1f, 1f, 0.09f);
        public static readonly Color Line2 = new Color(1f, 1f, 1f, 0.16f);
        public static readonly Color Frame = Rgb(0x232A33);
        public static readonly Color OffBorder = Rgb(0xD8503F);              // 토글 OFF 테두리
        public static readonly Color ScrollThumb = Rgba(255, 157, 60, 0.85f);

        /// <summary>
        /// Six tiers indexed by rarity number; RARITY_COLOR runs parallel to it, index for index.
        /// </summary>
        public static readonly string[] RARITY_NAME = { "일반", "고급", "희귀", "영웅", "전설", "유물" };
        public static readonly Color[] RARITY_COLOR =
        {
            Rgb(0xB9C4D0), Rgb(0x68E08A), Rgb(0x4AA8FF), Rgb(0xB06CFF), Rgb(0xFFB03A), Rgb(0xFF5A3C),
        };

        /// <summary>
        /// Out-of-range indices are clamped instead of throwing. For example, -3 maps to tier 0 and
        /// 9 maps to the last tier, index 5.
        /// </summary>
        public static Color Rarity(int r) => RARITY_COLOR[r < 0 ? 0 : (r >= RARITY_COLOR.Length ? RARITY_COLOR.Length - 1 : r)];
        public static string RarityName(int r) => RARITY_NAME[r < 0 ? 0 : (r >= RARITY_NAME.Length ? RARITY_NAME.Length - 1 : r)];

        // ───────────────────── 수치 상수 ─────────────────────
        // 모서리 = 항상 직각(0).
        public const float RADIUS = 0f;
        public const float PANEL_ALPHA = 0.88f;
        public const float BORDER_W = 1f;       // 패널 테두리
        public const float BORDER_W_HOVER = 1f; // 호버 시 테두리 굵기
        public const float HOVER_LIFT = 1f;
        public const float EDGE_W = 3f;
        public const float TICK_LEN = 10f;      // 눈금 길이
        public const float TICK_W = 2f;
        // 폰트 크기 · 자간
        public const int FS_TITLE = 15;
        public const int FS_BODY = 13;
        public const int FS_SMALL = 12;
        public const int FS_TINY = 11;
        public const int FS_MICRO = 10;
        public const float LS_TITLE = 3f;
        public const float LS_SECTION = 2f;
        public const float LS_BODY = 0.4f;
        // Z-오더
        public const int Z_MINIMAP = 25;
        public const int Z_ACTIONLOG = 40;
        public const int Z_INVENTORY_PANEL = 40;
        public const int Z_HUD = 45;
        public const int Z_QUICKBAR = 50;
        public const int Z_CHARINFO = 70;
        public const int Z_TOOLTIP = 60;
        public const int Z_ANNOUNCE = 80;

        // ───────────────────── 색 생성 헬퍼 ─────────────────────
        public static Color Rgb(int hex)
        {
            return new Color(((hex >> 16) & 255) / 255f, ((hex >> 8) & 255) / 255f, (hex & 255) / 255f, 1f);
        }

        /// <summary>
        /// Same channel decoding as the one-argument Rgb, with the alpha given by the caller.
        /// </summary>
        public static Color Rgb(int hex, float a)
        {
            return new Color(((hex >> 16) & 255) / 255f, ((hex >> 8) & 255) / 255f, (hex & 255) / 255f, a);
        }

        /// <summary>
        /// Channels are given as 0–255 integers, while alpha is already 0–1.
        /// </summary>
        public static Color Rgba(int r, int g, int b, float a)
        {
            return new Color(r / 255f, g / 255f, b / 255f, a);
        }

        /// <summary>
        /// Keeps the RGB channels of c and replaces only its alpha.
        /// </summary>
        public static Color WithA(Color c, float a) => new Color(c.r, c.g, c.b, a);

        // ───────────────────── 스타일 헬퍼 ─────────────────────
        /// <summary>모서리=직각 규칙: 항상 0 — 인수는 무시한다.</summary>
        public static void Radius(VisualElement e, float r = RADIUS)
        {
            SetRadius(e, 0f);
        }

        /// <summary>직경 d의 원형 — 직각 규칙의 예외.</summary>
        public static void Circle(VisualElement e, float d) { SetRadius(e, d * 0.5f); }

        /// <summary>
        /// Writes the same radius to all four corners. For example, Circle with d 20 gives a radius
        /// of 10, which rounds an element that is 20 pixels square.
        /// </summary>
        static void SetRadius(VisualElement e, float r)
        {
            e.style.borderTopLeftRadius = r;
            e.style.borderTopRightRadius = r;
            e.style.borderBottomLeftRadius = r;
            e.style.borderBottomRightRadius = r;
        }

        /// <summary>
        /// Sets all four widths, then all four colors through BorderColor.
        /// </summary>
        public static void Border(VisualElement e, Color col, float w = 1f)
        {
            e.style.borderTopWidth = w;
            e.style.borderRightWidth = w;
            e.style.borderBottomWidth = w;
            e.style.borderLeftWidth = w;
            BorderColor(e, col);
        }

        public static void BorderColor(VisualElement e, Color col)
        {
            e.style.borderTopColor = col;
            e.style.borderRightColor = col;
            e.style.borderBottomColor = col;
            e.style.borderLeftColor = col;
        }

        // 굵기만 바꾼다 — 색은 유지
        public static void BorderWidth(VisualElement e, float w)
        {
            e.style.borderTopWidth = w;
            e.style.borderRightWidth = w;
            e.style.borderBottomWidth = w;
            e.style.borderLeftWidth = w;
        }

        /// <summary>
        /// Order is top, right, bottom, left, as in CSS shorthand.
        /// </summary>
        public static void Padding(VisualElement e, float t, float r, float b, float l)
        {
            e.style.paddingTop = t;
            e.style.paddingRight = r;
            e.style.paddingBottom = b;
            e.style.paddingLeft = l;
        }

        /// <summary>
        /// v applies to top and bottom and h to left and right. For example, StatusCard's (10, 14)
        /// gives 10 pixels above and below and 14 pixels at each side.
        /// </summary>
        public static void Padding(VisualElement e, float v, float h) => Padding(e, v, h, v, h);

        public static void Margin(VisualElement e, float t, float r, float b, float l)
        {
            e.style.marginTop = t;
            e.style.marginRight = r;
            e.style.marginBottom = b;
            e.style.marginLeft = l;
        }

        /// <summary>
        /// The radius argument goes to Radius, which ignores it, so the result always has square
        /// corners with a Line-colored border.
        /// </summary>
        public static void Solid(VisualElement e, Color bg, float radius = RADIUS)
        {
            e.style.backgroundColor = bg;
            Border(e, Line);
            Radius(e, radius);
        }

        /// <summary>절대배치(NaN = 미지정).</summary>
        public static void Abs(VisualElement e, float left, float top, float right, float bottom)
        {
            // A NaN side is not written, so Abs(e, 0, NaN, 0, NaN) pins only left and right and
            // leaves top and bottom as they were.
            e.style.position = Position.Absolute;
            if (!float.IsNaN(left)) e.style.left = left;
            if (!float.IsNaN(top)) e.style.top = top;
            if (!float.IsNaN(right)) e.style.right = right;
            if (!float.IsNaN(bottom)) e.style.bottom = bottom;
        }

        /// <summary>
        /// Pins all four edges to the parent at 0, so the element stretches over its parent's full
        /// area.
        /// </summary>
        public static void Fill(VisualElement e)
        {
            e.style.position = Position.Absolute;
            e.style.left = 0;
            e.style.top = 0;
            e.style.right = 0;
            e.style.bottom = 0;
        }
    }
}

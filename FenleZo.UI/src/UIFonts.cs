/*
 * Finds an OS-installed font that can draw Korean, wraps it in a TextCore FontAsset, and sets it
 * as the default font on element trees; it also provides UIGrid, a fixed grid of blank cells.
 * Every public member of UIFonts calls Ensure first, so the search runs lazily on first use and
 * its results are cached in static fields. Ensure tries the name candidates in order, falls back
 * to the first installed font, builds the asset, and adds emoji fallback assets only when a
 * command-line flag asks for them. UIGrid is independent and only builds layout.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.TextCore.Text;
using FenleZo.Core;

namespace FenleZo.UI {
    /// <summary>
    /// 한글/이모지 폴백 폰트. UI Toolkit 기본 폰트는 한글을 커버하지 못해 □로 그려진다.
    /// OS에 설치된 한글 폰트로 FontAsset을 만들어 요소 트리에 기본 폰트로 건다.
    /// </summary>
    public static class UIFonts {
        // 설치 목록에서 먼저 매칭을 시도한다. 환경별 후보를 여럿 둔다.
        private static readonly string[] KO_CANDIDATES = {
            "Apple SD Gothic Neo", "AppleSDGothicNeo-Regular", "AppleGothic",
            "Malgun Gothic", "맑은 고딕", "Gulim", "Dotum",
            "Noto Sans KR", "Noto Sans CJK KR", "NanumGothic", "Nanum Gothic", "Source Han Sans KR",
            "Arial",
        };
        // 이모지 폴백은 크래시 이력이 있어 기본 **비활성**이다. 명시 인자 "-emojifallback" 으로만 켠다.
        private static readonly string[] EMOJI_CANDIDATES = { "Segoe UI Symbol", "Noto Emoji", "Apple Symbols", "Arial Unicode MS" };

        /// <summary>
        /// Set before the search starts, so Ensure searches at most once; a failed search is never
        /// retried, and later calls return the same null results.
        /// </summary>
        private static bool _tried;
        private static Font _koFont;
        private static FontAsset _koAsset;

        public static FontAsset KoreanFontAsset {
            get { Ensure(); return _koAsset; }
        }
        public static Font KoreanFont {
            get { Ensure(); return _koFont; }
        }

        /// <summary>한글 폰트를 확보하지 못했는가(진단용). 확보 못 했다면 이 폴백이 아무 효과도 없다.</summary>
        public static bool Missing { get { Ensure(); return _koFont == null && _koAsset == null; } }

        /// <summary>요소 트리 루트 하나에 한글 폰트를 건다. FontAsset이 있으면 그것을,
        /// 없으면 레거시 Font를 쓴다.</summary>
        public static void Apply(VisualElement e) {
            if (e == null) { return; }
            Ensure();
            // The SDF asset is preferred; when only the legacy Font exists, both font style
            // properties are set from it, and when neither exists the element is left untouched.
            if (_koAsset != null) {
                e.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromSDFFont(_koAsset));
            } else if (_koFont != null) {
                e.style.unityFont = new StyleFont(_koFont);
                e.style.unityFontDefinition = new StyleFontDefinition(FontDefinition.FromFont(_koFont));
            }
        }

        private static void Ensure() {
            if (_tried) { return; }
            _tried = true;
            string[] installed;
            // A null result or an exception both become an empty list, which makes the loop below
            // try every candidate by name instead of filtering.
            try { installed = Font.GetOSInstalledFontNames() ?? new string[0]; }
            catch { installed = new string[0]; }
            // 설치 목록에서 이름으로 고른다(목록이 비어 있으면 후보 전부를 시도).
            foreach (string candidate in KO_CANDIDATES) {
                // The match is case-insensitive, so an installed "malgun gothic" still matches the
                // "Malgun Gothic" candidate.
                bool present = false;
                for (int i = 0; i < installed.Length; i++) {
                    if (string.Equals(installed[i], candidate, StringComparison.OrdinalIgnoreCase)) { present = true; break; }
                }
                // 설치 목록이 비었으면 후보 이름 그대로 OS에서 직접 찾기를 시도한다.
                if (installed.Length != 0 && !present) { continue; }
                try {
                    Font f = Font.CreateDynamicFontFromOSFont(candidate, 16);
                    if (f != null) {
                        _koFont = f;
                        Debug.Log("[UIFonts] OS 한글 폰트 선택: " + candidate);
                        // The first candidate that yields a non-null Font wins, so the order of
                        // KO_CANDIDATES is the priority order.
                        break;
                    }
                } catch (Exception ex) { Debug.Log("[UIFonts] 후보 '" + candidate + "' 실패: " + ex.Message); }
            }
            // 최후수단 — 설치된 첫 폰트로라도 시도(한글 커버리지는 보장 못 한다).
            if (_koFont == null && installed.Length != 0) {
                // An exception here is swallowed and leaves _koFont null, which the check below
                // then reports.
                try { _koFont = Font.CreateDynamicFontFromOSFont(installed[0], 16); } catch { }
                if (_koFont != null) { Debug.LogWarning("[UIFonts] 한글 후보를 못 찾아 '" + installed[0] + "' 로 대체 — 한글이 □로 보일 수 있습니다."); }
            }
            // Without any Font there is no asset and no emoji step; Apply then does nothing and
            // Missing returns true.
            if (_koFont == null) {
                Debug.LogWarning("[UIFonts] 폰트를 하나도 확보하지 못했습니다(설치 목록 " + installed.Length
                                 + "개) — " + "UI 글자가 렌더되지 않습니다. 정식 폰트 에셋(NotoSansKR 등) 도입이 필요합니다.");
                return;
            }
            try { _koAsset = FontAsset.CreateFontAsset(_koFont); }
            catch (Exception ex) { Debug.LogWarning("[UIFonts] FontAsset 생성 실패(레거시 Font로 폴백): " + ex.Message); }
            // If asset creation threw or returned null, _koFont is kept, so Apply uses the legacy
            // Font path; the emoji step is skipped because it needs the asset.
            if (_koAsset == null) { return; }
            bool wantEmoji = false;
            // Only an argument equal to "-emojifallback", ignoring case, enables the emoji step.
            foreach (string arg in Environment.GetCommandLineArgs()) {
                if (string.Equals(arg, "-emojifallback", StringComparison.OrdinalIgnoreCase)) { wantEmoji = true; break; }
            }
            if (!wantEmoji) {
                Debug.Log("[UIFonts] 이모지 폴백 **비활성**(기본) — 이모지는 □ 로 보입니다. 이 경로에서 크래시가 "
                          + "두 번 났고 실측상 글리프도 안 나와 얻는 것이 없습니다. "
                          + "재현 실험이 필요하면 -emojifallback 인자로 실행하세요.");
                return;
            }
            foreach (string emoji in EMOJI_CANDIDATES) {
                bool present = false;
                for (int i = 0; i < installed.Length; i++) {
                    if (string.Equals(installed[i], emoji, StringComparison.OrdinalIgnoreCase)) { present = true; break; }
                }
                // An empty installed list means every emoji candidate is tried; otherwise only the
                // installed ones are tried.
                if (installed.Length == 0 || present) {
                    try {
                        Font ef = Font.CreateDynamicFontFromOSFont(emoji, 16);
                        // A null font, a null asset or an exception moves on to the next
                        // candidate, while the first successful add stops the loop.
                        if (ef == null) { continue; }
                        FontAsset ea = FontAsset.CreateFontAsset(ef);
                        if (ea == null) { continue; }
                        // This break leaves the candidate loop without adding anything, so the
                        // check below treats the fallback table as empty and logs.
                        if (_koAsset.fallbackFontAssetTable == null) { break; }
                        _koAsset.fallbackFontAssetTable.Add(ea);
                        Debug.Log("[UIFonts] (진단) 이모지 폴백 폰트 선택: " + emoji + " (흑백)");
                    } catch (Exception ex2) { Debug.Log("[UIFonts] 이모지 후보 '" + emoji + "' 실패: " + ex2.Message); continue; }
                    break;
                }
            }
            if (_koAsset.fallbackFontAssetTable == null || _koAsset.fallbackFontAssetTable.Count == 0) {
                // 이모지 후보를 하나도 확보 못했을 때 — 설치 목록에서 기호계/이모지 계열(이름에 symbol·
                // emoji·dingbat 포함)을 최대 12개 찾아 로그에 기록해 둔다.
                StringBuilder sb = new StringBuilder();
                // n counts matches and the loop stops at 12; the n++ > 0 test puts a comma before
                // every match except the first, so three matches read "A, B, C".
                for (int i = 0, n = 0; i < installed.Length && n < 12; i++) {
                    string nl = installed[i].ToLowerInvariant();
                    if (nl.Contains("symbol") || nl.Contains("emoji") || nl.Contains("dingbat")) {
                        if (n++ > 0) { sb.Append(", "); }
                        sb.Append(installed[i]);
                    }
                }
                Debug.Log("[UIFonts] 이모지 폴백 폰트 미확보 — 이모지가 □로 보일 수 있습니다(크래시보다 낫다). "
                          + "설치 폰트 " + installed.Length + "개 중 기호계 후보: [" + sb + "]");
            }
        }
    }

    /// <summary>
    /// 카드/칸 격자의 골격. 여러 화면이 같은 모양을 그린다.
    /// cols 열 × rows 줄, 칸 간격은 각 칸의 오른쪽/아래 여백으로 준다(마지막 열·줄 제외).
    /// </summary>
    public sealed class UIGrid {
        public readonly VisualElement Root;
        /// <summary>
        /// Cells are row-major, so the cell at row r and column c is at index r * cols + c.
        /// </summary>
        public readonly VisualElement[] Cells;
        public readonly int Cols;
        public readonly int Rows;

        public UIGrid(int cols, int rows, float cellW, float cellH, float gap = 4f) {
            Cols = cols;
            Rows = rows;
            Root = new VisualElement();
            Root.style.flexDirection = FlexDirection.Row;
            Root.style.flexWrap = Wrap.Wrap;
            // The width is set to exactly fit one row: with cols 3, cellW 40 and gap 4 it is 120 +
            // 8 = 128, so wrapping breaks after every third cell.
            Root.style.width = cols * cellW + (cols - 1) * gap;
            Cells = new VisualElement[cols * rows];
            for (int i = 0; i < Cells.Length; i++) {
                var cell = new VisualElement();
                cell.style.width = cellW;
                cell.style.height = cellH;
                cell.style.alignItems = Align.Center;
                cell.style.justifyContent = Justify.Center;
                cell.style.overflow = Overflow.Hidden;
                Theme.Solid(cell, Theme.CellBg, 8f);
                // i % cols == cols - 1 marks the last column and i / cols == rows - 1 marks the
                // last row; with cols 3 and rows 2, cell 5 is in both and gets no margins.
                if (i % cols != cols - 1) { cell.style.marginRight = gap; }
                if (i / cols != rows - 1) { cell.style.marginBottom = gap; }
                Cells[i] = cell;
                Root.Add(cell);
            }
        }
    }
}

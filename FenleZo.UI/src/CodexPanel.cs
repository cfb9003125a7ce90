/*
 * Builds a modal info codex that starts hidden and lists biome specialties, foods and a farming
 * note. Build must run before Open, Hide or Close, since those touch the scrim it creates. Build
 * fills a full-size dimmed backdrop that holds one scrolling window, keeps each specialty row in a
 * list, and registers with WindowStack. Open reads the first base's biome and restyles only the
 * rows whose highlight changed, then shows the backdrop. Hide clears the flag and hides it.
 */
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>인포 버튼(정보)으로 여는 도감 창 — 지역 특산품 + 음식 + 농사.</summary>
    public sealed class CodexPanel : UIPanel, IUIWindow
    {
        /// <summary>
        /// Set only by Open and Hide, so IsOpen follows the backdrop's display state.
        /// </summary>
        private bool _open;
        /// <summary>
        /// Full-screen backdrop that also becomes Root; it stays null until Build runs.
        /// </summary>
        private VisualElement _scrim;

        /// <summary>창 층 순서(72).</summary>
        public override int Z => 72;
        public int Priority => 48;
        public bool IsOpen => _open;

        /// <summary>
        /// Stack-driven closing, the close button and backdrop clicks all end in Hide.
        /// </summary>
        public void Close() => Hide();

        public override void Build(VisualElement parent)
        {
            _scrim = new VisualElement { name = "codex" };
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.Rgba(6, 8, 12, 0.72f);
            _scrim.style.alignItems = Align.Center;
            _scrim.style.justifyContent = Justify.Center;
            // Hidden at build time; only Open switches it to Flex.
            _scrim.style.display = DisplayStyle.None;
            // Position picking lets the backdrop receive presses so a click outside the window can
            // close it.
            _scrim.pickingMode = PickingMode.Position;
            // The target check ignores presses that land on the window or its children, so only
            // the bare backdrop closes it.
            _scrim.RegisterCallback<PointerDownEvent>(e => { if (e.target == _scrim) Hide(); });

            var panel = ScrollStyle.Vertical();
            panel.style.width = 420;
            // Fixed 420 width, capped at 94% width and 80% height so the window fits small
            // screens.
            panel.style.maxWidth = Length.Percent(94f);
            panel.style.maxHeight = Length.Percent(80f);
            Theme.Padding(panel, 4f, 8f);
            Widgets.Window(panel, true);
            _scrim.Add(panel);
            // Rows go into the scroll view's content container so long lists scroll inside the
            // window.
            VisualElement content = panel.contentContainer;
            content.Add(Widgets.Title("정보 도감"));

            content.Add(Widgets.Section("지역 특산품 (나오는 위치)"));
            Note(content, "거점이 위치한 바이옴의 특산품을 거점이 8초마다 자동 생산합니다. 특산품은 거점 업그레이드에 필요하며, 향후 멀티플레이에서 다른 지역 특산품을 교역해야 상위 발전이 가능합니다.");
            // BIOME_ORDER and BIOME_NAME are parallel arrays indexed by i; adding a biome means
            // extending both in the same position.
            for (int i = 0; i < BIOME_ORDER.Length; i++)
            {
                BiomeType bt = BIOME_ORDER[i];
                Specialty s = Biomes.SPECIALTY[bt];
                SpecRow sr = new SpecRow { Bt = bt };
                // Both captions are built once here, so Open swaps strings without building new
                // ones.
                sr.PlainDesc = BIOME_NAME[i] + " 거점";
                sr.HereDesc = sr.PlainDesc + " (내 거점)";
                // The row and its description label are kept so Open can recolor the border and
                // text later.
                sr.E = InfoRow(content, s.Icon, s.Name, sr.PlainDesc, out sr.Desc);
                _specRows.Add(sr);
            }

            content.Add(Widgets.Section("음식 (허기 회복)"));
            Note(content, "음식은 직접 먹습니다 — 가방에서 우클릭하거나, 퀵슬롯에 넣고 숫자키를 누르세요. 허기 30 밑이면 경고가, 10 밑이면 체력이 깎입니다.");
            Note(content, "물은 물가에서 길어(F) 가방에서 마십니다. 갈증은 허기보다 빨리 닳고, 10 밑이면 탈수로 체력이 깎여요. 물은 시멘트·벽돌 재료이기도 합니다.");
            // One row per entry in Food.FOOD, in the dictionary's enumeration order.
            foreach (KeyValuePair<string, FoodDef> kv in Food.FOOD)
            {
                FoodDef fd = kv.Value;
                // Hunger is rounded to an int and passed through NumStr's cache; the label is
                // discarded because food rows never change.
                InfoRow(content, fd.Icon, fd.Name, "허기 +" + NumStr.Of(MathJs.RoundI(fd.Hunger)) + " · " + fd.Src, out _);
            }

            content.Add(Widgets.Section("농사"));
            Note(content, "배치 모드에서 밭을 거점 영역에 설치하면 6초마다 밭작물(음식)을 자동 생산합니다. 밭을 여러 개 지을수록 생산량이 늘어납니다.");

            Button btn = Widgets.Button("닫기", Hide);
            btn.style.alignSelf = Align.Center;
            btn.style.marginTop = 8f;
            Theme.Padding(btn, 8f, 22f);
            content.Add(btn);

            Root = _scrim;
            parent.Add(_scrim);
            WindowStack.Register(this);
        }

        /// <summary>
        /// Adds a muted 12-size paragraph that wraps instead of running off the window.
        /// </summary>
        private static void Note(VisualElement parent, string text)
        {
            Label l = Widgets.Text(text, 12, Theme.Muted);
            l.style.whiteSpace = WhiteSpace.Normal;
            Theme.Padding(l, 4f, 8f);
            parent.Add(l);
        }

        /// <summary>
        /// Builds a pill row of icon, bold name and right-aligned description, and hands back the
        /// description label through descLbl.
        /// </summary>
        private static VisualElement InfoRow(VisualElement parent, string icon, string name, string desc, out Label descLbl)
        {
            VisualElement row = Widgets.Pill(Theme.Rgba(30, 32, 38, 0.85f));
            row.style.minHeight = 34;
            row.style.marginBottom = 6;
            Theme.Padding(row, 6f, 12f);
            Label ic = Widgets.Text(icon, 18, Theme.Text);
            ic.style.width = 24;
            ic.style.unityTextAlign = TextAnchor.MiddleCenter;
            row.Add(ic);
            Label nm = Widgets.Text(name, 13, Theme.Text, bold: true);
            nm.style.minWidth = 96;
            nm.style.marginLeft = 10;
            row.Add(nm);
            descLbl = Widgets.Text(desc, 12, Theme.Muted);
            // Auto left margin pushes the description to the row's right edge.
            descLbl.style.marginLeft = StyleKeyword.Auto;
            descLbl.style.unityTextAlign = TextAnchor.MiddleRight;
            row.Add(descLbl);
            parent.Add(row);
            return row;
        }

        /// <summary>열 때 현재 거점 바이옴을 강조(테두리)한다.</summary>
        public void Open(Sim.Sim sim)
        {
            // Stays -1 when there is no sim, no base system, no bases, or the first base has no
            // biome.
            int cur = -1;
            if (sim != null && sim.Base != null && sim.Base.Bases.Count > 0)
            {
                // Only the first base decides the highlight.
                Base b = sim.Base.Bases[0];
                if (b.Biome != null) cur = b.Biome.Value;
            }
            for (int i = 0; i < _specRows.Count; i++)
            {
                SpecRow sr = _specRows[i];
                bool hi = (int)sr.Bt == cur;
                // Restyles only when the highlight changes or the label is empty. For example, a
                // first Open with the base in Forest changes only the Forest row to gold with
                // HereDesc; a later Open in Desert reverts Forest and highlights Desert.
                if (sr.Hi != hi || sr.Desc.text.Length <= 0)
                {
                    sr.Hi = hi;
                    Theme.BorderColor(sr.E, hi ? Theme.Gold : Theme.Line);
                    sr.Desc.text = hi ? sr.HereDesc : sr.PlainDesc;
                    sr.Desc.style.color = hi ? Theme.Gold : Theme.Muted;
                }
            }
            _open = true;
            _scrim.style.display = DisplayStyle.Flex;
        }

        public void Hide()
        {
            _open = false;
            _scrim.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Nothing updates per frame; contents refresh only when Open runs.
        /// </summary>
        public override void Tick(Sim.Sim sim, float dt) { }

        // ---- data ----
        private static readonly BiomeType[] BIOME_ORDER = { BiomeType.Meadow, BiomeType.Forest, BiomeType.Desert, BiomeType.Snow, BiomeType.Volcanic, BiomeType.Swamp, BiomeType.Ancient };
        /// <summary>
        /// Same length and order as BIOME_ORDER.
        /// </summary>
        private static readonly string[] BIOME_NAME = { "초원", "숲", "사막", "설원", "화산", "늪지", "고대 유적" };

        /// <summary>
        /// Per-biome row state, so Open can compare against the last highlight applied.
        /// </summary>
        private sealed class SpecRow
        {
            public VisualElement E;
            public Label Desc;
            public BiomeType Bt;
            public string PlainDesc;
            public string HereDesc;
            /// <summary>
            /// Starts false, so the first Open only restyles the highlighted row.
            /// </summary>
            public bool Hi;
        }
        /// <summary>
        /// Capacity 8 covers the seven biome rows.
        /// </summary>
        private readonly List<SpecRow> _specRows = new List<SpecRow>(8);
    }
}

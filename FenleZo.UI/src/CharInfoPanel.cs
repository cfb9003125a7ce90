/*
 * Shows a modal character sheet built from the simulation's player and environment each time it
 * opens. Build must run first: it creates the hidden scrim and scrolling window and registers the
 * panel with WindowStack. Open stores the nickname and day count, shows the scrim and calls
 * Render, which clears the body and rebuilds every row. Values therefore stay as they were at
 * opening until Open is called again. ActionRadar draws the six-axis behaviour chart with
 * Painter2D and positions its text through Pt and Place. Close hides the scrim and is reached by
 * tapping outside the window or by the close button.
 */
using System;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>
    /// 캐릭터 정보 모달. 닉네임·직업·생존 기록, 환경 상태(기온·계절·바이옴·적설·토양),
    /// 플레이 성향 방사형 차트, 전투 능력치, 단련 포인트(누르면 단련 트리 열기), 1차 스탯(STR/VIT/AGI/INT),
    /// 무기 숙련 레벨, 장비 슬롯(주무기·방어구).
    /// </summary>
    public sealed class CharInfoPanel : UIPanel, IUIWindow
    {
        /// <summary>
        /// Korean weapon-line names, looked up in Render by the numeric WeaponLine value rather
        /// than by loop index.
        /// </summary>
        private static readonly string[] LINE_KO = { "근접", "원거리", "암살", "마법" };
        /// <summary>
        /// Sets the order in which the mastery rows are listed.
        /// </summary>
        private static readonly WeaponLine[] LINES =
            { WeaponLine.Melee, WeaponLine.Ranged, WeaponLine.Assassin, WeaponLine.Magic };
        // 성향 방사형 차트의 6축 라벨(DrawRadar 순서 — ACTION_STATS_DOM)
        private static readonly string[] AX_LABEL = { "전투", "채집", "제작", "건설", "탐험", "생활" };

        /// <summary>
        /// Full-screen backdrop that is also the panel Root; its display style is what the user
        /// sees, while _open is what IsOpen reports.
        /// </summary>
        private VisualElement _scrim;
        /// <summary>
        /// Scroll view content container that Render empties and refills on every Open.
        /// </summary>
        private VisualElement _body;
        private bool _open;
        /// <summary>
        /// Day count passed to Open, shown as days survived.
        /// </summary>
        private int _days;

        public override int Z => Theme.Z_CHARINFO; // Layer.Modal — 단일 레이어 풀스크린 모달(= hud.ts openPanel('charinfo'))

        // ─── IUIWindow ── 풀스크린 모달(타이틀/게임오버 위에도): depth 48 = CHAR_INFO(z70). ──
        public int Priority => 48;
        public bool IsOpen => _open;
        /// <summary>
        /// Leaves the body contents in place, since the next Open rebuilds them; skips hiding when
        /// Build has not run yet.
        /// </summary>
        public void Close() { _open = false; if (_scrim != null) _scrim.style.display = DisplayStyle.None; }
        /// <summary>
        /// Invoked when the mastery row is pressed; if it is null, the press does nothing.
        /// </summary>
        public Action OnOpenPassiveTree;    // 단련 — 맵 탭에서 트리 열기(CharInfoPanel.js onOpenPassiveTree)

        public override void Build(VisualElement parent)
        {
            _scrim = new VisualElement { name = "char-info" };
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.ModalScrim;
            _scrim.style.alignItems = Align.Center;
            _scrim.style.justifyContent = Justify.Center;
            _scrim.style.display = DisplayStyle.None;
            _scrim.pickingMode = PickingMode.Position;
            // Closes only when the press lands on the scrim itself. Presses inside the window have
            // a descendant as target and are ignored.
            _scrim.RegisterCallback<PointerDownEvent>(e => { if (e.target == _scrim) Close(); });

            var scroll = ScrollStyle.Vertical();
            scroll.style.width = 360;
            // Window height is capped at half of the parent; taller content scrolls.
            scroll.style.maxHeight = Length.Percent(50);
            _body = scroll.contentContainer;
            Widgets.Window(scroll);
            _scrim.Add(scroll);

            Root = _scrim; parent.Add(_scrim);
            WindowStack.Register(this);             // IUIWindow 레지스트리(hud.ts HUD_PANEL_Z charinfo:70, CHAR_INFO depth 48)
        }

        /// <summary>맵 탭의 CHARACTER INFO 버튼 → 모달 오픈(onOpenPanel 'charinfo').</summary>
        public void Open(Sim.Sim sim, string nickname, int days)
        {
            // A null nickname becomes empty, which Render shows as "-". Open needs Build to have
            // run, because it uses _scrim directly.
            _nickname = nickname ?? ""; _days = days;
            _open = true;
            _scrim.style.display = DisplayStyle.Flex;
            Render(sim);
        }

        private string _nickname = "";

        private void Render(Sim.Sim sim)
        {
            _body.Clear();
            // With no player the body stays empty, but the modal is still shown.
            var a = sim.Player; if (a == null) return;
            // 자동 능력치 보정 없음(사이클 ⑥) — 파생 능력치는 모두 원본 소스에서만 유래.
            string title = Progression.ResolveTitle(a.Mastery);

            // Attack rate per second, with the interval floored at 0.01 so a zero interval never
            // divides: 0.5 s gives 2.00/s and 0 gives 100/s.
            float multiHzView = 1f / Mathf.Max(0.01f, a.AttackInterval);

            _body.Add(Widgets.Title("캐릭터 정보"));
            _body.Add(Row("닉네임", string.IsNullOrEmpty(_nickname) ? "-" : _nickname, Theme.Text));
            _body.Add(Row("직업", title, Theme.Green));
            _body.Add(Row("생존 / 처치 / 사망", $"{_days}일 · {a.Kills} · {a.Deaths}", Theme.Text));

            // 환경 상태
            _body.Add(Widgets.Section("환경 상태"));
            BiomeType bio = sim.PlayerBiome;
            BiomeClimate cl = Climate.Of(bio);
            float tC = sim.TemperatureC;
            // Seasonless biomes show a fixed phrase instead of the current season name.
            string season = cl.Seasonless ? "계절 영향 없음" : sim.SeasonName;
            // Warning color at 0°C or below and at 40°C or above.
            _body.Add(Row("현재 기온", $"{tC:0}°C", (tC <= 0 || tC >= 40) ? Theme.Warn : Theme.Text));
            _body.Add(Row("계절 / 바이옴", $"{season} · {BiomeDefs.Get(bio).Name}", Theme.Text2));
            _body.Add(Row("바이옴 기온 범위", $"{cl.MinC:0} ~ {cl.MaxC:0}°C", Theme.Muted));
            // Snow depth is shown as a fraction times 100, so 0.35 reads 35%. Mud above 0.55 reads
            // 진창, above 0.18 reads 질퍽함, and anything lower reads 마름.
            _body.Add(Row("적설 / 토양", $"{sim.SnowDepth * 100f:0}% · {(sim.Mud > 0.55f ? "진창" : sim.Mud > 0.18f ? "질퍽함" : "마름")}", Theme.Text));

            // 방사형 — 게임 안 활동으로 채워지는 능력(행동 통계). 6각 축 + 다각형 + 축별 수치.
            _body.Add(Widgets.Section("플레이 성향 (행동 통계)"));
            var radarWrap = new VisualElement();
            radarWrap.style.alignItems = Align.Center;
            Theme.Solid(radarWrap, Theme.Rgba(30, 32, 38, 0.6f), 0);
            Theme.Padding(radarWrap, 4, 0, 2, 0);
            radarWrap.Add(ActionRadar(a.ActionStats));
            _body.Add(radarWrap);

            // 전투
            _body.Add(Widgets.Section("전투 능력치"));
            // Hp is clamped at 0 and rounded up, so 0.2 HP shows 1 rather than 0.
            _body.Add(Row("체력", $"{Mathf.CeilToInt(Mathf.Max(0, a.Hp))} / {a.MaxHp:0}", Theme.Text));
            _body.Add(Row("공격력 / 방어력", $"{a.Atk:0} / {a.Def:0}", Theme.Gold));
            _body.Add(Row("사거리 / 공격속도", $"{a.Range:0} · {multiHzView:0.00}/s", Theme.Text));

            // 단련 포인트 — 단련 창 트리거
            _body.Add(Widgets.Section("단련"));
            var masteryRow = Widgets.Row();
            Theme.BorderColor(masteryRow, Theme.WithA(Theme.Accent, 0.25f));
            masteryRow.Add(Widgets.Key("단련 포인트"));
            masteryRow.Add(Widgets.Value(a.SkillPoints.ToString(), Theme.Gold));
            var openTreeLbl = Widgets.Text("트리 열기 ▸", 12, Theme.Orange, true);
            openTreeLbl.style.marginLeft = 10;
            masteryRow.Add(openTreeLbl);
            // StopPropagation keeps the press from bubbling to ancestor handlers such as the
            // scrim's.
            masteryRow.RegisterCallback<PointerDownEvent>(ev => { OnOpenPassiveTree?.Invoke(); ev.StopPropagation(); });
            _body.Add(masteryRow);

            // 스탯
            _body.Add(Widgets.Section("1차 스탯"));
            var statsRow = Widgets.Row(false);
            statsRow.style.justifyContent = Justify.SpaceAround;
            AddStat(statsRow, "STR", a.Stats.STR);
            AddStat(statsRow, "VIT", a.Stats.VIT);
            AddStat(statsRow, "AGI", a.Stats.AGI);
            AddStat(statsRow, "INT", a.Stats.INT);
            _body.Add(statsRow);

            // 숙련
            _body.Add(Widgets.Section("무기 숙련 레벨"));
            for (int i = 0; i < LINES.Length; i++)
            {
                // Converts raw mastery to a level; levels above 1 are drawn in gold.
                int ml = Progression.MasteryLevel(a.Mastery[LINES[i]]);
                // The label lines up only while the WeaponLine values run 0 to 3 in the same order
                // as LINE_KO.
                _body.Add(Row(LINE_KO[(int)LINES[i]], "Lv " + ml, ml > 1 ? Theme.Gold : Theme.Text));
            }

            // 장비 슬롯: 주무기 = 무기 아이콘(ItemMeta.IconOf) + 무기 이름(없으면 맨손), 방어구 = 이름만.
            _body.Add(Widgets.Section("장비"));
            var paperdoll = new VisualElement();
            paperdoll.style.flexDirection = FlexDirection.Row;
            string wKey = a.EquippedWeapon;
            WeaponItem wd = null;
            // TryGetValue leaves wd null for unknown keys, so an empty or unknown weapon shows 맨손
            // with no icon.
            if (!string.IsNullOrEmpty(wKey)) WeaponItems.WEAPON_ITEMS.TryGetValue(wKey, out wd);
            paperdoll.Add(PaperSlot(wd != null ? ItemMeta.IconOf(wKey) : "", "주무기",
                wd != null ? wd.Name : "맨손"));
            // The armor slot always passes an empty icon and shows 없음 when no name is set.
            paperdoll.Add(PaperSlot("", "방어구", string.IsNullOrEmpty(a.EquipName) ? "없음" : a.EquipName));
            _body.Add(paperdoll);

            var close = Widgets.Button("닫기", Close);
            close.style.alignSelf = Align.Center; close.style.marginTop = 6;
            _body.Add(close);
        }

        private static VisualElement Row(string k, string v, Color col)
        {
            var r = Widgets.Row(); r.Add(Widgets.Key(k)); r.Add(Widgets.Value(v, col)); return r;
        }

        private static void AddStat(VisualElement parent, string k, float v)
        {
            var cell = new VisualElement(); cell.style.flexDirection = FlexDirection.Row;
            cell.Add(Widgets.Text(k + " ", 13, Theme.Text2, false));
            // Stats are rounded to whole numbers for display.
            cell.Add(Widgets.Text(v.ToString("0"), 13, Theme.Gold, true));
            parent.Add(cell);
        }

        /// <summary>장비 칸 — 아이콘 + 라벨 + 값.</summary>
        private static VisualElement PaperSlot(string icon, string label, string value)
        {
            // flexGrow 1 lets the two equipment slots share the row width.
            var cell = new VisualElement
            {
                style =
                {
                    flexGrow = 1, flexDirection = FlexDirection.Row, alignItems = Align.Center,
                    marginRight = 8,
                },
            };
            Theme.Solid(cell, Theme.Rgba(30, 32, 38, 0.78f), 8);
            Theme.Border(cell, Theme.WithA(Theme.Accent, 0.22f));
            Theme.Padding(cell, 9, 12);
            // The icon is drawn as text in a fixed 34-wide centered cell, so an empty icon still
            // keeps the labels aligned across slots.
            var iw = Widgets.Text(icon, 22, Theme.Text, false);
            iw.style.width = 34; iw.style.unityTextAlign = TextAnchor.MiddleCenter;
            cell.Add(iw);
            var col = new VisualElement();
            col.style.marginLeft = 9;
            col.Add(Widgets.Text(label, 10, Theme.Green, true));
            col.Add(Widgets.Text(value, 13, Theme.Text, true));
            cell.Add(col);
            return cell;
        }

        /// <summary>행동 통계 방사형 차트(1:1 JS drawActionRadar) — "플레이 성향". 6축:
        /// 전투→채집→제작→건설→탐험→생활(시계 방향, 12시부터). 값 = ActionStats 원시치(반올림, 0 미만은 0).
        /// 축 격자 3단(0.34·0.67·1) + 축 선 + 녹색 다각형(반투명 채움+선) + 꼭짓점 골드 점 + 축별 라벨·수치.</summary>
        public static VisualElement ActionRadar(ActionStats stats, float w = 260f, float h = 236f)
        {
            // Values are rounded and negatives clamped to 0. This order fixes the axis order and
            // must match AX_LABEL.
            int[] vals =
            {
                Mathf.Max(0, MathJs.RoundI(stats.Combat)), Mathf.Max(0, MathJs.RoundI(stats.Gather)),
                Mathf.Max(0, MathJs.RoundI(stats.Craft)), Mathf.Max(0, MathJs.RoundI(stats.Build)),
                Mathf.Max(0, MathJs.RoundI(stats.Explore)), Mathf.Max(0, MathJs.RoundI(stats.Life)),
            };
            // The scale is the largest value: with {10,5,0,0,0,0}, combat reaches the full radius
            // and gather half of it. Starting at 1 keeps the divisor non-zero.
            int max = 1;                                         // Math.max(1,...) — 전 축 0이면 max 1(격자·라벨 보존)
            for (int i = 0; i < 6; i++) if (vals[i] > max) max = vals[i];
            // Center and radius are fixed pixel positions that fit the default 260×236 box; w and
            // h only size the element.
            const float cx = 130f, cy = 118f, rr = 74f;

            var box = new VisualElement();
            box.style.width = w; box.style.height = h;
            box.pickingMode = PickingMode.Ignore;
            // Runs on each repaint using the vals and max captured at creation, so the chart does
            // not follow later stat changes.
            box.generateVisualContent += (MeshGenerationContext mgc) =>
            {
                Painter2D p = mgc.painter2D;
                // Grid rings sit at about one third, two thirds and the full radius.
                float[] levels = { 0.34f, 0.67f, 1f };
                p.strokeColor = new Color(1f, 1f, 1f, 0.10f); p.lineWidth = 1f;
                for (int l = 0; l < levels.Length; l++)          // 격자 6각 3단
                {
                    p.BeginPath();
                    for (int i = 0; i < 6; i++)
                    {
                        Vector2 q = Pt(cx, cy, i, rr * levels[l]);
                        if (i == 0) p.MoveTo(q); else p.LineTo(q);
                    }
                    p.ClosePath(); p.Stroke();
                }
                p.strokeColor = new Color(1f, 1f, 1f, 0.08f);
                for (int i = 0; i < 6; i++)                      // 축 선
                {
                    p.BeginPath(); p.MoveTo(new Vector2(cx, cy)); p.LineTo(Pt(cx, cy, i, rr)); p.Stroke();
                }
                p.fillColor = new Color(0.486275482f, 1f, 0.541176498f, 0.22f);   // rgba(124,255,138,0.22) 채움
                p.strokeColor = Theme.Green; p.lineWidth = 2f;   // #7cff8a 선
                p.BeginPath();                                   // 다각형
                for (int i = 0; i < 6; i++)
                {
                    Vector2 q = Pt(cx, cy, i, rr * (vals[i] / (float)max));
                    if (i == 0) p.MoveTo(q); else p.LineTo(q);
                }
                // Fill comes before Stroke so the outline is drawn over the translucent fill.
                p.ClosePath(); p.Fill(); p.Stroke();
                p.fillColor = Theme.Gold;
                for (int i = 0; i < 6; i++)                      // 꼭짓점 점
                {
                    // Dots are placed at the same scaled points as the polygon corners.
                    p.BeginPath(); p.Arc(Pt(cx, cy, i, rr * (vals[i] / (float)max)), 2.6f, Angle.Degrees(0f), Angle.Degrees(360f)); p.Fill();
                }
            };

            // Checked separately from max, because max is 1 even when every axis is 0.
            bool allZero = true;
            for (int i = 0; i < 6; i++) if (vals[i] != 0) { allZero = false; break; }

            for (int i = 0; i < 6; i++)                          // 라벨 + 수치(축 바깥)
            {
                // Labels sit 15 past the outer ring, at radius 89: axis 0 lands at (130,29) and
                // axis 1 at about (207,74).
                Vector2 lp = Pt(cx, cy, i, rr + 15f);
                // Points within 6 of the vertical center line are centered; left-side labels are
                // right-aligned so the text extends away from the chart. Axis 0 becomes
                // UpperCenter and axis 1 becomes UpperLeft.
                TextAnchor ax = Mathf.Abs(lp.x - cx) < 6f ? TextAnchor.UpperCenter : (lp.x < cx ? TextAnchor.UpperRight : TextAnchor.UpperLeft);
                // Top labels shift up 2, bottom labels down 10 and side labels 3. The name is then
                // placed 8 above that y and the number 5 below it.
                float nudge = (lp.y < cy - 6f) ? -2f : (lp.y > cy + 6f ? 10f : 3f);
                var l = Widgets.Text(AX_LABEL[i], 12, Theme.Text2, true);
                Place(box, l, lp.x, lp.y + nudge - 8f, ax);      // 라벨
                var nl = Widgets.Text(vals[i].ToString(), 10, Theme.Gold, true);
                Place(box, nl, lp.x, lp.y + nudge + 5f, ax);     // 수치
            }

            if (allZero)
            {
                var em = Widgets.Text("아직 기록 없음", 11, Theme.Muted, false);
                // The empty-state note sits just above the chart center, over the collapsed
                // polygon.
                Place(box, em, cx, cy - 4f, TextAnchor.UpperCenter);
            }
            return box;
        }

        private static Vector2 Pt(float cx, float cy, int i, float r)
        {
            // Axis i lies 60° clockwise from 12 o'clock; UI y grows downward, so -90° points up.
            float a = (-90f + i * 60f) * Mathf.Deg2Rad;          // -90 = 12시 시작
            return new Vector2(cx + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r);
        }

        /// <summary>절대좌표(left/top) 라벨 — 폭 70 칸 안에서 왼쪽/오른쪽/가운데 정렬.</summary>
        private static void Place(VisualElement parent, Label l, float x, float y, TextAnchor anchor)
        {
            l.style.position = Position.Absolute;
            l.style.top = y;
            l.style.whiteSpace = WhiteSpace.NoWrap;
            l.pickingMode = PickingMode.Ignore;
            // A 70-wide box starts at x for left alignment, ends at x for right alignment, and
            // otherwise extends 35 each way, so the text hugs the anchor point.
            if (anchor == TextAnchor.UpperLeft) { l.style.left = x; l.style.width = 70f; l.style.unityTextAlign = TextAnchor.UpperLeft; }
            else if (anchor == TextAnchor.UpperRight) { l.style.left = x - 70f; l.style.width = 70f; l.style.unityTextAlign = TextAnchor.UpperRight; }
            else { l.style.left = x - 35f; l.style.width = 70f; l.style.unityTextAlign = TextAnchor.UpperCenter; }
            parent.Add(l);
        }
    }
}

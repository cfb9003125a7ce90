/*
 * Builds a collapsible shelter summary box and refreshes it from the simulation about once per
 * second. Build creates the header, one label row per statistic and a manage button, and must run
 * before Tick, because Tick writes into Root and those labels. Tick shows the panel only while a
 * base exists and there is at least one worker or house. It counts workers, homed workers and
 * resting workers and averages satisfaction in one pass. Each label is rewritten only when its
 * cached last value differs from the new one.
 */
using System;
using FenleZo.Audio;
using FenleZo.Core;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>
    /// 쉘터 HUD — BaseFlow.renderHud(ttHpWrap 패널의 js-src 리빌드판).
    ///
    /// 패널은 거점이 있고 생존자나 집이 있을 때만 보인다. 접힘 상태는
    /// 세션 동안 유지된다.
    /// </summary>
    public sealed class ShelterHudPanel : UIPanel
    {
        /// <summary>
        /// Tick does its work at most once per this many seconds of accumulated dt.
        /// </summary>
        const float REFRESH = 1f;
        public override int Z => 58; // hud 층 아래

        /// <summary>
        /// Header clicks flip this flag; it starts expanded and lives only as long as this panel
        /// instance.
        /// </summary>
        bool _open = true;
        /// <summary>
        /// Countdown to the next refresh; it starts at zero, so the first Tick refreshes at once.
        /// </summary>
        float _cd;

        /// <summary>
        /// Raised by the manage button after the UI sound; the null-conditional call lets it stay
        /// unset.
        /// </summary>
        public Action OnManage;

        VisualElement _body;
        Label _caret;
        Label _tier, _pop, _house, _food, _sat, _rest;

        /// <summary>
        /// Every cache starts at int.MinValue, which no real count equals, so the first visible
        /// refresh writes every row.
        /// </summary>
        int _lastTier = int.MinValue, _lastPop = int.MinValue, _lastCap = int.MinValue,
            _lastHouse = int.MinValue, _lastHomed = int.MinValue, _lastFood = int.MinValue,
            _lastSat = int.MinValue, _lastRest = int.MinValue;
        /// <summary>
        /// False matches the hidden Root set at the end of Build, so display is only touched when
        /// visibility actually changes.
        /// </summary>
        bool _lastHas = false;

        public override void Build(VisualElement parent)
        {
            Root = new VisualElement { name = "shelter-hud" };
            Theme.Abs(Root, 8f, 44f, float.NaN, float.NaN);
            Root.style.width = 190f;
            Root.style.flexDirection = FlexDirection.Column;
            Theme.Padding(Root, 4f, 4f);

            // ── 접힘 헤더(라벨 + 키캡 + 캐럿) — js `.heroHudHdr`
            var hdr = Widgets.Pill(Theme.RowBg);
            Theme.Padding(hdr, 6f, 10f);
            hdr.style.marginBottom = 3f;
            Widgets.AttachHover(hdr);

            var lab = Widgets.Text("쉘터", 12, Theme.Accent, bold: true);
            lab.style.flexGrow = 1f;
            lab.style.letterSpacing = 2f;
            lab.pickingMode = PickingMode.Ignore;
            hdr.Add(lab);
            hdr.Add(Widgets.KeyCap(UiHints.FreeCursorKey));
            _caret = Widgets.Text("▾", 10, Theme.Muted);
            _caret.style.marginLeft = 6f;
            _caret.pickingMode = PickingMode.Ignore;
            hdr.Add(_caret);
            // Only the primary button toggles the body, and stopping propagation keeps the press
            // from reaching parent elements.
            hdr.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button != 0) return;
                AudioService.PlayUi();
                _open = !_open;
                // _body is assigned later in Build, but this handler can only run after Build
                // finishes, so it is set by then.
                _body.style.display = _open ? DisplayStyle.Flex : DisplayStyle.None;
                _caret.text = _open ? "▾" : "▸";
                e.StopPropagation();
            });
            Root.Add(hdr);

            // ── 본문
            _body = new VisualElement();
            _body.style.flexDirection = FlexDirection.Column;
            Root.Add(_body);

            _tier = MakeRow("단계");
            _pop = MakeRow("인구");
            _house = MakeRow("집·침상");
            _food = MakeRow("식량(유지)");
            _sat = MakeRow("평균 만족");
            _rest = MakeRow("휴식 중");

            // ── 관리 버튼
            Button manage = Widgets.Button("생존자 관리", () => { AudioService.PlayUi(); OnManage?.Invoke(); });
            Theme.Padding(manage, 7f, 6f);
            manage.style.fontSize = 12f;
            manage.style.marginTop = 3f;
            Widgets.AccentEdge(manage);
            Tip.I?.Attach(manage, UiHints.ClickHintText("생존자 관리"));
            _body.Add(manage);

            var hint = new VisualElement();
            hint.style.flexDirection = FlexDirection.Row;
            hint.style.alignItems = Align.Center;
            hint.style.marginTop = 3f;
            hint.pickingMode = PickingMode.Ignore;
            hint.Add(Widgets.KeyCap(UiHints.FreeCursorKey));
            var mut = Widgets.Text("+클릭으로 조작", 10, Theme.Muted);
            mut.style.marginLeft = 5f;
            mut.pickingMode = PickingMode.Ignore;
            hint.Add(mut);
            _body.Add(hint);

            // Root stays hidden until a Tick finds the visibility condition true.
            Root.style.display = DisplayStyle.None; // 첫 Tick에서 거점 유무로 결정
            parent.Add(Root);
        }

        /// <summary>
        /// Appends a pill with a muted caption and a gold value placeholder "-" to _body, and
        /// returns the value label for Tick to overwrite.
        /// </summary>
        Label MakeRow(string label)
        {
            var row = Widgets.Pill(default);
            Theme.Padding(row, 4f, 10f); // js `padding:4px 10px`
            row.style.marginBottom = 3f;
            var l = Widgets.Text(label, 12, Theme.Muted);
            row.Add(l);
            var v = Widgets.Value("-", Theme.Gold);
            v.style.fontSize = 12f;
            row.Add(v);
            _body.Add(row);
            return v;
        }

        public override void Tick(Sim.Sim sim, float dt)
        {
            _cd -= dt;
            if (_cd > 0f) return;
            _cd = REFRESH;
            // The null check comes after the countdown reset, so a null sim still waits a full
            // period before the next try.
            if (sim == null) return;

            int cnt = sim.Workers.Count;
            int ht = sim.HouseCount();
            // A base with zero workers and zero houses still hides the panel; with no base it is
            // hidden whatever the counts.
            bool has = sim.Base.Bases.Count > 0 && (cnt > 0 || ht > 0);
            if (_lastHas != has)
            {
                _lastHas = has;
                Root.style.display = has ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // While hidden, nothing else is computed and the caches keep their old values.
            if (!has) return;

            int cap = sim.ShelterCapacity();
            int food = sim.ShelterFood();
            // 파생 값 — 숫자가 바뀔 때만 문자열을 만든다.
            int homed = 0, rested = 0;
            float satSum = 0f;
            for (int i = 0; i < cnt; i++)
            {
                var w = sim.Workers[i];
                satSum += w.Satisfaction;
                if (w.HomeBuildingId != null) homed++;
                if (w.Resting) rested++;
            }
            // Two workers at 40 and 62 give 51; with no workers the average is 0, so there is no
            // division by zero.
            int avgSat = cnt > 0 ? MathJs.RoundI(satSum / cnt) : 0;
            // A MaxTier of 0 is shown as Lv 1.
            int tier = sim.Base.MaxTier != 0 ? sim.Base.MaxTier : 1;
            if (_lastTier != tier)
            {
                _lastTier = tier;
                _tier.text = "Lv " + NumStr.Of(tier);
            }
            // A change in worker count also forces the house and food rows, because both texts
            // embed the count.
            bool popDirty = _lastPop != cnt;
            if (popDirty || _lastCap != cap)
            {
                _lastPop = cnt;
                _lastCap = cap;
                _pop.text = NumStr.Of(cnt) + " / " + NumStr.Of(cap) + "명";
            }
            if ((_lastHouse != ht || _lastHomed != homed) || popDirty)
            {
                _lastHouse = ht;
                _lastHomed = homed;
                // Three houses, two homed and five workers give "3채 · 2/5 입주".
                _house.text = NumStr.Of(ht) + "채 · " + NumStr.Of(homed) + "/" + NumStr.Of(cnt) + " 입주";
            }
            if (_lastFood != food || popDirty)
            {
                _lastFood = food;
                // js hudColorStyle 동급 — 식량이 2일치 미만으로 떨어지면 경고색.
                _food.text = NumStr.Of(food) + " (−" + NumStr.Of(cnt) + "/일)";
                // With five workers, food 9 gets the warning color and food 10 or more gets gold.
                _food.style.color = food < cnt * 2 ? Theme.Rgb(0xFF8A6A) : Theme.Gold;
            }
            if (_lastSat != avgSat)
            {
                _lastSat = avgSat;
                _sat.text = NumStr.Of(avgSat) + "%";
                // 55 and above is green, 35 to 54 is gold, and anything below 35 gets the warning
                // color.
                _sat.style.color = avgSat >= 55 ? Theme.Green : avgSat >= 35 ? Theme.Gold : Theme.Rgb(0xFF8A6A);
            }
            if (_lastRest != rested)
            {
                _lastRest = rested;
                _rest.text = NumStr.Of(rested) + "명";
            }
        }
    }
}

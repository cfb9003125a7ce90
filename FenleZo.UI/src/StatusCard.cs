/*
 * Builds a fixed 512×256 status card from UI Toolkit elements and refreshes it from the
 * simulation's player on each Tick. Build must run before Tick, because Tick returns early while
 * Root is null. Tick reads HP, stamina, resources, inventory, weapon mastery, climate and the
 * equipped weapon. It writes a label text or a style only when the newly computed value differs
 * from the cached one, so an unchanged frame writes nothing. Both segment bars use the Lit rule,
 * which turns a 0–1 fraction into a count of lit segments out of SEG_N.
 */
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>
    /// 상태 카드 512×256 — 스태미너 바 · 계절/기온 · 무기 숙련 레벨 · 체력 바(우측 저체력 표시 칸) ·
    ///   체력 / 자원 / 식량 / 물 수치 · 장착 무기와 내구도.
    /// 체력 바는 HP 비율만큼만 켜진다. 피격 시 붉은 히트 플래시. 체력 수치는 올림.
    /// </summary>
    public sealed class StatusCard
    {
        public const int W = 512;
        public const int H = 256;
        /// <summary>
        /// Number of segments in each bar; Lit scales a fraction by this count.
        /// </summary>
        const int SEG_N = 22;
        const float SEG_GAP = 3f;          // 세그먼트 간격
        const float BAR_H_MAIN = 14f;      // 체력 세그먼트 높이
        const float BAR_H_SUB = 7f;        // 보조 바 높이
        const float CAP_W = 14f;           // 체력 바 우측 저체력 표시 칸
        /// <summary>
        /// HP fraction at or below which the HP bar switches to Warn and the cap square lights.
        /// </summary>
        const float LOW_HP = 0.25f;
        /// <summary>
        /// Fill for unlit segments and for the cap square when it is off.
        /// </summary>
        static readonly Color SEG_OFF = new Color(0.06f, 0.08f, 0.11f, 0.85f); // 비활성 세그먼트
        static readonly Color C_HIT = new Color(1f, 0.32f, 0.28f);             // 히트 플래시

        public VisualElement Root { get; private set; }

        /// <summary>
        /// Filled by BuildSegBar left to right, so index i is lit exactly when i &lt; the lit
        /// count.
        /// </summary>
        readonly VisualElement[] _hpSeg = new VisualElement[SEG_N];
        readonly VisualElement[] _stSeg = new VisualElement[SEG_N];
        VisualElement _cap;
        Label _hpBig, _hpMax, _resBig, _resMax, _foodN, _waterN, _lvl, _climate, _weapon;
        // 더티 캐시
        int _lastHpLit = -1, _lastStLit = -1;
        int _lastHp = int.MinValue, _lastMax = int.MinValue, _lastRes = int.MinValue, _lastResMax = int.MinValue,
            _lastFood = int.MinValue, _lastWater = int.MinValue, _lastLv = int.MinValue, _lastTemp = int.MinValue,
            _lastWeaponDur = int.MinValue, _lastWeaponDurMax = int.MinValue;
        /// <summary>
        /// Sentinel that, together with _lastTemp, makes the first Tick write the climate label.
        /// </summary>
        Season _lastSeason = (Season)(-1);
        Color _hpCol = Theme.Accent;
        /// <summary>
        /// Starts null, while Tick compares against a non-null string, so the first Tick always
        /// writes the weapon label.
        /// </summary>
        string _lastWeapon;
        /// <summary>
        /// Starts false, which matches the cap's initial SEG_OFF fill, so the cap is written only
        /// once HP first drops to LOW_HP.
        /// </summary>
        bool _capOn;

        /// <summary>
        /// Creates the whole card under parent. Root is assigned only after every field is set, so
        /// Tick's Root check also guards against unbuilt labels.
        /// </summary>
        public void Build(VisualElement parent)
        {
            var wrap = new VisualElement { name = "status-card" };
            wrap.style.position = Position.Absolute;
            wrap.style.left = 0;
            wrap.style.top = 0;
            wrap.style.width = W;
            wrap.style.height = H;
            wrap.style.justifyContent = Justify.Center;
            wrap.pickingMode = PickingMode.Ignore;
            Theme.Padding(wrap, 10f, 14f);

            // ── 스태미너 바 · 계절/기온 · 레벨 ──
            var statusRow = Row(wrap);
            // The stamina bar grows into whatever width the fixed 104 and 52 pixel labels to its
            // right leave free.
            BuildSegBar(statusRow, _stSeg, BAR_H_SUB, Theme.White, grow: true);
            _climate = Big("봄 · 15°C", 15, Theme.Text2);
            _climate.style.marginLeft = 7f;
            _climate.style.width = 104f;
            _climate.style.unityTextAlign = TextAnchor.MiddleRight;
            statusRow.Add(_climate);
            _lvl = Big("Lv 1", 15, Theme.Muted);
            _lvl.style.marginLeft = 7f;
            _lvl.style.width = 52f;
            _lvl.style.unityTextAlign = TextAnchor.MiddleRight;
            statusRow.Add(_lvl);

            // ── 체력: 분율만큼 켜지는 세그먼트 바 + 우측 저체력 표시 칸 ──
            var hpRow = Row(wrap);
            hpRow.style.marginTop = 4f;
            // Starts fully lit in Accent; the first Tick repaints it to the real fraction.
            BuildSegBar(hpRow, _hpSeg, BAR_H_MAIN, Theme.Accent, grow: true);
            _cap = new VisualElement();
            _cap.style.width = CAP_W;
            _cap.style.height = CAP_W;
            _cap.style.marginLeft = 6f;
            _cap.style.backgroundColor = SEG_OFF;
            _cap.pickingMode = PickingMode.Ignore;
            hpRow.Add(_cap);

            // ── 구분선 + 스탯 4col ──
            var sep = new VisualElement();
            sep.style.height = 1f;
            sep.style.marginTop = 7f;
            sep.style.backgroundColor = Theme.WithA(Theme.Line2, 0.55f);
            sep.pickingMode = PickingMode.Ignore;
            wrap.Add(sep);
            var stats = Row(wrap);
            stats.style.marginTop = 6f;
            stats.style.alignItems = Align.FlexStart;
            // Big current value over a small maximum, first for HP and then for the resource pair.
            NumCol(stats, out _hpBig, out _hpMax, 46, Theme.White, 132f);
            NumCol(stats, out _resBig, out _resMax, 28, Theme.Text2, 88f);
            // Icon columns flex-grow, so food and water split the width left after the two fixed
            // columns.
            IconCol(stats, "🍖", out _foodN);
            IconCol(stats, "💧", out _waterN);
            // 장착 무기 · 내구도
            _weapon = Big("장착 무기 · 맨손", 16, Theme.Text2);
            _weapon.style.marginTop = 6f;
            _weapon.style.unityTextAlign = TextAnchor.MiddleLeft;
            wrap.Add(_weapon);

            Root = wrap;
            parent.Add(wrap);
        }

        static VisualElement Row(VisualElement parent)
        {
            var r = new VisualElement();
            r.style.flexDirection = FlexDirection.Row;
            r.style.alignItems = Align.Center;
            r.pickingMode = PickingMode.Ignore;
            parent.Add(r);
            return r;
        }

        /// <summary>SEG_N칸 세그먼트 바 — 간격 SEG_GAP, 처음엔 모두 on 색.</summary>
        static void BuildSegBar(VisualElement parent, VisualElement[] segs, float h, Color on, bool grow)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            if (grow) row.style.flexGrow = 1f; else row.style.width = Length.Percent(100f);
            row.pickingMode = PickingMode.Ignore;
            parent.Add(row);
            for (int i = 0; i < SEG_N; i++)
            {
                var s = new VisualElement();
                s.style.flexGrow = 1f;
                s.style.height = h;
                if (i > 0) s.style.marginLeft = SEG_GAP;
                s.style.backgroundColor = on;
                s.pickingMode = PickingMode.Ignore;
                row.Add(s);
                segs[i] = s;
            }
        }

        /// <summary>
        /// Fixed-width column. The small label is pulled up 3 pixels so that it sits tight under
        /// the big number.
        /// </summary>
        static void NumCol(VisualElement parent, out Label big, out Label small, int size, Color col, float w)
        {
            var col0 = new VisualElement();
            col0.style.width = w;
            col0.pickingMode = PickingMode.Ignore;
            parent.Add(col0);
            big = Big("0", size, col);
            col0.Add(big);
            small = Big("0", 17, Theme.Muted);
            small.style.marginTop = -3f;
            col0.Add(small);
        }

        static void IconCol(VisualElement parent, string icon, out Label count)
        {
            var col = new VisualElement();
            col.style.flexGrow = 1f;
            col.style.alignItems = Align.Center;
            col.pickingMode = PickingMode.Ignore;
            parent.Add(col);
            var i = Big(icon, 24, Theme.Text2);
            col.Add(i);
            count = Big("00", 20, Theme.White);
            count.style.marginTop = 1f;
            col.Add(count);
        }

        /// <summary>
        /// Shared label style: bold, no wrapping, spaced letters and a soft drop shadow.
        /// </summary>
        static Label Big(string t, int size, Color col)
        {
            return new Label(t)
            {
                style =
                {
                    fontSize = size,
                    unityFontStyleAndWeight = FontStyle.Bold,
                    color = col,
                    letterSpacing = 2f,
                    whiteSpace = WhiteSpace.NoWrap,
                    textShadow = new TextShadow { offset = new Vector2(0f, 3f), blurRadius = 7f, color = new Color(0f, 0f, 0f, 0.75f) },
                },
                pickingMode = PickingMode.Ignore,
            };
        }

        /// <summary>분율 → 켜질 세그먼트 수: 분율이 있으면 최소 1칸.</summary>
        static int Lit(float frac) => frac <= 0f ? 0 : Mathf.Max(1, Mathf.CeilToInt(Mathf.Clamp01(frac) * SEG_N));

        /// <summary>
        /// hitK blends the HP color toward C_HIT, where 0 means none and 1 means full red.
        /// Color.Lerp clamps it, so values outside 0..1 act as the nearest end.
        /// </summary>
        public void Tick(Sim.Sim sim, float hitK)
        {
            if (Root == null || sim == null) return;
            var p = sim.Player;
            if (p == null) return;

            // A floor of 1 keeps the division defined when MaxHp is 0 or negative, and the shown
            // maximum is then at least 1.
            float maxHp = Mathf.Max(1f, p.MaxHp);
            float frac = Mathf.Clamp01(p.Hp / maxHp);
            // 히트 플래시 — 바 색을 붉게 섞는다 + 저체력(<25%)은 경고색
            Color hpOn = Color.Lerp(frac <= LOW_HP ? Theme.Warn : Theme.Accent, C_HIT, hitK);
            // Traced through Lit: frac 0.5 gives ceil(11) = 11 lit; frac 0.01 gives ceil(0.22) =
            // 1, so any HP above zero lights at least one segment; frac 0 gives 0.
            int lit = Lit(frac);
            // A color change alone also repaints every segment, so while hitK is changing the bar
            // is rewritten every frame.
            if (lit != _lastHpLit || hpOn != _hpCol)
            {
                _lastHpLit = lit;
                _hpCol = hpOn;
                for (int i = 0; i < SEG_N; i++) _hpSeg[i].style.backgroundColor = i < lit ? hpOn : SEG_OFF;
            }
            // Uses the same threshold as the bar color but ignores the hit flash.
            bool low = frac <= LOW_HP;
            if (low != _capOn)
            {
                _capOn = low;
                _cap.style.backgroundColor = low ? Theme.Warn : SEG_OFF;
            }
            // Rounding up shows any HP above zero as at least 1, for example 0.3 shows 1. Negative
            // HP shows 0.
            int hpNum = Mathf.CeilToInt(Mathf.Max(0f, p.Hp));
            int hpMax = Mathf.CeilToInt(maxHp);
            if (hpNum != _lastHp) { _lastHp = hpNum; _hpBig.text = hpNum.ToString(); }
            if (hpMax != _lastMax) { _lastMax = hpMax; _hpMax.text = hpMax.ToString(); }

            // 스태미너(0~100) — 체력 바와 같은 규칙(최소 1칸 점등). 숫자 없음.
            int stLit = Lit(Mathf.Clamp01(p.Stamina / 100f));
            if (stLit != _lastStLit)
            {
                _lastStLit = stLit;
                for (int i = 0; i < SEG_N; i++) _stSeg[i].style.backgroundColor = i < stLit ? Theme.White : SEG_OFF;
            }

            // 자원 수치(현재/최대) — 반올림 정수
            float resMax = Mathf.Max(1f, p.MaxResources[global::FenleZo.Data.ResourceType.Stamina]);
            int resNum = Mathf.RoundToInt(Mathf.Clamp(p.Resources[global::FenleZo.Data.ResourceType.Stamina], 0f, resMax));
            int resMaxNum = Mathf.RoundToInt(resMax);
            if (resNum != _lastRes) { _lastRes = resNum; _resBig.text = resNum.ToString(); }
            if (resMaxNum != _lastResMax) { _lastResMax = resMaxNum; _resMax.text = resMaxNum.ToString(); }

            // Food sums the counts of every item Food.IsFood accepts, while water counts only the
            // "water" key. The "00" format pads to two digits, so 5 shows "05" and 123 stays
            // "123".
            int food = CountFood(p);
            int water = Count(p, "water");
            if (food != _lastFood) { _lastFood = food; _foodN.text = food.ToString("00"); }
            if (water != _lastWater) { _lastWater = water; _waterN.text = water.ToString("00"); }

            // The level shown is the mastery level of the equipped weapon's line, not an overall
            // character level.
            var line = Progression.WeaponLineOf(p);
            var prog = Progression.MasteryProgress(p.Mastery[line]);
            if (prog.Level != _lastLv) { _lastLv = prog.Level; _lvl.text = "Lv " + prog.Level; }

            int t = Mathf.RoundToInt(sim.TemperatureC);
            Season season = sim.Season;
            // The label turns Warn at 0°C and below or at 40°C and above.
            if (t != _lastTemp || season != _lastSeason)
            {
                _lastTemp = t;
                _lastSeason = season;
                _climate.text = SeasonKo.ToKorean(season) + " · " + t + "°C";
                _climate.style.color = (t <= 0 || t >= 40) ? Theme.Warn : Theme.Text2;
            }

            // A null weapon is turned into an empty string so that it can be compared with
            // _lastWeapon and shown as bare-handed.
            string wpn = p.EquippedWeapon ?? string.Empty;
            // 내구도도 더티 비교에 포함
            int durNum = Mathf.CeilToInt(Mathf.Max(0f, p.WeaponDur));
            int durMax = Mathf.CeilToInt(Mathf.Max(0f, p.WeaponDurMax));
            if (wpn != _lastWeapon || durNum != _lastWeaponDur || durMax != _lastWeaponDurMax)
            {
                _lastWeapon = wpn;
                _lastWeaponDur = durNum;
                _lastWeaponDurMax = durMax;
                if (string.IsNullOrEmpty(wpn))
                {
                    _weapon.text = "장착 무기 · 맨손";
                }
                else
                {
                    string name = ItemMeta.Of(wpn).N;
                    // A weapon whose rounded maximum durability is 0 shows only its name, with no
                    // durability pair.
                    _weapon.text = durMax > 0 ? string.Format("장착 무기 · {0} · 내구 {1}/{2}", name, durNum, durMax) : "장착 무기 · " + name;
                }
                // 내구 ≤20%는 경고색
                _weapon.style.color = (durMax > 0 && durNum <= Mathf.Max(1, durMax / 5)) ? Theme.Warn : Theme.Text2;
            }
        }

        /// <summary>
        /// Gives 0 when the inventory is null or has no entry for key.
        /// </summary>
        static int Count(Character p, string key)
        {
            return p.Inventory != null && p.Inventory.TryGetValue(key, out int n) ? n : 0;
        }

        /// <summary>
        /// Entries with a zero or negative count are skipped, so they never lower the total.
        /// </summary>
        static int CountFood(Character p)
        {
            if (p.Inventory == null) return 0;
            int n = 0;
            foreach (var kv in p.Inventory)
                if (kv.Value > 0 && Food.IsFood(kv.Key)) n += kv.Value;
            return n;
        }
    }
}

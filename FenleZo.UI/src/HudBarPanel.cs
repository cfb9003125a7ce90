/*
 * Builds a bottom-center HUD of round and vertical gauges, then refreshes them each frame from the
 * simulation's player. Build makes a zero-size anchor and places the HP orb, survival orbs, one
 * vial per resource and a weapon-mastery XP track around it by pixel offsets, keeping each fill
 * element and label in fields. Tick resizes those fills as percentages and rewrites label text
 * only when the integer value differs from the cached one. Build has to run before Tick, since
 * Tick uses the stored elements.
 */
namespace FenleZo.UI;

using FenleZo.Data;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>HUD 가장자리 스탯 바·XP 바.</summary>
public sealed class HudBarPanel : UIPanel
{
    private VisualElement _hpFill;
    private Label _hpTxt;
    private VisualElement[] _resFill;
    private Label[] _resNum;
    private VisualElement _xpFill;
    private Label _xpBadge;
    /// <summary>
    /// Fade state advanced by each Tick; its Alpha decides whether the rest of Tick runs.
    /// </summary>
    private HudFade _fade;

    /// <summary>
    /// The last-value caches start at int.MinValue, so the first visible Tick always writes the HP
    /// and level text.
    /// </summary>
    private readonly VisualElement[] _survFill = new VisualElement[SURV.Length]; private int _lastHp = int.MinValue, _lastLv = int.MinValue;
    /// <summary>
    /// Per-vial cache of the last shown resource number, also seeded with int.MinValue.
    /// </summary>
    private readonly int[] _lastRes = { int.MinValue, int.MinValue, int.MinValue };

    public override int Z => Theme.Z_HUD;

    /// <summary>
    /// Blood and Aether get their own glyph, and every other resource falls back to the diamond.
    /// </summary>
    private static string ResIcon(ResourceType r) => r switch { ResourceType.Blood => "🩸", ResourceType.Aether => "✦", _ => "◆" };

    public override void Build(VisualElement parent)
    {
        var wrap = new VisualElement { name = "hud-bar-wrap" };
        // A zero-size wrapper at 50% left puts offset 0 at the screen's horizontal center. For
        // example, the HP orb at left -372 and width 104 spans -372 to -268, left of center.
        wrap.style.position = Position.Absolute; wrap.style.left = Length.Percent(50); wrap.style.bottom = 0;
        wrap.style.width = 0; wrap.style.height = 0;
        wrap.pickingMode = PickingMode.Ignore;

        // ─── HP 구슬 ───
        var hpOrb = Orb(wrap, -372, 8, 104);
        _hpFill = Widgets.Fill(hpOrb, Theme.Rgb(0xE0322A));
        _hpTxt = new Label("0"); _hpTxt.style.position = Position.Absolute;
        _hpTxt.style.left = 0; _hpTxt.style.right = 0; _hpTxt.style.bottom = 12;
        _hpTxt.style.unityTextAlign = TextAnchor.MiddleCenter; _hpTxt.style.fontSize = 13;
        _hpTxt.style.unityFontStyleAndWeight = FontStyle.Bold; _hpTxt.style.color = Color.white;
        _hpTxt.pickingMode = PickingMode.Ignore;
        hpOrb.Add(_hpTxt);

        // ─── 배고픔 · 갈증 · 기력 · 체온 (HP 옆) ───
        float[] bottoms = new float[SURV.Length];
        // Stacks the survival orbs top-down in 34 px steps for 30 px orbs. With four entries,
        // index 0 gets 10+3*34=112 and index 3 gets 10, so the first SURV entry sits highest.
        for (int i = 0; i < SURV.Length; i++) bottoms[i] = 10 + (SURV.Length - 1 - i) * 34;
        for (int i = 0; i < SURV.Length; i++)
        {
            var orb = Orb(wrap, -438, bottoms[i], 30); // HP 구슬(-372) 좌측
            _survFill[i] = Widgets.Fill(orb, SURV[i].Col);
            var ic = new Label(SURV[i].Icon);
            ic.style.position = Position.Absolute; ic.style.left = 0; ic.style.right = 0; ic.style.top = 0; ic.style.bottom = 0;
            ic.style.unityTextAlign = TextAnchor.MiddleCenter; ic.style.fontSize = 14;
            ic.pickingMode = PickingMode.Ignore;
            orb.Add(ic);
            // Orb sets picking to Ignore, so this turns pointer hits back on for the tooltip.
            orb.pickingMode = PickingMode.Position;
            Tip.I?.Attach(orb, SURV[i].Ko);
        }

        // ─── 자원 병: 구슬 우측 ───
        var vials = new VisualElement { name = "hud-vials" };
        // The vials row starts 316 px right of center, with bars aligned at their bottoms.
        vials.style.position = Position.Absolute; vials.style.left = 316; vials.style.bottom = 8;
        vials.style.flexDirection = FlexDirection.Row; vials.style.alignItems = Align.FlexEnd;
        wrap.Add(vials);
        var resMeta = SkillGraphData.RESOURCES;
        _resFill = new VisualElement[resMeta.Length]; _resNum = new Label[resMeta.Length];
        for (int i = 0; i < resMeta.Length; i++)
        {
            var r = resMeta[i];
            var bar = new VisualElement();
            bar.style.width = 24; bar.style.height = 96; bar.style.overflow = Overflow.Hidden;
            if (i > 0) bar.style.marginLeft = 8;
            Theme.Solid(bar, Theme.Rgba(12, 14, 20, 0.85f)); Theme.Border(bar, Theme.Line2);
            vials.Add(bar);
            // A resource with no color entry falls back to "#888888", and HexColor turns any
            // unparseable string into gray.
            _resFill[i] = Widgets.Fill(bar, HexColor(SkillGraphData.RESOURCE_COLOR.TryGetValue(r, out var hex) ? hex : "#888888"));
            var resIc = new Label(ResIcon(r));
            resIc.style.position = Position.Absolute; resIc.style.left = 0; resIc.style.right = 0; resIc.style.top = 3;
            resIc.style.unityTextAlign = TextAnchor.MiddleCenter; resIc.style.fontSize = 12;
            resIc.pickingMode = PickingMode.Ignore;
            bar.Add(resIc);
            var num = new Label("0"); num.style.position = Position.Absolute; num.style.left = 0; num.style.right = 0; num.style.bottom = 2;
            num.style.unityTextAlign = TextAnchor.MiddleCenter; num.style.fontSize = 9; num.style.unityFontStyleAndWeight = FontStyle.Bold;
            num.style.color = Color.white; num.pickingMode = PickingMode.Ignore;
            bar.Add(num); _resNum[i] = num;
            // A resource with no Korean name gets an empty tooltip.
            Tip.I?.Attach(bar, SkillGraphData.RESOURCE_KO.TryGetValue(r, out var rk) ? rk : "");
        }

        // ─── XP 바: 수평 ───
        var xp = new VisualElement { name = "hud-xp" };
        // The bar is 560 px wide with left -280, so it is centered on the anchor.
        xp.style.position = Position.Absolute; xp.style.left = -280; xp.style.bottom = 84;
        xp.style.width = 560; xp.style.height = 14;
        xp.style.flexDirection = FlexDirection.Row; xp.style.alignItems = Align.Center;
        xp.pickingMode = PickingMode.Ignore;
        wrap.Add(xp);
        var xpBadge = new VisualElement { }; xpBadge.style.flexDirection = FlexDirection.Row; xpBadge.style.alignItems = Align.Center;
        xpBadge.style.height = 14; Theme.Solid(xpBadge, Theme.Rgba(22, 24, 29, 0.85f));
        Theme.Padding(xpBadge, 0, 7); xpBadge.style.marginRight = 7;
        var lvTag = Widgets.Text("레벨", 10, Theme.Gold, true);
        xpBadge.Add(lvTag);
        _xpBadge = Widgets.Text("1", 10, Theme.Gold, true); _xpBadge.style.marginLeft = 3;
        xpBadge.Add(_xpBadge);
        xp.Add(xpBadge);
        // Tick sets this fill's width as the XP fraction.
        _xpFill = Widgets.Track(xp, Theme.Gold, 8f);

        Root = wrap;
        parent.Add(wrap);
    }

    /// <summary>
    /// Makes an absolutely positioned circle of the given size under the anchor. Overflow is hidden
    /// so a fill growing from the bottom is clipped to the circle, and picking is off by default.
    /// </summary>
    private VisualElement Orb(VisualElement anchor, float left, float bottom, float size)
    {
        var orb = new VisualElement();
        orb.style.position = Position.Absolute; orb.style.left = left; orb.style.bottom = bottom;
        orb.style.width = size; orb.style.height = size; orb.style.overflow = Overflow.Hidden;
        orb.style.backgroundColor = Theme.Rgba(17, 20, 26, .85f);
        Theme.Border(orb, Theme.Line2); Theme.Circle(orb, size);
        orb.pickingMode = PickingMode.Ignore;
        anchor.Add(orb);
        return orb;
    }

    public override void Tick(FenleZo.Sim.Sim sim, float dt)
    {
        // Without a player, Tick returns before fading, so the gauges keep their last state.
        var p = sim.Player; if (p == null) return;
        _fade.Apply(Root, false, dt);
        // While the panel is all but invisible, no gauge is updated.
        if (_fade.Alpha <= 0.01f) return;
        // The divisor is floored at 1 to avoid division by zero. For example, Hp 45 and MaxHp 120
        // give 0.375, so the fill is 37.5% high.
        float hpFrac = Mathf.Clamp01(p.Hp / Mathf.Max(1f, p.MaxHp));
        _hpFill.style.height = Length.Percent(hpFrac * 100f);
        // Rounds up so a fractional HP such as 0.2 shows 1, and negative HP shows 0.
        int hp = Mathf.CeilToInt(Mathf.Max(0f, p.Hp));
        if (hp != _lastHp) { _lastHp = hp; _hpTxt.text = hp.ToString(); }

        // Survival stats are used as percentages directly, clamped to 0–100. The indices follow
        // SURV order.
        _survFill[0].style.height = Length.Percent(Mathf.Clamp(p.Hunger, 0f, 100f));
        _survFill[1].style.height = Length.Percent(Mathf.Clamp(p.Thirst, 0f, 100f));
        _survFill[2].style.height = Length.Percent(Mathf.Clamp(p.Stamina, 0f, 100f));
        _survFill[3].style.height = Length.Percent(Mathf.Clamp(p.Warmth, 0f, 100f));

        var resMeta = SkillGraphData.RESOURCES;
        for (int i = 0; i < resMeta.Length && i < _resFill.Length; i++)
        {
            var r = resMeta[i];
            // Max is floored at 1 and the value is clamped into [0, max]. For example, 30 of 80
            // gives a 37.5% fill and the label 30.
            float max = Mathf.Max(1f, p.MaxResources[r]);
            float v = Mathf.Clamp(p.Resources[r], 0f, max);
            _resFill[i].style.height = Length.Percent(v / max * 100f);
            int n = Mathf.RoundToInt(v);
            if (n != _lastRes[i]) { _lastRes[i] = n; _resNum[i].text = n.ToString(); }
        }

        // The XP bar shows mastery progress for the player's current weapon line, and the badge
        // shows that mastery level.
        var lineKey = FenleZo.Sim.Progression.WeaponLineOf(p);
        var info = FenleZo.Sim.Progression.MasteryProgress(p.Mastery[lineKey]);
        _xpFill.style.width = Length.Percent(Mathf.Clamp01(info.Frac) * 100f);
        if (info.Level != _lastLv) { _lastLv = info.Level; _xpBadge.text = info.Level.ToString(); }
    }

    /// <summary>
    /// Null, empty or unparseable strings all yield gray.
    /// </summary>
    private static Color HexColor(string s) => string.IsNullOrEmpty(s) ? Color.gray : (ColorUtility.TryParseHtmlString(s, out var c) ? c : Color.gray);

    /// <summary>
    /// One survival gauge: its glyph, its Korean tooltip text and its fill color.
    /// </summary>
    private struct SurvDef { public string Icon, Ko; public Color Col; }
    /// <summary>
    /// The length of this array sizes _survFill and the stacking in Build. Its order must match
    /// Tick's fixed indices 0–3 for Hunger, Thirst, Stamina and Warmth.
    /// </summary>
    private static readonly SurvDef[] SURV = {
        new SurvDef { Icon = "🍖", Ko = "배고픔", Col = Theme.Rgb(0xFF9A4E) },
        new SurvDef { Icon = "💧", Ko = "갈증",   Col = Theme.Rgb(0x5AD0E0) },
        new SurvDef { Icon = "⚡", Ko = "기력",   Col = Theme.Green },
        new SurvDef { Icon = "🔥", Ko = "체온",   Col = Theme.Rgb(0xFF6A6A) },
    };
}

/*
 * Draws the aiming crosshair: a centre dot and four ticks whose colour follows a CrosshairState,
 * plus two short animations, a melee swing streak and a four-tick hit burst. Game code calls the
 * static Crosshair methods, which forward to the registered CrosshairPanel and do nothing if none
 * is registered. Those setters only store targets or restart timers. Tick then eases the tick gap
 * toward the aim or idle value and plays both animations from their countdowns. All of Tick's work
 * is skipped while the crosshair is hidden.
 */
using FenleZo.Audio;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>Center dot + four tick marks that tint by what the aim ray
    /// hit. Logic fires, this reacts. Every static tolerates a null Panel
    /// (no panel open this scene).
    /// Pure pickingMode.Ignore — nothing here ever blocks a click.</summary>
    public static class Crosshair
    {
        /// <summary>
        /// Build registers the panel here, and Dispose clears it only if it is still this panel.
        /// </summary>
        internal static CrosshairPanel Panel;

        public static void SetVisible(bool on) { if (Panel != null) Panel.SetVisible(on); }
        public static void SetState(CrosshairState s) { if (Panel != null) Panel.SetState(s); }
        public static void SetAiming(bool on) { if (Panel != null) Panel.SetAiming(on); }
        public static void Hit(bool kill = false) { if (Panel != null) Panel.Hit(kill); }
        public static void Swing() { if (Panel != null) Panel.Swing(); }
    }

    public sealed class CrosshairPanel : UIPanel
    {
        private const float DOT        = 3f;
        private const float TICK_LEN   = 7f;
        private const float TICK_W     = 2f;
        private const float GAP_IDLE   = 7f;
        private const float GAP_AIM    = 3.5f; // ADS: ticks pull in
        /// <summary>
        /// Used as an exponential rate, so each frame closes 1 - exp(-14·dt) of the remaining gap.
        /// At dt = 1/60 that is about 21% of the distance per frame, independent of frame rate.
        /// </summary>
        private const float GAP_LERP   = 14f;  // per-second exp lerp rate
        private const float SWING_SEC  = 0.20f;
        private const float SWING_LEN  = 34f;
        private const float SWING_W    = 3f;
        private const float SWING_TRAVEL = 13f;
        private const float SWING_DEG  = -45f;
        private const float HIT_LEN    = 9f;
        private const float HIT_W      = 2.5f;
        /// <summary>
        /// The burst ticks start this far from centre on each axis and ease outward to HIT_GAP_FAR.
        /// </summary>
        private const float HIT_GAP_NEAR = 5f;     // tick offset at t=1
        private const float HIT_GAP_FAR  = 17f;    // ease-out to here at t=0
        /// <summary>
        /// A multiplier on HIT_LEN, so at the end of the burst the ticks are 55% of their starting
        /// length.
        /// </summary>
        private const float HIT_LEN_END  = 0.55f;  // length floor at t=0
        private const float HIT_SEC      = 0.22f;  // normal wound
        private const float HIT_KILL_SEC = 0.42f;  // kill window
        /// <summary>
        /// On a kill, both the burst offset and the tick length are scaled by this.
        /// </summary>
        private const float HIT_KILL_MUL = 1.5f;   // burst deeper

        private VisualElement _wrap;
        private VisualElement _dot;
        private readonly VisualElement[] _ticks = new VisualElement[4];
        private VisualElement _hitWrap;                   // hidden unless _hitT>0
        private readonly VisualElement[] _hits = new VisualElement[4];
        /// <summary>
        /// Starts at the idle value so the ticks first appear spread out, not animating in from
        /// zero.
        /// </summary>
        private float _gap = GAP_IDLE;
        private float _swingT;                            // swing flash; ≤0 idle
        private bool _swingShown;
        private CrosshairState _state;
        private bool _aiming;
        /// <summary>
        /// _hitDur holds the length of the burst now playing, so progress is normalised against
        /// that burst even after a kill changes it.
        /// </summary>
        private float _hitT, _hitDur = HIT_SEC;           // hit burst; _hitDur=current dur
        private bool _hitShown;
        private bool _hitKill;

        public override int Z => 40;

        public override void Build(VisualElement parent)
        {
            _wrap = new VisualElement { name = "crosshair" };
            Theme.Fill(_wrap);
            _wrap.style.alignItems = Align.Center;
            _wrap.style.justifyContent = Justify.Center;
            _wrap.pickingMode = PickingMode.Ignore;
            _wrap.style.display = DisplayStyle.None;

            _dot = new VisualElement();
            _dot.style.position = Position.Absolute;
            _dot.style.width = DOT; _dot.style.height = DOT;
            _dot.pickingMode = PickingMode.Ignore;
            Theme.Circle(_dot, DOT);
            _dot.style.backgroundColor = Theme.WithA(Color.white, 0.92f);
            _wrap.Add(_dot);

            // 0 = up, 1 = down, 2 = left, 3 = right.
            for (int i = 0; i < 4; i++)
            {
                // For i < 2 (up and down) the bar is TICK_W wide and TICK_LEN tall, and for left
                // and right it is the reverse.
                bool horiz = i < 2;
                var t = new VisualElement();
                t.style.position = Position.Absolute;
                t.pickingMode = PickingMode.Ignore;
                t.style.width  = horiz ? TICK_W : TICK_LEN;
                t.style.height = horiz ? TICK_LEN : TICK_W;
                t.style.backgroundColor = Theme.WithA(Color.white, 0.92f);
                _wrap.Add(t);
                _ticks[i] = t;
            }

            // Hit burst — four ticks that ease outward. Wrapper stays hidden
            // (display:none) all normal-play, so no flex layout runs.
            _hitWrap = new VisualElement { name = "hit-wrap" };
            Theme.Fill(_hitWrap);
            _hitWrap.style.alignItems = Align.Center;
            _hitWrap.style.justifyContent = Justify.Center;
            _hitWrap.pickingMode = PickingMode.Ignore;
            _hitWrap.style.display = DisplayStyle.None;
            _wrap.Add(_hitWrap);

            for (int i = 0; i < 4; i++)
            {
                // Bit 0 and i < 2 together pick a diagonal quadrant for each burst tick. Ticks
                // where right equals top get +45°, the others get -45°.
                bool right = (i & 1) == 0, top = i < 2;
                var h = new VisualElement { name = "hit-" + i };
                h.style.position = Position.Absolute;
                h.pickingMode = PickingMode.Ignore;
                h.style.width = HIT_LEN; h.style.height = HIT_W;
                h.style.backgroundColor = Theme.Warn;
                // Each burst tick starts 5 px out on both axes. When right is true the x offset is
                // negative, and when top is true the y offset is negative; Tick recomputes these
                // signs the same way.
                h.style.translate = new Translate(right ? -HIT_GAP_NEAR : HIT_GAP_NEAR,
                                                  top   ? -HIT_GAP_NEAR : HIT_GAP_NEAR);
                float deg = (right == top) ? 45f : -45f;
                h.style.rotate = new StyleRotate(new Rotate(new Angle(deg, AngleUnit.Degree)));
                _hitWrap.Add(h);
                _hits[i] = h;
            }

            // Melee swing flash — single capsule; length follows
            // sin(π·t)^0.55, peaking at the midpoint.
            _swing = new VisualElement { name = "swing-streak" };
            _swing.style.position = Position.Absolute;
            _swing.pickingMode = PickingMode.Ignore;
            _swing.style.height = SWING_W;
            _swing.style.backgroundColor = Theme.Accent;
            Theme.Circle(_swing, SWING_W);
            _swing.style.rotate = new StyleRotate(new Rotate(new Angle(SWING_DEG, AngleUnit.Degree)));
            _swing.style.display = DisplayStyle.None;
            _wrap.Add(_swing);

            // Positions and colours the ticks once so they are correct before the first Tick.
            // ApplyState needs _dot to exist, so these calls come after the elements are built.
            ApplyGap();
            ApplyState();
            Root = _wrap;
            parent.Add(_wrap);
            Crosshair.Panel = this;
        }

        public override void Dispose()
        {
            if (Crosshair.Panel == this) Crosshair.Panel = null;
        }

        public void SetVisible(bool on)
        {
            if (_wrap == null) return;
            var d = on ? DisplayStyle.Flex : DisplayStyle.None;
            // Compares first so a repeated call with the same value does not rewrite the style.
            if (_wrap.style.display.value != d) _wrap.style.display = d;
        }

        public void SetState(CrosshairState s)
        {
            // An unchanged state returns early, so calling this every frame costs no recolouring.
            if (_state == s) return;
            _state = s;
            ApplyState();
        }

        /// <summary>
        /// Only stores the flag; Tick eases the gap toward the matching value.
        /// </summary>
        public void SetAiming(bool on) { _aiming = on; }

        public void Hit(bool kill = false)
        {
            // Each call restarts the burst from full. A normal hit during a kill burst cuts it
            // back to 0.22 s and drops the kill scaling.
            _hitDur = kill ? HIT_KILL_SEC : HIT_SEC;
            _hitT = _hitDur;
            _hitKill = kill;
        }

        public void Swing() { _swingT = SWING_SEC; }

        /// <summary>
        /// Assigned in Build and animated only in Tick.
        /// </summary>
        private VisualElement _swing;

        private Color StateColor()
        {
            switch (_state)
            {
                case CrosshairState.Interact: return Theme.Accent;
                case CrosshairState.Hostile:  return Theme.Warn;
                default:                      return Theme.WithA(Color.white, 0.92f);
            }
        }

        private void ApplyState()
        {
            // Does nothing before Build, because the dot and ticks do not exist yet.
            if (_dot == null) return;
            var c = StateColor();
            _dot.style.backgroundColor = c;
            for (int i = 0; i < 4; i++) if (_ticks[i] != null) _ticks[i].style.backgroundColor = c;
        }

        private void ApplyGap()
        {
            // The offset is _gap plus 3.5. At idle, 7 + 3.5 puts the ticks 10.5 px from
            // centre. Fully aimed, 3.5 + 3.5 puts them at 7 px.
            float g = _gap + 3.5f;
            if (_ticks[0] != null) _ticks[0].style.translate = new Translate(0f, -g);
            if (_ticks[1] != null) _ticks[1].style.translate = new Translate(0f,  g);
            if (_ticks[2] != null) _ticks[2].style.translate = new Translate(-g, 0f);
            if (_ticks[3] != null) _ticks[3].style.translate = new Translate( g, 0f);
        }

        public override void Tick(Sim.Sim sim, float dt)
        {
            // While the crosshair is hidden, nothing below runs. The gap, swing and hit timers
            // freeze and then resume when it is shown again.
            if (_wrap == null || _wrap.style.display.value == DisplayStyle.None) return;

            // ADS-gap lerp. Tiny epsilon so it doesn't write every frame forever.
            float target = _aiming ? GAP_AIM : GAP_IDLE;
            if (!Mathf.Approximately(_gap, target))
            {
                _gap = Mathf.Lerp(_gap, target, 1f - Mathf.Exp(-GAP_LERP * dt));
                // Snapping within 0.05 px ends the lerp, because otherwise the exponential
                // approach would keep writing a new translate every frame.
                if (Mathf.Abs(_gap - target) < 0.05f) _gap = target;
                ApplyGap();
            }

            // Swing flash — hide when ≤0.
            if (_swingT > 0f)
            {
                // _swingShown makes the display toggle happen once per swing instead of every
                // frame.
                _swingT -= dt;
                if (!_swingShown)
                {
                    _swingShown = true;
                    _swing.style.display = DisplayStyle.Flex;
                }
                // With _swingT at 0.1, u is 0.5, so the length is 34·sin(π/2)^0.55 = 34 px and
                // sign is 0. The streak is at full length and centred.
                float u = 1f - Mathf.Clamp01(_swingT / SWING_SEC); // 0→1 over 200 ms
                float len = SWING_LEN * Mathf.Pow(Mathf.Sin(u * Mathf.PI), 0.55f);
                // The sign runs from 1 to -1, so the streak slides across the centre from one side
                // of its -45° axis to the other.
                float sign = 1f - 2f * u;                          // crosses 0 at u=0.5
                float rad = SWING_DEG * Mathf.Deg2Rad;
                float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
                _swing.style.width = len;
                // cos and sin of -45° are about ±0.707, so at u = 0 the offset is roughly (9.2,
                // -9.2), mirrored at u = 1.
                _swing.style.translate = new Translate(sign * SWING_TRAVEL * cos,
                                                       sign * SWING_TRAVEL * sin);
                _swing.style.opacity =
                    u < 0.7f ? 1f : Mathf.Max(0f, (1f - u) / 0.3f); // hold 70%, then fade
            }
            else if (_swingShown)
            {
                _swingShown = false;
                _swing.style.display = DisplayStyle.None;
            }

            // Hit burst — drains 0.22 s (0.42 s on kill), ease-out-quad;
            // hide when ≤0.
            if (_hitT > 0f)
            {
                _hitT -= dt;
                if (!_hitShown)
                {
                    _hitShown = true;
                    _hitWrap.style.display = DisplayStyle.Flex;
                }
                // Max keeps the division safe if _hitDur were ever zero.
                float t = Mathf.Clamp01(_hitT / Mathf.Max(1e-4f, _hitDur));
                float nt = 1f - t;
                // This simplifies to 1 - t². Halfway through a normal burst (t = 0.5), ease is
                // 0.75, so the gap is 5 + 12·0.75 = 14 px and the length is 9·0.6625 ≈ 6 px. On a
                // kill these become 21 px and about 9 px.
                float ease = 1f - (1f - nt) * (1f - nt); // ease-out-quad
                float kill = _hitKill ? HIT_KILL_MUL : 1f;
                float gap = Mathf.Lerp(HIT_GAP_NEAR, HIT_GAP_FAR, ease) * kill;
                float len = HIT_LEN * kill * Mathf.Lerp(1f, HIT_LEN_END, ease);
                for (int i = 0; i < 4; i++)
                {
                    if (_hits[i] == null) continue;
                    bool right = (i & 1) == 0, top = i < 2;
                    _hits[i].style.width = len;
                    _hits[i].style.translate = new Translate(right ? -gap : gap,
                                                             top   ? -gap : gap);
                }
                // The whole burst fades linearly with the remaining time while the ticks ease
                // outward.
                _hitWrap.style.opacity = t;
            }
            else if (_hitShown)
            {
                // The burst's display is switched off once it ends, so its layout does not run
                // during normal play.
                _hitShown = false;
                _hitWrap.style.display = DisplayStyle.None;
            }
        }
    }
}

/*
 * Shows a one-line message box near the top of the screen that holds for a set time, then fades
 * out over a quarter second. The static CraftToast.Show forwards to whichever CraftToastPanel last
 * ran Build and registered itself in Panel. Calls made before that, or after that panel is
 * disposed, are silently dropped. ShowToast sets the colours, text and a countdown, and the
 * per-frame Tick drains that countdown to drive opacity and finally hide the box.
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
    /// <summary>"+1 Censer" pickup toast. The game logic fires, this panel
    /// reacts. Every static tolerates a null Panel (no panel open this scene).
    /// The toast is pointer-transparent.</summary>
    public static class CraftToast
    {
        /// <summary>
        /// Build sets this and Dispose clears it only while it still points at the disposing panel,
        /// so an older panel's disposal cannot unregister a newer one.
        /// </summary>
        internal static CraftToastPanel Panel;

        /// <summary>
        /// duration is the full-opacity hold in seconds before the fade starts; danger swaps the
        /// border and text to the warning colours.
        /// </summary>
        public static void Show(string msg, float duration = 1.5f, bool danger = false)
        {
            if (Panel != null) Panel.ShowToast(msg, duration, danger);
        }
    }

    public sealed class CraftToastPanel : UIPanel
    {
        private const float FADE = 0.25f;   // fade-out tail, seconds

        private Label _label;
        private float _timer;

        public override int Z => 55;

        public override void Build(VisualElement parent)
        {
            Root = new VisualElement { name = "craft-toast" };
            Root.style.position = Position.Absolute;
            Root.style.left = 0; Root.style.right = 0; Root.style.top = 124;
            Root.style.alignItems = Align.Center;
            Root.pickingMode = PickingMode.Ignore;  // purely visual
            Root.style.display = DisplayStyle.None;

            _label = new Label();
            _label.style.fontSize = 14;
            _label.style.unityFontStyleAndWeight = FontStyle.Bold;
            _label.style.color = Theme.Accent;
            _label.style.whiteSpace = WhiteSpace.NoWrap;
            _label.style.unityTextAlign = TextAnchor.MiddleCenter;
            _label.style.maxWidth = 520;
            Theme.Solid(_label, Theme.ToastBg, 0);
            Theme.Border(_label, Theme.Accent, 1);
            Theme.Padding(_label, 9, 16);
            _label.pickingMode = PickingMode.Ignore;
            Root.Add(_label);
            parent.Add(Root);
            CraftToast.Panel = this;
        }

        public void ShowToast(string msg, float duration, bool danger)
        {
            // A null Root means Build has not run yet. An empty or null message is ignored and
            // leaves any toast already showing untouched.
            if (Root == null || string.IsNullOrEmpty(msg)) return;
            Theme.BorderColor(_label, danger ? Theme.Warn : Theme.Accent);
            _label.style.color = danger ? Theme.WarnText : Theme.Accent;
            _label.text = msg;
            Root.style.display = DisplayStyle.Flex;
            Root.style.opacity = 1f;
            // Each call restarts the countdown, so a second toast replaces the text and gets a
            // fresh hold instead of queueing.
            _timer = duration;
        }

        public override void Tick(Sim.Sim sim, float dt)
        {
            // The countdown runs from duration down to -FADE, and the negative part is the fade
            // window.
            if (_timer <= -FADE) return;   // steady state
            _timer -= dt;
            if (_timer > 0f) return;       // visible, holding
            // Inside the fade window the opacity is linear, so with _timer at -0.1 it is 1 + (-0.1
            // / 0.25) = 0.6.
            float t = Mathf.Clamp01(1f + _timer / FADE);  // 1 at 0 → 0 fading out
            Root.style.opacity = t;
            // Once the fade ends the box is taken out of layout entirely rather than left at zero
            // opacity.
            if (_timer <= -FADE) Root.style.display = DisplayStyle.None;
        }

        public override void Dispose()
        {
            if (CraftToast.Panel == this) CraftToast.Panel = null;
        }
    }

}

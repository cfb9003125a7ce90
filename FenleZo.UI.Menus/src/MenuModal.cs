/*
 * Builds modal dialogs as a full-layer scrim with a centred panel, and tracks every open modal in
 * one static list in opening order. Close removes the modal from that list, unregisters its
 * decision shortcuts, detaches the scrim and then fires Closed once. Confirm makes a two-button
 * dialog registered with DecisionShortcuts; its priority grows with its position in the list, so
 * the newest dialog outranks older ones. The Confirm callback runs at most once, and closing
 * without a choice reports false. CloseTop closes the most recently opened modal.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI.Menus
{
    /// <summary>Modal panel. Confirmations need an explicit selection; nothing commits by default.</summary>
    public sealed class MenuModal : IDecisionPrompt
    {
        /// <summary>
        /// Shared by all modals; the 4 is only the initial capacity.
        /// </summary>
        private static readonly List<MenuModal> Stack = new List<MenuModal>(4);
        private readonly VisualElement _scrim;
        /// <summary>
        /// Starts true because the constructor attaches the scrim immediately.
        /// </summary>
        private bool _open = true;
        /// <summary>
        /// Only Confirm sets this, so plain modals never report DecisionOpen.
        /// </summary>
        private bool _decision;
        private Action _decideYes, _decideNo;
        private Action _unregisterDecision;
        public VisualElement Body { get; }
        public Action Closed;
        public bool IsOpen => _open;
        /// <summary>An open decision dialog.</summary>
        public bool DecisionOpen => _open && _decision;
        /// <summary>
        /// Priority is 200 plus the stack index, so the third open modal gets 202, and a closed
        /// modal falls back to 200.
        /// </summary>
        public int DecisionPriority { get { int i = Stack.IndexOf(this); return 200 + (i >= 0 ? i : 0); } }
        public DecisionScope DecisionScope => DecisionScope.Visible;
        public void DecideYes() { _decideYes?.Invoke(); }
        public void DecideNo() { _decideNo?.Invoke(); }

        private MenuModal(VisualElement layer, string title, float minWidth, bool closeOnScrim)
        {
            _scrim = new VisualElement();
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.ModalScrim;
            _scrim.style.alignItems = Align.Center;
            _scrim.style.justifyContent = Justify.Center;
            _scrim.pickingMode = PickingMode.Position;
            if (closeOnScrim)
                _scrim.RegisterCallback<PointerDownEvent>(e => { if (e.target == _scrim) Close(); });
            layer.Add(_scrim);

            var panel = new VisualElement();
            panel.style.backgroundColor = Theme.Rgba(22, 25, 31, 0.94f);
            Theme.Border(panel, Theme.Rgb(0xFFFFFF, 0.08f), 1f);
            Theme.Radius(panel, 10f);
            Theme.Padding(panel, 18f, 20f);
            panel.style.minWidth = minWidth;
            panel.style.maxWidth = Length.Percent(90f);
            panel.style.maxHeight = Length.Percent(78f);
            _scrim.Add(panel);

            if (!string.IsNullOrEmpty(title))
            {
                var headLabel = Widgets.Text(title, 15, Theme.Text, bold: true);
                headLabel.style.alignSelf = Align.Center;
                headLabel.style.marginBottom = 14f;
                panel.Add(headLabel);
            }

            // Shrinking lets the body fit inside the panel's 78% height cap.
            Body = new VisualElement { style = { flexShrink = 1f } };
            panel.Add(Body);
            // Added only after the panel is fully built, so the stack never holds a half-made
            // modal.
            Stack.Add(this);
        }

        public static MenuModal Open(VisualElement layer, string title, float minWidth = 320f, bool closeOnScrim = true)
            => new MenuModal(layer, title, minWidth, closeOnScrim);

        public void Close()
        {
            // Makes Close idempotent; a second call returns here.
            if (!_open) return;
            _open = false;
            // Removed from the stack first, so CloseTop and DecisionPriority stop seeing it before
            // callbacks run.
            Stack.Remove(this);
            _unregisterDecision?.Invoke();
            _unregisterDecision = null;
            _decideYes = _decideNo = null;
            _scrim.RemoveFromHierarchy();
            // Closed is cleared before it is invoked, so the handler cannot run twice.
            var c = Closed;
            Closed = null;
            c?.Invoke();
        }

        /// <summary>A button row for custom modal content; the caller adds its own buttons.</summary>
        public VisualElement ButtonRow()
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.justifyContent = Justify.Center;
            row.style.marginTop = 14f;
            // The row is added to the panel after Body, so it stays below the body content; each
            // call adds another row.
            Body.parent.Add(row);
            return row;
        }

        /// <summary>Binary confirmation with explicit cancel.</summary>
        public static MenuModal Confirm(VisualElement layer, string title, string desc,
            Action<bool> cb, string okLabel = "확인", bool destructive = false)
        {
            // With no title and no scrim closing, the dialog ends only through its buttons,
            // shortcuts or an outside Close.
            var m = Open(layer, null, 320f, closeOnScrim: false);
            bool answered = false;
            void Answer(bool ok)
            {
                // Guards against a button click and a shortcut both answering.
                if (answered) return;
                answered = true;
                m.Close();
                cb?.Invoke(ok);
            }
            // Covers closes that bypass Answer, such as CloseTop, and reports them as false.
            m.Closed = () => { if (!answered) { answered = true; cb?.Invoke(false); } };

            m._decision = true;
            m._decideYes = () => Answer(true);
            m._decideNo = () => Answer(false);
            // The returned unregister action is kept so that Close can remove the shortcut
            // registration.
            m._unregisterDecision = DecisionShortcuts.Register(m);

            var head = Widgets.Text(title, 14, Theme.Green, bold: true);
            head.style.unityTextAlign = TextAnchor.MiddleCenter;
            head.style.whiteSpace = WhiteSpace.Normal;
            m.Body.Add(head);
            if (!string.IsNullOrEmpty(desc))
            {
                var d = Widgets.Text(desc, 11, Theme.Muted, bold: true);
                d.style.unityTextAlign = TextAnchor.MiddleCenter;
                d.style.whiteSpace = WhiteSpace.Normal;
                d.style.marginTop = 4f;
                m.Body.Add(d);
            }
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.marginTop = 14f;
            m.Body.Add(row);

            // Cancel comes first in the row, and the confirm button sits to its right with an
            // 8-unit gap.
            var cancel = Widgets.Button(DecisionShortcuts.NoLabel("취소"), () => Answer(false));
            cancel.style.flexGrow = 1f;
            Theme.Padding(cancel, 10f, 14f);
            row.Add(cancel);

            var ok = Widgets.Button(DecisionShortcuts.YesLabel(okLabel), () => Answer(true));
            ok.style.flexGrow = 1f;
            ok.style.marginLeft = 8f;
            Theme.Padding(ok, 10f, 14f);
            // Destructive actions get a red confirm button, and others get a green one.
            if (destructive)
            {
                ok.style.backgroundColor = Theme.Rgba(106, 46, 46, 0.92f);
                Theme.BorderColor(ok, Theme.Rgb(0xE35A5A, 0.5f));
                ok.style.color = Theme.Rgb(0xFFDEDE);
            }
            else
            {
                ok.style.backgroundColor = Theme.Rgba(46, 106, 58, 0.92f);
                Theme.BorderColor(ok, Theme.WithA(Theme.Accent, 0.4f));
                ok.style.color = Theme.Rgb(0xEAFFF0);
            }
            row.Add(ok);
            return m;
        }

        public static bool CloseTop()
        {
            // Returns false when nothing is open; otherwise it closes the last-opened modal and
            // returns true.
            if (Stack.Count == 0) return false;
            Stack[Stack.Count - 1].Close();
            return true;
        }
        public static bool AnyOpen => Stack.Count > 0;
    }
}

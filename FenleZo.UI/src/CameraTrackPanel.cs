/*
 * A button that shows whether the camera is following the character and toggles tracking when
 * pressed. On the first tick after the minimap panel exists, it moves itself into the minimap's
 * root. After that, each tick asks IsTracking and hides the button when a hook is missing or the
 * answer is null. The dot, label, edge and tooltip are restyled only when the tracking state
 * changes.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    public sealed class CameraTrackPanel : UIPanel
    {
        /// <summary>
        /// Insert position inside the minimap root: the button goes after this many of the
        /// minimap's own children.
        /// </summary>
        const int MINIMAP_OWN_CHILDREN = 3;
        const float DOT = 7f;

        public Func<bool?> IsTracking;
        public Action OnToggle;

        VisualElement _wrap;
        VisualElement _btn;
        VisualElement _dot;
        Label _txt;
        /// <summary>
        /// Last drawn state, where 0 is off and 1 is on. It starts at -1, so the first known state
        /// always styles the button.
        /// </summary>
        int _shown = -1;
        bool _attached;

        public override int Z => 25;

        public override void Build(VisualElement parent)
        {
            VisualElement wrap = new VisualElement { name = "camtrack-wrap" };
            wrap.style.marginTop = 6f;
            wrap.style.width = 168f;
            wrap.style.alignSelf = Align.Center;
            wrap.style.display = DisplayStyle.None;

            _btn = new VisualElement { name = "camtrack-btn" };
            _btn.style.flexDirection = FlexDirection.Row;
            _btn.style.alignItems = Align.Center;
            Theme.Solid(_btn, Theme.RowBg);
            Theme.Border(_btn, Theme.Frame);
            Theme.Padding(_btn, 5f, 9f);
            Widgets.AccentEdge(_btn, Theme.AccentDim, 3f);
            // Stopping propagation keeps the press from reaching handlers further along the event
            // path.
            _btn.RegisterCallback<PointerDownEvent>(e =>
            {
                OnToggle?.Invoke();
                e.StopPropagation();
            });
            Widgets.AttachHover(_btn, null);
            wrap.Add(_btn);

            _dot = new VisualElement();
            _dot.style.width = DOT;
            _dot.style.height = DOT;
            _dot.style.flexShrink = 0f;
            _dot.style.marginRight = 7f;
            Theme.Solid(_dot, Theme.Accent);
            Theme.Circle(_dot, DOT);
            _dot.pickingMode = PickingMode.Ignore;
            _btn.Add(_dot);

            _txt = Widgets.Text("추적 중", 12, Theme.Text2, true);
            _txt.style.flexGrow = 1f;
            _txt.pickingMode = PickingMode.Ignore;
            _btn.Add(_txt);

            _wrap = wrap;
            Root = wrap;
            parent.Add(wrap);
        }

        public override void Tick(Sim.Sim sim, float dt)
        {
            if (!_attached)
            {
                VisualElement minimap = UIRoot.I?.Get<MinimapPanel>()?.Root;
                if (minimap != null)
                {
                    _wrap.RemoveFromHierarchy();
                    // The index is capped at the child count. With 5 children the button goes in
                    // at 3; with 2 children it is appended at 2.
                    int at = minimap.childCount < MINIMAP_OWN_CHILDREN ? minimap.childCount : MINIMAP_OWN_CHILDREN;
                    minimap.Insert(at, _wrap);
                    _attached = true;
                }
            }

            // A missing hook of either kind is treated like a null answer, which hides the button.
            bool? tracking = IsTracking != null && OnToggle != null ? IsTracking() : (bool?)null;
            if (tracking == null)
            {
                if (_wrap.style.display != DisplayStyle.None)
                    _wrap.style.display = DisplayStyle.None;
                return;
            }
            if (_wrap.style.display != DisplayStyle.Flex)
                _wrap.style.display = DisplayStyle.Flex;

            int want = tracking.Value ? 1 : 0;
            if (want == _shown) return;
            _shown = want;

            bool on = want == 1;
            Widgets.AccentEdge(_btn, on ? Theme.Accent : Theme.Muted, 3f);
            Theme.Solid(_dot, on ? Theme.Accent : Theme.Muted);
            Theme.Circle(_dot, DOT);
            _txt.text = on ? "추적 중" : "추적 중지됨";
            _txt.style.color = on ? Theme.Text2 : Theme.Muted;
            Tip.I?.Attach(_btn, on ? "카메라가 캐릭터를 따라갑니다 — 눌러서 멈춤"
                : "카메라가 제자리에 섭니다 — 눌러서 추적 / Space 로 캐릭터에게 복귀");
        }
    }
}

/*
 * Builds a wrapping, centered row of tab buttons from a label array and keeps one of them
 * highlighted. Every button click goes through Select, which restyles all buttons and then reports
 * the index to the callback given at construction. No tab is highlighted until Select is first
 * called, because the selection starts at -1.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>기능별 큰 탭 스트립(인벤 탭/장비 탭과 같은 패턴을 공용으로 — 새 창도 같은 모양/톤).</summary>
    public sealed class CategoryTabs
    {
        public readonly VisualElement Root;
        readonly Button[] _btns;
        readonly Action<int> _onSelect;
        int _sel = -1;

        public int Selected { get { return _sel; } }

        public CategoryTabs(string[] labels, Action<int> onSelect)
        {
            _onSelect = onSelect;
            Root = new VisualElement();
            Root.style.flexDirection = FlexDirection.Row;
            Root.style.flexWrap = Wrap.Wrap;
            Root.style.justifyContent = Justify.Center;

            _btns = new Button[labels.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                // idx is a per-iteration copy, so each button's lambda keeps its own index instead
                // of the loop variable shared across iterations.
                int idx = i;
                var b = Widgets.Button(labels[i], () => Select(idx));
                Theme.Padding(b, 6f, 12f);
                b.style.fontSize = 12f;
                b.style.marginRight = 5f; b.style.marginBottom = 5f;
                _btns[i] = b;
                Root.Add(b);
            }
        }

        public void Select(int i)
        {
            // Out-of-range indices, including -1, are ignored with no restyle and no callback.
            if (i < 0 || i >= _btns.Length) return;
            // Picking the already selected tab skips the restyle but still reports the index
            // again.
            if (_sel == i) { _onSelect?.Invoke(i); return; }
            _sel = i;
            for (int k = 0; k < _btns.Length; k++)
            {
                bool on = k == i;
                _btns[k].style.color = on ? Theme.Gold : Theme.Muted;
                Theme.BorderColor(_btns[k], on ? Theme.Gold : Theme.Line);
                _btns[k].style.backgroundColor = on ? Theme.RowBgHover : Theme.RowBg;
            }
            _onSelect?.Invoke(i);
        }
    }
}

/*
 * Shows the simulation's action log as a rail of up to 40 prebuilt rows, each with an icon, a
 * message, a repeat count and a relative time. The header toggles a collapsed state, which is
 * saved in PlayerPrefs and decides whether the scroll view is shown and whether Tick renders at
 * all. Tick builds a short signature from the log and calls Render only when the signature
 * changes, or about once a second so relative times stay current. Render writes into the fixed row
 * pool by index and hides rows it does not need, so no elements are created after Build.
 */
using System.Collections.Generic;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>행동 로그 — 방금 벌어진 이벤트 40줄 피드. 게임 우하단 레일 바로 위에 붙인다.
    /// 표시만 — 읽기 전용. sim.ActionLog를 Render()가 렌더할 뿐이다.
    /// 접힘 상태는 PlayerPrefs("abrpg_alog_collapsed")로 유지.</summary>
    public sealed class ActionLogPanel : UIPanel
    {
        /// <summary>
        /// PlayerPrefs value: 1 means collapsed, 0 means expanded, and the -1 read default means
        /// the player never chose.
        /// </summary>
        const string COLLAPSE_KEY = "abrpg_alog_collapsed";
        /// <summary>
        /// The row pool size, and the most entries Render will show even when the log holds more.
        /// </summary>
        const int MAX_ROWS = 40;

        VisualElement _body;               // 행 컨테이너 — 스크롤뷰 contentContainer
        Label _caret;
        Label _empty;
        bool _collapsed;
        /// <summary>
        /// The row pool is filled once in Build, and Render only rewrites its text and display.
        /// </summary>
        readonly Row[] _rows = new Row[MAX_ROWS];
        /// <summary>
        /// Signature of the last rendered log state. The empty string forces the next Tick to
        /// render.
        /// </summary>
        string _lastSig = "";
        float _lastT;

        public override int Z { get { return Theme.Z_ACTIONLOG; } }

        public override void Build(VisualElement parent)
        {
            var root = new VisualElement { name = "action-log" };
            root.style.position = Position.Absolute;
            root.style.right = 10;
            root.style.bottom = 60;                    // 레일(하단 여백+높이) 바로 위
            root.style.width = 212;

            // ── 헤더 (클릭 시 접기/펼치기)
            VisualElement head = new VisualElement();
            head.style.flexDirection = FlexDirection.Row;
            head.style.alignItems = Align.Center;
            Theme.Solid(head, Theme.HeadBg, 0f);
            Theme.Padding(head, 6, 10);
            head.Add(Widgets.Text("행동 로그", 12, Theme.Accent, true));
            VisualElement headKey = Widgets.KeyCap(UiHints.FreeCursorKey);          // 자유 커서 키 표시
            headKey.style.marginLeft = StyleKeyword.Auto;
            head.Add(headKey);
            _caret = Widgets.Text("▾", 11, Theme.Muted, false);
            _caret.style.marginLeft = 6;
            head.Add(_caret);
            Widgets.AttachHover(head);
            Tip.I?.Attach(head, UiHints.ClickHintText("행동 로그 접기/펼치기"));
            head.RegisterCallback<PointerDownEvent>(e =>
            {
                Toggle();
                e.StopPropagation();            // 배경으로 버블해 자유 조준점을 걸지 않게
            });
            root.Add(head);

            // ── 스크롤뷰(최대 40줄 대비) + 행들
            ScrollView scroll = ScrollStyle.Vertical(232f);
            scroll.style.marginTop = 5;
            _body = scroll.contentContainer;
            root.Add(scroll);

            // Every row starts hidden. Render turns on only the first min(log.Count, 40) rows.
            for (int i = 0; i < MAX_ROWS; i++)
            {
                Row r = new Row();
                r.E = new VisualElement();
                r.E.style.flexDirection = FlexDirection.Row;
                r.E.style.alignItems = Align.Center;
                r.E.style.marginBottom = 3;
                r.E.style.overflow = Overflow.Hidden;
                Theme.Solid(r.E, Theme.Rgba(30, 32, 38, 0.78f), 0f);
                Theme.Padding(r.E, 5, 9);
                r.E.style.display = DisplayStyle.None;
                r.Ic = Widgets.Text("", 14, Theme.Text, false);
                r.Ic.style.width = 18;
                r.Ic.style.unityTextAlign = TextAnchor.MiddleCenter;
                r.Ic.style.flexShrink = 0;
                r.E.Add(r.Ic);
                r.Msg = Widgets.Text("", 12, Theme.Rgb(0xE6EBF2), false);
                r.Msg.style.flexGrow = 1;
                r.Msg.style.flexShrink = 1;
                r.Msg.style.marginLeft = 7;
                r.Msg.style.overflow = Overflow.Hidden;
                r.E.Add(r.Msg);
                r.N = Widgets.Text("", 11, Theme.Gold, true);
                r.N.style.marginLeft = 7;
                r.N.style.flexShrink = 0;
                r.E.Add(r.N);
                r.T = Widgets.Text("", 10, Theme.Muted2, false);
                r.T.style.marginLeft = 7;
                r.T.style.flexShrink = 0;
                r.E.Add(r.T);
                _rows[i] = r;
                _body.Add(r.E);
            }

            // This placeholder is the last child of the body, below the rows, and only Render
            // toggles it.
            _empty = Widgets.Text("아직 기록이 없어요", 11, Theme.Muted2, false);
            _empty.style.unityTextAlign = TextAnchor.MiddleCenter;
            Theme.Solid(_empty, Theme.Rgba(18, 21, 28, 0.7f), 0f);
            Theme.Padding(_empty, 9, 10);
            _body.Add(_empty);

            Root = root;
            parent.Add(root);

            // Restores the saved state, or collapses by default on narrow screens. For example, on
            // a first run (saved is -1) at width 600 the panel starts collapsed, while a saved 0
            // keeps it expanded at any width.
            int saved = PlayerPrefs.GetInt(COLLAPSE_KEY, -1);
            _collapsed = saved == 1 || (saved < 0 && Screen.width <= 640);
            ApplyCollapsed();
        }

        void Toggle()
        {
            _collapsed = !_collapsed;
            PlayerPrefs.SetInt(COLLAPSE_KEY, _collapsed ? 1 : 0);
            ApplyCollapsed();
            // Tick skips all work while collapsed, so the rows may be stale. Clearing the
            // signature makes the next Tick render at once instead of waiting out the one-second
            // throttle.
            if (!_collapsed) _lastSig = "";         // 펼치면 ~1초 캐시를 건너뛰고 즉시 렌더
        }

        void ApplyCollapsed()
        {
            _caret.text = _collapsed ? "▸" : "▾";
            // ScrollView까지 끊는다 — 레이아웃이 뷰포트에 자리를 안 빼주는 엔진 버전이어도 접히게.
            VisualElement n = _body.parent;
            while (n != null && !(n is ScrollView)) n = n.parent;
            if (n != null) n.style.display = _collapsed ? DisplayStyle.None : DisplayStyle.Flex;
        }

        static string Rel(long ts, long nowMs)
        {
            // Age is clamped at 0, so a timestamp in the future reads as "just now". For example,
            // an entry 75,000 ms old gives s = 75 and "1분", and one 5 s old gives "방금".
            float s = Mathf.Max(0f, (nowMs - ts) / 1000f);
            if (s < 10f) return "방금";
            if (s < 60f) return Mathf.FloorToInt(s) + "초";
            if (s < 3600f) return Mathf.FloorToInt(s / 60f) + "분";
            return Mathf.FloorToInt(s / 3600f) + "시간";
        }

        public override void Tick(Sim.Sim sim, float dt)
        {
            if (_collapsed) return;                 // 접힌 동안 렌더 스킵(데이터는 그대로 쌓인다)
            var log = sim.ActionLog;
            // The signature covers the entry count plus the Ts and N of entry 0. A new entry, or a
            // repeat-count bump on entry 0, changes it even when the count stays the same.
            string sig = log.Count.ToString();
            if (log.Count > 0) sig += "|" + log[0].Ts + ":" + log[0].N;
            float now = Time.unscaledTime;
            // Uses unscaled time so the refresh still runs while game time is paused or slowed.
            if (sig == _lastSig && now - _lastT < 1f) return;   // 새 항목 아니면 ~1초에 한 번만(상대시간 갱신)
            _lastSig = sig;
            _lastT = now;
            Render(log);
        }

        void Render(List<ActionLogEntry> log)
        {
            // Entry Ts values are compared against Unix milliseconds in UTC, so they must use the
            // same clock.
            long nowMs = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (log.Count == 0)
            {
                _empty.style.display = DisplayStyle.Flex;
                for (int i = 0; i < MAX_ROWS; i++) _rows[i].E.style.display = DisplayStyle.None;
                return;
            }
            _empty.style.display = DisplayStyle.None;
            // Entries are shown in list order from index 0. Anything past the 40th entry is not
            // displayed.
            int n = Mathf.Min(log.Count, MAX_ROWS);
            for (int i = 0; i < MAX_ROWS; i++)
            {
                Row r = _rows[i];
                if (i >= n) { r.E.style.display = DisplayStyle.None; continue; }
                ActionLogEntry entry = log[i];
                r.E.style.display = DisplayStyle.Flex;
                r.Ic.text = entry.Icon;
                r.Msg.text = entry.Msg;
                // The count column is left blank for single occurrences, so an entry with N = 3
                // shows "×3" and one with N = 1 shows nothing.
                r.N.text = entry.N > 1 ? "×" + entry.N : "";
                r.T.text = Rel(entry.Ts, nowMs);
            }
        }

        sealed class Row
        {
            public VisualElement E;
            public Label Ic, Msg, N, T;
        }
    }
}

/*
 * Collects notices into a small drop-down under the minimap. The static Announce class forwards
 * messages to the one registered panel. If no panel exists yet, it keeps only the latest message
 * and flushes it when Build registers the panel. The panel keeps the six newest items with index 0
 * the most recent, counts unread items for a badge, and flashes the button border when a notice
 * arrives. Each Tick it consumes sim.Notice and sim.WarnNotice and clears them. It also moves its
 * root under the minimap panel's root once that panel exists.
 */
using System.Collections.Generic;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>알림 정적 진입점 — 패널이 아직 없으면 마지막 한 건을 보관했다가 패널이 생길 때 내보낸다.</summary>
    public static class Announce
    {
        internal static AnnouncePanel Panel;
        /// <summary>
        /// Holds a single message only, so a second Say before any panel exists overwrites the
        /// first.
        /// </summary>
        static string _pendingMsg;
        static bool _pendingRed;

        public static void Say(string msg, bool red = false)
        {
            if (string.IsNullOrEmpty(msg)) return;
            if (Panel == null)
            {
                _pendingMsg = msg;
                _pendingRed = red;
                return;
            }
            Panel.Push(msg, red);
        }

        public static void SetTop(float frac)
        {
        }

        internal static void Flush()
        {
            // The pending message is dropped only after it has been pushed, and a push needs a
            // registered panel.
            if (_pendingMsg == null || Panel == null) return;
            Panel.Push(_pendingMsg, _pendingRed);
            _pendingMsg = null;
        }
    }

    /// <summary>전역 알림 센터 — 월드 이벤트·도달 알림을 모아두는 작은 패널. 닫혀 있을 때 우상단 미니맵 바로 아래에 붙어
    /// "알림" 디딤 버튼으로 서 있고, 누르면 최근 메시지 6줄이 펼쳐진다.</summary>
    public sealed class AnnouncePanel : UIPanel
    {
        const int ROWS = 6;
        const float FLASH = 2.2f;           // 새 알림 도착 시 테두리 점멸 시간

        VisualElement _wrap;                // 미니맵 패널 아래로 옮겨 붙일 루트
        VisualElement _list;
        VisualElement _btn;
        Label _btnTxt, _badge;
        bool _open;
        int _unread;
        float _flash;
        readonly Row[] _rows = new Row[ROWS];
        /// <summary>
        /// Items are stored newest first at index 0 and never grow past ROWS entries.
        /// </summary>
        readonly List<Item> _items = new List<Item>(ROWS);
        /// <summary>
        /// Set once the root has been moved under the minimap panel, so the move happens only one
        /// time.
        /// </summary>
        bool _attached;

        public override int Z => Theme.Z_ANNOUNCE;

        public override void Build(VisualElement parent)
        {
            var wrap = new VisualElement { name = "notice-center" };
            wrap.style.marginTop = 6;
            wrap.style.width = 168;
            wrap.style.alignSelf = Align.Center;

            _btn = new VisualElement { name = "notice-btn" };
            _btn.style.flexDirection = FlexDirection.Row;
            _btn.style.alignItems = Align.Center;
            Theme.Solid(_btn, Theme.RowBg);
            Theme.Border(_btn, Theme.Frame);
            Theme.Padding(_btn, 5, 9);
            Widgets.AccentEdge(_btn, Theme.AccentDim, 3, true);     // 강조 엣지
            _btn.RegisterCallback<PointerDownEvent>(e => { Toggle(); e.StopPropagation(); });
            Widgets.AttachHover(_btn);
            Tip.I?.Attach(_btn, "알림 — 클릭해서 펼치기/접기");
            wrap.Add(_btn);
            _btnTxt = Widgets.Text("알림", 12, Theme.Text2, true);
            _btnTxt.style.flexGrow = 1;
            _btn.Add(_btnTxt);
            _badge = Widgets.Text("", 12, Theme.Accent, true);
            _btn.Add(_badge);

            _list = new VisualElement { name = "notice-list" };
            _list.style.display = DisplayStyle.None;
            Theme.Solid(_list, Theme.PanelBg);
            Theme.Border(_list, Theme.Frame);
            Theme.Padding(_list, 4, 6);
            wrap.Add(_list);
            for (int i = 0; i < ROWS; i++)
            {
                Row r = new Row();
                r.E = new VisualElement();
                r.E.style.flexDirection = FlexDirection.Row;
                r.E.style.marginTop = i == 0 ? 0 : 3;
                r.E.style.display = DisplayStyle.None;
                r.E.pickingMode = PickingMode.Ignore;       // 알림은 읽는 것 — 조준/클릭을 가로채지 않는다
                r.T = Widgets.Text("", 11, Theme.Muted, false);
                r.T.style.width = 34;
                r.T.style.flexShrink = 0;
                r.E.Add(r.T);
                r.M = Widgets.Text("", 11, Theme.Text2, false);
                r.M.style.whiteSpace = WhiteSpace.Normal;       // 긴 문장은 줄바꿈
                r.M.style.flexGrow = 1;
                r.E.Add(r.M);
                _list.Add(r.E);
                _rows[i] = r;
            }

            _wrap = wrap;
            Root = wrap;
            parent.Add(wrap);               // 첫 꽂기는 UIRoot 트리. 미니맵 아래 안착은 Tick이 맡는다
            // The panel registers itself before flushing, so the pending message reaches this
            // panel. Build runs before any Tick, so that message gets an empty time stamp because
            // _sim is still null.
            Announce.Panel = this;
            Announce.Flush();
        }

        public override void Dispose()
        {
            // Clears the registration only if it still points at this panel, so a newer panel's
            // registration is left in place.
            if (Announce.Panel == this) Announce.Panel = null;
        }

        void Toggle()
        {
            _open = !_open;
            _list.style.display = _open ? DisplayStyle.Flex : DisplayStyle.None;
            // Opening the list counts as reading it, so the badge clears. Closing it leaves the
            // count alone.
            if (_open) { _unread = 0; RefreshBtn(); }
        }

        public void Push(string msg, bool red)
        {
            if (string.IsNullOrEmpty(msg)) return;
            // Inserts at the front and trims from the back. With six items already stored, pushing
            // a seventh drops the oldest.
            _items.Insert(0, new Item { Time = ClockText(), Msg = Clean(msg), Red = red });
            while (_items.Count > ROWS) _items.RemoveAt(_items.Count - 1);
            _unread++;
            _flash = FLASH;
            RefreshBtn();
            RefreshList();
        }

        /// <summary>알림 본문 머리의 장식 이모지·기호와 뒤따르는 공백을 걷어 보여준다 — 표시만 정리.</summary>
        static string Clean(string s)
        {
            int i = 0;
            while (i < s.Length)
            {
                char ch = s[i];
                // A high surrogate starts a supplementary-plane pair, so both code units are
                // skipped together.
                if (char.IsHighSurrogate(ch)) { i += 2; continue; }                                  // 이모지 등 보조평면
                if (ch >= '\u2000' && ch <= '\u2BFF') { i++; continue; }                             // 기호·도형·문장부호 구역
                if (ch == '\uFE0F' || ch == '\u200D') { i++; continue; }                              // 변형선택자·ZWJ
                break;
            }
            while (i < s.Length && s[i] == ' ') i++;
            // If nothing is stripped, or if the whole string is decoration and spaces, the
            // original string is returned unchanged. For example, "★ Boss" becomes "Boss", and "★
            // ★" stays as it is.
            return i > 0 && i < s.Length ? s.Substring(i) : s;
        }

        void RefreshBtn()
        {
            _badge.text = _unread > 0 ? _unread.ToString() : "";
            _btnTxt.text = _items.Count > 0 ? "알림" : "알림 없음";
        }

        void RefreshList()
        {
            for (int i = 0; i < ROWS; i++)
            {
                Row r = _rows[i];
                if (i >= _items.Count)
                {
                    // Each property is written only when it differs from the current value, so
                    // unchanged rows cause no style or text updates.
                    if (r.E.style.display.value != DisplayStyle.None) r.E.style.display = DisplayStyle.None;
                    continue;
                }
                Item it = _items[i];
                if (r.E.style.display.value != DisplayStyle.Flex) r.E.style.display = DisplayStyle.Flex;
                if (r.T.text != it.Time) r.T.text = it.Time;
                if (r.M.text != it.Msg) r.M.text = it.Msg;
                Color col = it.Red ? Theme.WarnText : Theme.Text2;
                if (r.M.style.color != col) r.M.style.color = col;
            }
        }

        /// <summary>
        /// Shared by every instance, and it stays null until the first Tick. Until then ClockText
        /// returns an empty string.
        /// </summary>
        static Sim.Sim _sim;        // ClockText는 정적이라 Tick이 현재 Sim을 받아둔다

        static string ClockText()
        {
            Sim.Sim s = _sim;
            if (s == null) return "";
            double d = s.Time != null ? s.Time.Hour : 0.0;                  // Hour는 0~24
            int hh = Mathf.Clamp(Mathf.FloorToInt((float)d), 0, 23);
            // Converts the fractional hour to hh:mm. For example, Hour 13.75 gives "13:45". The
            // clamps turn Hour 24.0 into hh = 23 with mm computed as 60 and clamped to 59, which
            // gives "23:59".
            int mm = Mathf.Clamp(Mathf.FloorToInt(((float)d - hh) * 60f), 0, 59);
            return hh.ToString("00") + ":" + mm.ToString("00");
        }

        public override void Tick(Sim.Sim sim, float dt)
        {
            _sim = sim;
            // sim→UI — 새 알림만 소비하고 비운다
            if (!string.IsNullOrEmpty(sim.Notice)) { Push(sim.Notice, false); sim.Notice = ""; }
            // Warnings take the second push in the same Tick, so when both fields are set the
            // warning ends up on top.
            if (!string.IsNullOrEmpty(sim.WarnNotice)) { Push(sim.WarnNotice, true); sim.WarnNotice = ""; }

            // 미니맵 패널이 생긴 뒤 그 아래로 옮겨 붙인다.
            if (!_attached)
            {
                VisualElement m = UIRoot.I?.Get<MinimapPanel>()?.Root;
                // RemoveFromHierarchy detaches the root from its first parent before m.Add
                // re-parents it under the minimap root.
                if (m != null) { _wrap.RemoveFromHierarchy(); m.Add(_wrap); _attached = true; }
            }

            if (_flash > 0f)
            {
                _flash = Mathf.Max(0f, _flash - dt);
                // The border is set back to the frame colour on the frame where the countdown
                // reaches zero, so it does not stay highlighted.
                Theme.BorderColor(_btn, _flash > 0f ? Theme.Accent : Theme.Frame);
            }
        }

        struct Item
        {
            public string Time, Msg;
            public bool Red;
        }

        sealed class Row
        {
            public VisualElement E;
            public Label T, M;
        }
    }
}

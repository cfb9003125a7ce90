/*
 * Runs the trade window, which has three layers under one root: a full-screen page, a trader-offer
 * modal and a small corner arrival pad. On the page, two tabs list item rows. Clicking a row adds
 * its key to the base's sell or buy list, or removes it, and a text field edits that entry's
 * price. Both kinds of edit bump Base.Version and raise OnChange. Refresh rebuilds rows from
 * pooled Row objects and rewrites labels only when cached values differ, and Tick calls it every
 * REFRESH seconds while the page is open. ShowArrival and OpenOffer present a staged offer,
 * confirm and decline hand it to the sim, and Tick hides the pad once the offer disappears.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using FenleZo.Core;
using FenleZo.Data;
using FenleZo.Sim;

namespace FenleZo.UI
{
    // 무역 창. 판매 목록(SellList)/구매 목록(BuyList) 체크와 품목별 가격 인라인 입력,
    // 상인 거래 제안 팝업. 가격·목록 변경은 Version을 올려 세이브에 반영.
    public sealed class TradePanel : UIPanel, IUIWindow, IDecisionPrompt
    {
        /// <summary>
        /// Seconds between Tick-driven refreshes while the page is open; _cd counts down from this
        /// value.
        /// </summary>
        const float REFRESH = 0.4f;
        // Decision prompt: the trader-offer preview — yes = confirm the deal, no = decline it.
        // DecisionOpen tracks the offer modal (_offerOpen).
        public bool DecisionOpen => _offerOpen;
        /// <summary>
        /// Shortcut priority reuses the panel's Z, which is 49.
        /// </summary>
        public int DecisionPriority => Z;
        public DecisionScope DecisionScope => DecisionScope.Game;
        /// <summary>
        /// These route to the same handlers as the modal's buttons, so they do nothing while _sim
        /// is null.
        /// </summary>
        public void DecideYes() => OnConfirmTrade();
        public void DecideNo() => OnDeclineTrade();

        /// <summary>
        /// Raised after a list toggle, a changed price commit and a confirmed trade, but not after
        /// a decline.
        /// </summary>
        public Action OnChange;

        /// <summary>
        /// Page row pool grown by RowAt and never shrunk; Refresh hides surplus rows instead of
        /// removing them.
        /// </summary>
        readonly List<Row> _rows = new List<Row>(32);
        /// <summary>
        /// Separate row pools for the modal's buy and sell sections, filled by FillOfferRows.
        /// </summary>
        readonly List<OfferRow> _buyRows = new List<OfferRow>(8), _sellRows = new List<OfferRow>(8);
        /// <summary>
        /// Refresh rebuilds _keys in display order and uses _keySet to drop duplicates while
        /// building it.
        /// </summary>
        readonly List<string> _keys = new List<string>(64);
        readonly HashSet<string> _keySet = new HashSet<string>();
        /// <summary>
        /// Shared builder for the list signature and offer texts; every use clears it first.
        /// </summary>
        readonly StringBuilder _sb = new StringBuilder(96);

        // base (page) — full-screen scrim; closed by the × button or a click on the dim area.
        bool _open;
        /// <summary>
        /// Set by Open, ShowArrival, OpenOffer or the Tick fallback; every handler returns early
        /// while it is null.
        /// </summary>
        Sim.Sim _sim;
        /// <summary>
        /// Remembered across closes, because Open re-selects the tab from this flag.
        /// </summary>
        bool _buyTab;

        float _cd;
        /// <summary>
        /// Key signature of the last Refresh; setting it to null forces every visible row to be
        /// rewritten on the next pass.
        /// </summary>
        string _listSig;

        VisualElement _scrim;
        VisualElement _list;
        Label _goldLbl, _note, _empty;
        CategoryTabs _tabs;
        // offer modal
        bool _offerOpen;
        VisualElement _offerScrim;
        VisualElement _buyList, _sellList;
        Label _offerNet, _offerGoldCap;
        // trader arrival landing pad — a persistent surface so a staged trade offer stays
        // noticeable until it is accepted or declined.
        bool _hadOffer;
        Label _buyEmpty, _sellEmpty;
        VisualElement _arrival;
        Label _arrivalText;
        VisualElement _offerHint;

        public override int Z { get { return 49; } }
        public int Priority { get { return Z; } }
        /// <summary>
        /// Counts as open while either the page or the offer modal is shown.
        /// </summary>
        public bool IsOpen { get { return _open || _offerOpen; } }
        // While the offer modal is up, Close() dismisses only the offer; otherwise it hides the page.
        public void Close() { if (_offerOpen) HideOffer(); else Hide(); }

        /// <summary>
        /// Build must run before Open or Tick, because they use the elements created here. The
        /// layers are added in order page, offer, pad, so later siblings draw above earlier ones.
        /// </summary>
        public override void Build(VisualElement parent)
        {
            var root = new VisualElement { name = "trade-root" };
            Theme.Fill(root);
            // The root ignores picking, so empty areas let clicks through; each scrim opts back in
            // with Position.
            root.pickingMode = PickingMode.Ignore;
            BuildPage(root);
            BuildOffer(root);
            BuildArrival(root);
            Root = root;
            parent.Add(root);
            WindowStack.Register(this);
            DecisionShortcuts.Register(this);
        }

        void BuildPage(VisualElement root)
        {
            // Full-screen backdrop scrim.
            _scrim = new VisualElement { name = "trade-page" };
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.Rgba(6, 8, 12, 0.62f);
            _scrim.style.alignItems = Align.Center;
            _scrim.style.justifyContent = Justify.Center;
            _scrim.style.display = DisplayStyle.None;
            _scrim.pickingMode = PickingMode.Position;
            // Clicks inside the card bubble up with a child as target, so only a press directly on
            // the dim backdrop closes the page.
            _scrim.RegisterCallback<PointerDownEvent>(e => { if (e.target == _scrim) Hide(); }); // dim-area click only closes
            root.Add(_scrim);

            var card = new VisualElement();
            card.style.width = 560;
            card.style.maxWidth = Length.Percent(96);
            card.style.maxHeight = Length.Percent(88);
            Theme.Padding(card, 9, 9);
            Widgets.Window(card, true);
            _scrim.Add(card);

            var header = Widgets.HeaderBar(card, "무역", out _);
            header.style.marginBottom = 8;

            _goldLbl = Widgets.Text("", 13, Theme.Gold, true);
            _goldLbl.style.marginRight = 8;
            header.Add(_goldLbl);
            // × hides the page only; an open offer modal is not touched.
            var x = Widgets.Button("×", Hide);
            x.style.width = 24; x.style.height = 24; Theme.Padding(x, 0, 0); x.style.fontSize = 17;
            header.Add(x);

            _offerHint = new VisualElement { name = "trade-offer-hint" };
            _offerHint.style.flexDirection = FlexDirection.Row;
            _offerHint.style.alignItems = Align.Center;
            Theme.Solid(_offerHint, Theme.RowBg, 0f);
            Theme.Padding(_offerHint, 8f, 11f);
            _offerHint.style.marginBottom = 8;
            _offerHint.style.display = DisplayStyle.None; // shown only when sim.TradeOffer is set
            Widgets.AccentEdge(_offerHint, null);         // 3px leading edge
            card.Add(_offerHint);
            var offerLbl = Widgets.Text("상인이 거래를 제안했어요", 12, Theme.Text2);
            offerLbl.style.flexGrow = 1;
            _offerHint.Add(offerLbl);
            // OpenOffer returns at once if _sim is null or the sim holds no offer.
            _offerHint.Add(Widgets.PrimaryButton("제안 보기", () => OpenOffer(_sim)));

            // 무역 탭 = 판매 / 구매. 행 영역은 세로 스크롤.
            _tabs = new CategoryTabs(new[] { "판매", "구매" }, (i) =>
            {
                // Index 1 is the buy tab. Re-selecting the tab already shown returns early, unless
                // the signature is null because nothing was drawn yet.
                bool buy = i == 1;
                if (_buyTab == buy && _listSig != null) return;
                _buyTab = buy;
                _listSig = null;
                Refresh();
            });
            _tabs.Root.style.marginBottom = 9;
            card.Add(_tabs.Root);

            var scroll = ScrollStyle.Vertical();
            scroll.style.maxHeight = Length.Percent(62);
            card.Add(scroll);
            // Rows are appended to the scroll content after _empty, so _empty always stays first.
            _list = scroll.contentContainer;

            _empty = Widgets.Text("", 12, Theme.Muted2);
            _empty.style.whiteSpace = WhiteSpace.Normal;
            _empty.style.unityTextAlign = TextAnchor.MiddleCenter;
            Theme.Padding(_empty, 16, 8);
            Theme.Solid(_empty, Theme.Rgba(18, 21, 28, 0.7f), 0f);
            _empty.style.display = DisplayStyle.None;
            _list.Add(_empty);

            _note = Widgets.Text("", 11, Theme.Muted);
            _note.style.whiteSpace = WhiteSpace.Normal;
            _note.style.unityTextAlign = TextAnchor.MiddleCenter;
            _note.style.alignSelf = Align.Center;
            _note.style.maxWidth = 520;
            _note.style.marginTop = 9;
            card.Add(_note);
        }

        void BuildOffer(VisualElement root)
        {
            // 상인 거래 제안 팝업. 중앙 스크림 위에 뜸.
            _offerScrim = new VisualElement { name = "trade-offer" };
            Theme.Fill(_offerScrim);
            _offerScrim.style.backgroundColor = Theme.Rgba(6, 8, 12, 0.62f);
            _offerScrim.style.alignItems = Align.Center;
            _offerScrim.style.justifyContent = Justify.Center;
            _offerScrim.style.display = DisplayStyle.None;
            _offerScrim.pickingMode = PickingMode.Position;
            // No pointer handler here, so clicking the modal's backdrop does not dismiss it; only
            // the buttons, the shortcuts, Close or Tick do.
            root.Add(_offerScrim);

            var card = new VisualElement();
            card.style.width = 340;
            card.style.maxWidth = Length.Percent(94);
            card.style.maxHeight = Length.Percent(86);
            Theme.Padding(card, 9, 9);
            Widgets.Window(card, true);
            _offerScrim.Add(card);

            var header = Widgets.HeaderBar(card, "상인 거래 제안", out _);
            header.style.marginBottom = 8;

            // The offer's Buys are what the trader takes from the player, so they add gold.
            card.Add(Cap("상인 매입 (골드 +)"));
            var buyScroll = ScrollStyle.Vertical();
            buyScroll.style.maxHeight = 160;
            card.Add(buyScroll);
            _buyList = buyScroll.contentContainer;
            _buyEmpty = Empty("살 물건 없음");
            _buyList.Add(_buyEmpty);

            // OpenOffer retitles this caption with the player's current gold each time the modal
            // opens.
            _offerGoldCap = Cap("상인 판매 (골드 −)");
            card.Add(_offerGoldCap);
            var sellScroll = ScrollStyle.Vertical();
            sellScroll.style.maxHeight = 160;
            card.Add(sellScroll);
            _sellList = sellScroll.contentContainer;
            _sellEmpty = Empty("제안 없음");
            _sellList.Add(_sellEmpty);

            _offerNet = Widgets.Text("", 12, Theme.Text2);
            _offerNet.style.unityTextAlign = TextAnchor.MiddleCenter;
            Theme.Margin(_offerNet, 9, 0, 9, 0);
            card.Add(_offerNet);

            var actions = new VisualElement();
            actions.style.flexDirection = FlexDirection.Row;
            card.Add(actions);
            var accept = Widgets.PrimaryButton(DecisionShortcuts.YesLabel("거래 체결"), () => OnConfirmTrade());
            accept.style.flexGrow = 1;
            Theme.Padding(accept, 10, 10);
            actions.Add(accept);
            var decline = Widgets.Button(DecisionShortcuts.NoLabel("거절"), () => OnDeclineTrade());
            decline.style.flexGrow = 1;
            decline.style.marginLeft = 8;
            Theme.Padding(decline, 10, 10);
            decline.style.color = Theme.WarnText;
            Widgets.AccentEdge(decline, Theme.Warn);      // 3px warning leading edge on the cancel action
            actions.Add(decline);
        }

        void BuildArrival(VisualElement root)
        {
            // Landing pad for a pending trader-arrival notice. Hidden until ShowArrival;
            // Tick() hides it again once the offer is gone (via _hadOffer tracking).
            _arrival = new VisualElement { name = "trade-arrival" };
            // Absolutely placed at the bottom right, outside the page's layout flow.
            _arrival.style.position = Position.Absolute;
            _arrival.style.right = 16;                 // above the ⓘ dock
            _arrival.style.bottom = 152;
            _arrival.style.width = 280;
            _arrival.style.maxWidth = Length.Percent(90);
            _arrival.style.display = DisplayStyle.None;
            // Informational only: it ignores picking so it never blocks game input beneath it.
            _arrival.pickingMode = PickingMode.Ignore;
            Theme.Solid(_arrival, Theme.RowBg, 0f);
            Theme.Padding(_arrival, 8f, 11f);
            Widgets.AccentEdge(_arrival, null);        // 3px neutral leading edge
            root.Add(_arrival);
            _arrivalText = Widgets.Text("", 12, Theme.Text2);
            _arrivalText.style.whiteSpace = WhiteSpace.Normal;
            _arrivalText.pickingMode = PickingMode.Ignore; // purely informational label
            _arrival.Add(_arrivalText);
        }

        // Surfaces a staged trader offer: toast, screen-reader announcement and the persistent pad.
        public void ShowArrival(Sim.Sim sim)
        {
            // Without a sim or an offer, nothing changes, not even _sim.
            if (sim == null || sim.TradeOffer == null) return;
            _sim = sim;
            var offer = sim.TradeOffer;
            int gain = 0, spend = 0;
            // Gain and spend are sums of Qty × Price; Buys of 3×10 and 2×5 give a gain of 40.
            for (int i = 0; i < offer.Buys.Count; i++) gain += offer.Buys[i].Qty * offer.Buys[i].Price;
            for (int i = 0; i < offer.Sells.Count; i++) spend += offer.Sells[i].Qty * offer.Sells[i].Price;
            _sb.Clear().Append("상인 도착 — 거래 제안 (+").Append(gain).Append(" / −").Append(spend).Append(" 골드)");
            string line = _sb.ToString();
            // The toast fades after 3.2 seconds; the pad and the page hint stay until HideArrival.
            CraftToast.Show(line + "  ·  거점 → 무역", 3.2f, false); // a11y
            Announce.Say(line);                                      // a11y: screen-reader announcement
            _arrivalText.text = line + "\n거점 ⓘ → 「무역」에서 확인";
            _arrival.style.display = DisplayStyle.Flex;
            if (_offerHint != null) _offerHint.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Called from confirm, from decline and from Tick when the offer vanishes.
        /// </summary>
        void HideArrival()
        {
            if (_arrival != null) _arrival.style.display = DisplayStyle.None;
            if (_offerHint != null) _offerHint.style.display = DisplayStyle.None; // offer handled/dismissed
        }

        static Label Cap(string t)
        {
            var l = Widgets.Text(t, 12, Theme.Accent, true);
            Theme.Margin(l, 6, 2, 4, 2);
            return l;
        }

        /// <summary>
        /// Placeholder starts hidden; FillOfferRows shows it only when its item list is empty.
        /// </summary>
        static Label Empty(string t)
        {
            var l = Widgets.Text(t, 12, Theme.Muted2);
            l.style.unityTextAlign = TextAnchor.MiddleCenter;
            Theme.Padding(l, 10, 8);
            l.style.display = DisplayStyle.None;
            return l;
        }

        /// <summary>
        /// A null sim is ignored. Clearing _listSig makes the first Refresh rewrite every row.
        /// Because _open is already true when OpenOffer runs, a pending offer opens the modal here
        /// instead of the pad.
        /// </summary>
        public void Open(Sim.Sim sim)
        {
            if (sim == null) return;
            _sim = sim;
            _open = true;
            _listSig = null;
            _tabs.Select(_buyTab ? 1 : 0);
            Refresh();
            _scrim.style.display = DisplayStyle.Flex;
            // 상인이 제안 중이면 안내 바를 띄우고 팝업을 자동으로 엶
            bool p = sim.TradeOffer != null;
            _offerHint.style.display = p ? DisplayStyle.Flex : DisplayStyle.None;
            if (p) OpenOffer(sim);
        }

        /// <summary>
        /// Only the page is hidden; _offerOpen and the modal's display stay as they are.
        /// </summary>
        public void Hide()
        {
            _open = false;
            _scrim.style.display = DisplayStyle.None;
        }

        // --- rows --------------------------------------------------------

        Row RowAt(int i)
        {
            // Creates rows lazily until index i exists. Each one is appended to _list in creation
            // order, so pool index i is the i-th row shown. Each row holds a check box, icon, name
            // with quantity, a price field hidden until the row is selected, and a limit label.
            while (_rows.Count <= i)
            {
                var r = new Row();
                r.E = Widgets.Pill(Theme.RowBg);
                r.E.style.minHeight = 42;
                r.E.style.marginBottom = 5;
                Theme.Padding(r.E, 6, 12);
                Widgets.AttachHover(r.E, Theme.RowBgHover);

                r.Check = new VisualElement();
                r.Check.style.width = 18; r.Check.style.height = 18;
                r.Check.style.alignItems = Align.Center;
                r.Check.style.justifyContent = Justify.Center;
                Theme.Radius(r.Check, 5);
                Theme.Border(r.Check, Theme.Muted2, 2f);
                // Child elements ignore picking so a press anywhere on the row reaches r.E's
                // toggle handler.
                r.Check.pickingMode = PickingMode.Ignore;
                r.E.Add(r.Check);
                r.Mark = Widgets.Text("", 12, Theme.Accent, true);
                r.Mark.pickingMode = PickingMode.Ignore;
                r.Check.Add(r.Mark);

                r.Icon = Widgets.Text("", 22, Theme.Text);
                r.Icon.style.width = 26;
                r.Icon.style.marginLeft = 10;
                r.Icon.style.unityTextAlign = TextAnchor.MiddleCenter;
                r.Icon.pickingMode = PickingMode.Ignore;
                r.E.Add(r.Icon);

                var mid = new VisualElement();
                mid.style.flexDirection = FlexDirection.Row;
                mid.style.alignItems = Align.Center;
                mid.style.flexGrow = 1;
                mid.style.marginLeft = 10;
                mid.style.overflow = Overflow.Hidden;
                mid.pickingMode = PickingMode.Ignore;
                r.E.Add(mid);
                r.Name = Widgets.Text("", 13, Theme.Text);
                r.Name.pickingMode = PickingMode.Ignore;
                mid.Add(r.Name);
                r.Qty = Widgets.Text("", 11, Theme.Muted);
                r.Qty.style.marginLeft = 6;
                r.Qty.pickingMode = PickingMode.Ignore;
                mid.Add(r.Qty);

                r.Price = new TextField();
                r.Price.style.width = 56;
                r.Price.style.marginTop = 0; r.Price.style.marginBottom = 0;
                r.Price.style.marginLeft = 6; r.Price.style.marginRight = 6;
                // The inner input element is styled only if the query finds it.
                var inner = r.Price.Q(TextInputBaseField<string>.textInputUssName);
                if (inner != null)
                {
                    Theme.Solid(inner, Theme.Rgba(10, 12, 16, 0.9f), 6f);
                    inner.style.color = Theme.White;
                    inner.style.fontSize = 12;
                }
                r.Price.style.display = DisplayStyle.None;
                r.E.Add(r.Price);

                r.Lim = Widgets.Text("", 10, Theme.Muted2);
                r.Lim.pickingMode = PickingMode.Ignore;
                r.E.Add(r.Lim);

                // Handlers bind to this Row object and read its current Key when they fire, so a
                // reused row acts on whatever item it shows now.
                Row cap = r;
                // Keeps a press in the price field from reaching the row handler, which would
                // toggle the entry.
                r.Price.RegisterCallback<PointerDownEvent>(e => e.StopPropagation()); // typing mustn't toggle the row
                r.Price.RegisterCallback<FocusOutEvent>(_ => CommitPrice(cap));
                r.Price.RegisterCallback<KeyDownEvent>(e =>
                {
                    if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                    {
                        CommitPrice(cap);
                        e.StopPropagation();
                    }
                });

                r.E.RegisterCallback<PointerDownEvent>(e =>
                {
                    // Only the primary button (0) toggles.
                    if (e.button != 0) return;
                    Toggle(cap);
                    e.StopPropagation();
                });

                _list.Add(r.E);
                _rows.Add(r);
            }
            return _rows[i];
        }

        /// <summary>
        /// Returns the base's live list, so edits here change the saved data directly.
        /// </summary>
        List<TradeEntry> CurList() => _buyTab ? _sim.Base.BuyList : _sim.Base.SellList;
        /// <summary>
        /// Linear search that returns the first matching index, or -1 if the key is absent.
        /// </summary>
        static int IndexOf(List<TradeEntry> list, string key)
        {
            for (int i = 0; i < list.Count; i++) if (list[i].Key == key) return i;
            return -1;
        }
        /// <summary>
        /// Sums base storage and player inventory, with a missing key counting as 0; 4 in storage
        /// and 2 carried gives 6.
        /// </summary>
        int Owned(string k) { int a; _sim.Base.Storage.TryGetValue(k, out a); int b; _sim.Player.Inventory.TryGetValue(k, out b); return a + b; }

        void Toggle(Row r)
        {
            // Hidden rows have a null Key and are ignored, and guest-blocked sessions cannot edit.
            if (_sim == null || r.Key == null) return;
            if (_sim.GuestBlocked("무역 설정")) return;
            var list = CurList();
            int i = IndexOf(list, r.Key);
            if (i >= 0) list.RemoveAt(i);
            else
            {
                // A new entry starts at the trader's price for that direction: the sell price on
                // the buy tab and the buy price on the sell tab.
                int price = _buyTab ? Prices.TraderSellPrice(r.Key) : Prices.TraderBuyPrice(r.Key);
                list.Add(new TradeEntry(r.Key, price));
            }
            // Bumping Version marks the base changed so the edit reaches the save.
            _sim.Base.Version++;
            OnChange?.Invoke();
            _listSig = null;    // selection change moves rows — force reorder
            Refresh();
        }

        // typed price → clamp ≥1 → update, STAYS selected.
        void CommitPrice(Row r)
        {
            // Commits only for an entry present in the current list, so text in an unchecked row
            // is ignored.
            if (_sim == null || r.Key == null) return;
            if (_sim.GuestBlocked("무역 설정")) return;
            var list = CurList();
            int i = IndexOf(list, r.Key);
            if (i < 0) return;
            int v;
            // A failed parse leaves v at 0, which is clamped to 1; "abc" and "-5" both become 1,
            // while "250" stays 250.
            int.TryParse(r.Price.value, out v);
            if (v < 1) v = 1;
            var e = list[i];
            // An unchanged price returns without bumping Version or raising OnChange.
            if (e.Price == v) return;
            e.Price = v;
            list[i] = e;
            // Recording LastPrice keeps the next Refresh from rewriting the field with the same
            // value.
            r.LastPrice = v;
            r.Price.SetValueWithoutNotify(NumStr.Of(v));
            _sim.Base.Version++;
            OnChange?.Invoke();
        }

        void Refresh()
        {
            // Reads everything from _sim each pass; row state is only a cache of what was last
            // drawn.
            if (_sim == null) return;
            var b = _sim.Base;
            _goldLbl.text = NumStr.Of(_sim.Player.Gold);
            _note.text = _buyTab ? "체크한 품목을 상인이 방문 시 골드로 사들여 저장고에 넣어줘요. 상인은 일주일에 한 번 정도 방문합니다."
                                 : "체크한 재료를 상인이 매입해요. 판매가가 기준가의 1.3배를 넘으면 거절합니다.";

            // key set per tab
            _keySet.Clear(); _keys.Clear();
            // The buy tab lists the trader's offer pool first, then any buy-list keys not in the
            // pool.
            if (_buyTab)
            {
                for (int i = 0; i < Prices.TRADER_OFFER_POOL.Length; i++)
                    if (_keySet.Add(Prices.TRADER_OFFER_POOL[i])) _keys.Add(Prices.TRADER_OFFER_POOL[i]);
                for (int i = 0; i < b.BuyList.Count; i++)
                    if (_keySet.Add(b.BuyList[i].Key)) _keys.Add(b.BuyList[i].Key);
            }
            else
            {
                // The sell tab lists stored items with a positive count first, then sell-list
                // keys, so a checked item that has run out can still be unchecked.
                foreach (var kv in b.Storage)
                    if (kv.Value > 0 && _keySet.Add(kv.Key)) _keys.Add(kv.Key);
                for (int i = 0; i < b.SellList.Count; i++) // keep checked-but-empty stock visible so it can be unchecked
                    if (_keySet.Add(b.SellList[i].Key)) _keys.Add(b.SellList[i].Key);
            }

            // The signature joins keys with '|', so ["wood","stone"] gives "wood|stone|" and any
            // change in set or order changes it.
            _sb.Clear();
            for (int i = 0; i < _keys.Count; i++) { _sb.Append(_keys[i]); _sb.Append('|'); }
            string sig = _sb.ToString();
            bool reorder = sig != _listSig;
            _listSig = sig;

            var list = CurList();
            for (int i = 0; i < _keys.Count; i++)
            {
                var r = RowAt(i);
                string key = _keys[i];
                // On reorder or a new key, the row reloads icon and name and resets both caches to
                // MinValue so its price and quantity labels repaint.
                if (reorder || r.Key != key)
                {
                    r.Key = key;
                    var meta = ItemMeta.Of(key);
                    r.Icon.text = meta.I;
                    r.Name.text = meta.N;
                    r.LastPrice = int.MinValue;
                    r.LastOwned = int.MinValue;
                }
                int ix = IndexOf(list, key);
                bool on = ix >= 0;
                // Selection visuals are restyled only when the checked state flips or rows were
                // reordered.
                if (r.On != on || reorder)
                {
                    r.On = on;
                    Widgets.Select(r.E, on, Theme.RowBg);
                    Theme.BorderColor(r.Check, on ? Theme.Accent : Theme.Muted2);
                    r.Check.style.backgroundColor = Color.clear;
                    r.Mark.text = on ? "✓" : "";
                    r.Price.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
                }
                if (on)
                {
                    int p = list[ix].Price;
                    // LastPrice is MinValue for "not drawn", -1 for "unchecked label shown" and
                    // otherwise the price shown in the field.
                    if (r.LastPrice != p)
                    {
                        r.LastPrice = p;
                        r.Price.SetValueWithoutNotify(NumStr.Of(p));
                        // The buy tab shows the trader's selling price; the sell tab shows
                        // MaxAcceptPrice as an upper bound.
                        r.Lim.text = _buyTab ? "상인가 " + NumStr.Of(Prices.TraderSellPrice(key)) : "≤" + NumStr.Of(Prices.MaxAcceptPrice(key));
                    }
                }
                else if (r.LastPrice != -1) { r.LastPrice = -1; r.Lim.text = _buyTab ? "상인가 " + NumStr.Of(Prices.TraderSellPrice(key)) : "기준 " + NumStr.Of(Prices.TraderBuyPrice(key)); }

                int own = Owned(key);
                if (r.LastOwned != own)
                {
                    r.LastOwned = own;
                    // On the buy tab a zero count reads as not owned; the sell tab always shows
                    // the number.
                    r.Qty.text = _buyTab ? (own > 0 ? "보유 " + NumStr.Of(own) : "미보유") : "보유 " + NumStr.Of(own);
                }
                r.E.style.display = DisplayStyle.Flex;
            }
            // Surplus rows are hidden and their Key cleared so Toggle and CommitPrice ignore them.
            for (int i = _keys.Count; i < _rows.Count; i++)
            {
                _rows[i].E.style.display = DisplayStyle.None;
                _rows[i].Key = null;
            }
            if (_keys.Count == 0)
            {
                _empty.text = _buyTab ? "상인이 파는 품목이 없어요."
                                      : "저장고에 팔 재료가 없어요. 채집한 재료가 저장고에 쌓이면 여기서 팔 수 있어요.";
                _empty.style.display = DisplayStyle.Flex;
            }
            else _empty.style.display = DisplayStyle.None;
        }

        // --- offer modal -------------------------------------------------

        public void OpenOffer(Sim.Sim sim)
        {
            // The modal needs the page open; otherwise the offer is surfaced through the arrival
            // pad instead.
            if (sim == null || sim.TradeOffer == null) return;
            if (!_open) { ShowArrival(sim); return; } // the modal needs its base page open — else show the pad
            _sim = sim;
            var offer = sim.TradeOffer;

            int gain = 0, spend = 0;
            for (int i = 0; i < offer.Buys.Count; i++) gain += offer.Buys[i].Qty * offer.Buys[i].Price;
            for (int i = 0; i < offer.Sells.Count; i++) spend += offer.Sells[i].Qty * offer.Sells[i].Price;

            // Trader buys show as green gains and trader sells as warning-coloured costs.
            FillOfferRows(_buyRows, _buyList, _buyEmpty, offer.Buys, false);
            FillOfferRows(_sellRows, _sellList, _sellEmpty, offer.Sells, true);

            _offerGoldCap.text = "상인 판매 (골드 −, 보유 " + NumStr.Of(sim.Player.Gold) + ")";
            _sb.Clear().Append("예상 변동: +").Append(gain).Append(" / −").Append(spend).Append(" 골드");
            _offerNet.text = _sb.ToString();

            _offerOpen = true;
            _offerScrim.style.display = DisplayStyle.Flex;
            // Moves the modal scrim to the end of the root's children, above both the page and the
            // pad.
            _offerScrim.BringToFront(); // raise above the trade base page
        }

        /// <summary>
        /// Fills one pooled row per item with its icon, "name ×qty" and a signed total, hides
        /// surplus pool rows and toggles the empty label.
        /// </summary>
        void FillOfferRows(List<OfferRow> pool, VisualElement parent, Label empty, List<TradeItem> items, bool neg)
        {
            for (int i = 0; i < items.Count; i++)
            {
                var r = OfferRowAt(pool, parent, i);
                var it = items[i];
                var meta = ItemMeta.Of(it.Key);
                r.Icon.text = meta.I;
                _sb.Clear(); _sb.Append(meta.N).Append(" ×").Append(it.Qty);
                r.Name.text = _sb.ToString();
                _sb.Clear();
                // A sell of Qty 3 at Price 12 shows "−36"; the same buy shows "+36".
                _sb.Append(neg ? '−' : '+').Append(it.Qty * it.Price);
                r.Amt.text = _sb.ToString();
                r.Amt.style.color = neg ? Theme.Warn : Theme.Green;
                r.E.style.display = DisplayStyle.Flex;
            }
            for (int i = items.Count; i < pool.Count; i++) pool[i].E.style.display = DisplayStyle.None;
            empty.style.display = items.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Same lazy growth as RowAt, but static: the caller passes the pool and parent for either
        /// section.
        /// </summary>
        static OfferRow OfferRowAt(List<OfferRow> pool, VisualElement parent, int i)
        {
            while (pool.Count <= i)
            {
                var r = new OfferRow();
                r.E = Widgets.Pill(Theme.RowBg);
                r.E.style.minHeight = 36;
                r.E.style.marginBottom = 4;
                Theme.Padding(r.E, 5, 12);
                r.Icon = Widgets.Text("", 20, Theme.Text);
                r.Icon.style.width = 24;
                r.Icon.style.unityTextAlign = TextAnchor.MiddleCenter;
                r.E.Add(r.Icon);
                r.Name = Widgets.Text("", 13, Theme.Text);
                r.Name.style.flexGrow = 1;
                r.Name.style.marginLeft = 8;
                r.Name.style.overflow = Overflow.Hidden;
                r.E.Add(r.Name);
                r.Amt = Widgets.Text("", 13, Theme.Green, true);
                r.E.Add(r.Amt);
                parent.Add(r.E);
                pool.Add(r);
            }
            return pool[i];
        }

        /// <summary>
        /// Hides only the modal; the offer stays in the sim, so the pad and the page hint remain.
        /// </summary>
        public void HideOffer()
        {
            _offerOpen = false;
            _offerScrim.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// The offer itself is settled by the sim; the modal and the reminders are hidden
        /// afterwards.
        /// </summary>
        void OnConfirmTrade()
        {
            if (_sim == null) return;
            _sim.ConfirmTrade();
            HideOffer();
            HideArrival(); // offer handled — drop the persistent reminder
            OnChange?.Invoke();
        }

        void OnDeclineTrade()
        {
            if (_sim == null) return;
            _sim.DeclineTrade();
            HideOffer();
            HideArrival(); // declined means no longer pending
        }

        // Tracks the offer every frame; refreshes the open page every REFRESH seconds.
        public override void Tick(Sim.Sim sim, float dt)
        {
            // Keep the arrival pad in sync by tracking the offer going set→null,
            // rather than hiding it at every teardown site.
            bool hasOffer = sim != null && sim.TradeOffer != null;
            if (!hasOffer && _hadOffer)
            {
                HideArrival();
                if (_offerOpen) HideOffer(); // offer gone — close its modal too
            }
            _hadOffer = hasOffer;
            // The refresh below runs only while the page is open.
            if (!_open) return;
            _cd -= dt;
            if (_cd > 0f) return;
            // With dt of 0.1, a refresh happens about every fourth Tick.
            _cd = REFRESH;
            // Falls back to the ticking sim if nothing has set _sim yet.
            if (_sim == null) _sim = sim;
            Refresh();
        }

        /// <summary>
        /// One pooled page row. LastPrice and LastOwned start at MinValue so the first Refresh
        /// writes both labels.
        /// </summary>
        sealed class Row
        {
            public VisualElement E;
            public VisualElement Check;
            public Label Mark;
            public Label Icon;
            public Label Name;
            public Label Qty;
            public Label Lim;
            public TextField Price;
            public string Key;
            public bool On;
            public int LastPrice = int.MinValue;
            public int LastOwned = int.MinValue;
        }

        /// <summary>
        /// One pooled line in the offer modal: icon, name with quantity, and signed gold amount.
        /// </summary>
        sealed class OfferRow
        {
            public VisualElement E;
            public Label Icon;
            public Label Name;
            public Label Amt;
        }
    }
}

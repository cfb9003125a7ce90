/*
 * Lets the player pick one owned crafted item or blueprint and break a single unit of it back into
 * materials. CrushYield computes the materials for a key into two shared scratch collections: the
 * full blueprint bill at 70% with special blocks refunded in full, or else the inputs of the
 * item's recipe or material craft at 70%. RefreshList gathers keys from inventory, quickslots and
 * base storage, keeps those with a non-empty yield, and sorts them into pooled rows that Tick
 * refreshes while the panel is open. Clicking a row sets _selected and RefreshSlot previews its
 * yield. DoCrush consumes one unit, pays out the materials and opens a result modal, which closes
 * through the decision shortcut.
 */
namespace FenleZo.UI
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using FenleZo.Audio;
    using FenleZo.Build;
    using FenleZo.Data;
    using FenleZo.Sim;
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>
    /// 분쇄기 UI (CrusherPanel). 보유 아이템을 선택해 역제작 재료로 되돌리는 패널.
    /// </summary>
    public sealed class CrusherPanel : UIPanel, IUIWindow, IDecisionPrompt
    {
        /// <summary>
        /// Refund fraction applied to every non-special material; each result is floored, so a
        /// share under one unit gives nothing.
        /// </summary>
        private const float REFUND = 0.7f;

        /// <summary>
        /// Row, chip and result-row widgets are pooled, grown on demand and hidden rather than
        /// removed, so repeated refreshes reuse the same elements.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>(24);
        private readonly List<Chip> _slotChips = new List<Chip>(8);
        private readonly List<ResultRow> _resultRows = new List<ResultRow>(8);
        private readonly List<string> _keys = new List<string>(64);
        /// <summary>
        /// Scratch output of CrushYield, shared by IsCrushable, RefreshList, RefreshSlot, DoCrush
        /// and ShowResult; each call clears it, so only the most recent key's yield is held at any
        /// time.
        /// </summary>
        private readonly Dictionary<string, int> _mats = new Dictionary<string, int>(8);
        /// <summary>
        /// Material keys in _mats that came from special blocks of a blueprint bill; these show in
        /// gold and were not cut by REFUND.
        /// </summary>
        private readonly HashSet<string> _specials = new HashSet<string>();
        /// <summary>
        /// Deduplicates keys that appear in more than one of inventory, quickslots and storage
        /// before the crushable filter runs.
        /// </summary>
        private readonly HashSet<string> _keySet = new HashSet<string>();
        private readonly StringBuilder _sb = new StringBuilder(64);

        private bool _open;
        private bool _resultOpen;
        private Sim _sim;
        private string _selected;

        private VisualElement _scrim;
        private VisualElement _list;
        private VisualElement _slot;
        private VisualElement _slotYield;
        private Label _slotIcon;
        private Label _slotName;
        private Label _slotPlaceholder;
        private Label _empty;
        private Button _slotClear;
        private Button _go;
        private VisualElement _result;
        private VisualElement _resultList;
        private Label _resultSub;

        /// <summary>
        /// Keys of the last rendered list joined with '|'; a null value forces every row to be
        /// rebuilt on the next RefreshList.
        /// </summary>
        private string _listSig;

        /// <summary>분쇄 직후 상위가 재렌더링을 요청하는 훅.</summary>
        public Action OnChange;

        public override int Z => 72;
        public int Priority => 48;
        public bool IsOpen => _open;

        public void Close()
        {
            Hide();
        }

        // 결과 모달이 열려 있을 때 확인 버튼으로 바로 닫을 수 있게 한다.
        public bool DecisionOpen
        {
            // Both flags are needed because the result modal sits inside the scrim; once the panel
            // hides, a stale _resultOpen should not claim the shortcut.
            get { return _open && _resultOpen; }
        }

        public int DecisionPriority
        {
            // One above the panel's own Z of 72, giving 73, so the modal outranks the panel's
            // layer.
            get { return Z + 1; }
        }

        public DecisionScope DecisionScope
        {
            get { return DecisionScope.Game; }
        }

        public void DecideYes()
        {
            HideResult();
        }

        /// <summary>
        /// No action is bound to the negative answer; the modal only offers a confirm button.
        /// </summary>
        public void DecideNo()
        {
        }

        /// <summary>만든 결과물(무기·도구·가공재)의 원래 투입 재료를 70%로 되돌린다.</summary>
        private static bool ReverseInputs(string key, Dictionary<string, int> mats)
        {
            // Building recipes are searched first, and the first recipe met during enumeration
            // whose result is this key decides the refund; later matches are ignored.
            foreach (KeyValuePair<string, List<Recipe>> building in Recipes.BUILDING_RECIPES)
            {
                List<Recipe> recipes = building.Value;
                for (int r = 0; r < recipes.Count; r++)
                {
                    Recipe rec = recipes[r];
                    if (rec.Result.Item != key)
                    {
                        continue;
                    }

                    // Input amounts are per unit of output, so a recipe that yields several units
                    // refunds proportionally less per unit; a zero or negative result quantity is
                    // treated as 1 to avoid dividing by zero.
                    float denom = rec.Result.Qty > 0 ? rec.Result.Qty : 1f;
                    for (int k = 0; k < rec.Inputs.Count; k++)
                    {
                        // Example: a recipe turning 5 wood into 2 results refunds floor(5 / 2 ×
                        // 0.7) = floor(1.75) = 1 wood; an input of 1 into 1 result gives
                        // floor(0.7) = 0 and is skipped.
                        int give = Mathf.FloorToInt(rec.Inputs[k].Qty / denom * REFUND);
                        if (give > 0)
                        {
                            Add(mats, rec.Inputs[k].Item, give);
                        }
                    }

                    // Returns after the first matching recipe even if every input floored to zero,
                    // in which case mats stays empty.
                    return true;
                }
            }

            // Material crafts are only consulted when no building recipe produces the key, and
            // they use the same per-unit, 70% and floor rule.
            MatCraft[] crafts = Processing.MATERIAL_CRAFTS;
            for (int i = 0; i < crafts.Length; i++)
            {
                MatCraft craft = crafts[i];
                if (craft.Out != key)
                {
                    continue;
                }

                float denom = craft.N > 0 ? craft.N : 1f;
                foreach (KeyValuePair<string, int> kv in craft.In)
                {
                    int give = Mathf.FloorToInt(kv.Value / denom * REFUND);
                    if (give > 0)
                    {
                        Add(mats, kv.Key, give);
                    }
                }

                return true;
            }

            // No recipe or craft makes this key, so mats stays empty and the key counts as not
            // crushable.
            return false;
        }

        /// <summary>
        /// Adds n to d[k]; a missing key reads as 0 through TryGetValue, so the first add simply
        /// stores n.
        /// </summary>
        private static void Add(Dictionary<string, int> d, string k, int n)
        {
            int cur;
            d.TryGetValue(k, out cur);
            d[k] = cur + n;
        }

        /// <summary>청사진(bp_&lt;청사진ID&gt;)과 역제작을 한 경로로 처리한다.</summary>
        private static void CrushYield(string key, Dictionary<string, int> mats, HashSet<string> specials)
        {
            mats.Clear();
            specials.Clear();

            // Keys starting with "bp_" are blueprints; the remaining text after the
            // three-character prefix is the blueprint ID looked up in the skin registry.
            if (key.StartsWith("bp_"))
            {
                Blueprint bp = SkinRegistry.GetBlueprint(key.Substring(3));
                if (bp != null && bp.Bom != null && bp.Bom.Count > 0)
                {
                    foreach (KeyValuePair<string, int> kv in bp.Bom)
                    {
                        bool special = Materials.IsSpecialBlock(kv.Key);
                        // Special blocks come back in full, while ordinary materials are cut to
                        // 70% and floored; for example a bill line of 3 gives floor(2.1) = 2, and
                        // a line of 1 gives 0 and is dropped.
                        int give = special ? kv.Value : Mathf.FloorToInt(kv.Value * REFUND);
                        if (give <= 0)
                        {
                            continue;
                        }

                        Add(mats, kv.Key, give);
                        if (special)
                        {
                            specials.Add(kv.Key);
                        }
                    }

                    // A blueprint with a usable bill never falls through to recipe lookup, even if
                    // every line was dropped.
                    return;
                }
            }

            // Reached for ordinary items, or for a "bp_" key whose blueprint is missing or has an
            // empty bill; then the full key, prefix included, is searched among recipe results.
            ReverseInputs(key, mats);
        }

        /// <summary>
        /// Runs the full yield computation, so it overwrites _mats and _specials as a side effect.
        /// </summary>
        private bool IsCrushable(string key)
        {
            CrushYield(key, _mats, _specials);
            return _mats.Count > 0;
        }

        /// <summary>
        /// Total count across inventory, every quickslot holding this key and base storage; this is
        /// the number shown on each row and the amount the selection and crush checks rely on.
        /// </summary>
        private int Owned(string key)
        {
            Character p = _sim.Player;
            int n;
            p.Inventory.TryGetValue(key, out n);
            for (int i = 0; i < p.Quickslots.Length; i++)
            {
                QuickItem q = p.Quickslots[i];
                if (!q.IsEmpty && q.Key == key)
                {
                    n += q.Count;
                }
            }

            int st;
            _sim.Base.Storage.TryGetValue(key, out st);
            return n + st;
        }

        /// <summary>
        /// Takes one unit from the first source that has any, in the order inventory, then
        /// quickslots, then base storage, and reports false only when none of them has the key.
        /// </summary>
        private bool ConsumeOne(string key)
        {
            Character p = _sim.Player;
            int n;
            if (p.Inventory.TryGetValue(key, out n) && n > 0)
            {
                // Entries that reach zero are removed, not kept at 0, so inventory only lists keys
                // actually held.
                if (n - 1 <= 0)
                {
                    p.Inventory.Remove(key);
                }
                else
                {
                    p.Inventory[key] = n - 1;
                }

                return true;
            }

            for (int i = 0; i < p.Quickslots.Length; i++)
            {
                QuickItem q = p.Quickslots[i];
                if (!q.IsEmpty && q.Key == key && q.Count > 0)
                {
                    q.Count--;
                    // Writes the decremented q back into the slot, emptying the slot with
                    // QuickItem.None when its count reaches zero.
                    p.Quickslots[i] = q.Count <= 0 ? QuickItem.None : q;
                    return true;
                }
            }

            int st;
            if (_sim.Base.Storage.TryGetValue(key, out st) && st > 0)
            {
                if (st - 1 <= 0)
                {
                    _sim.Base.Storage.Remove(key);
                }
                else
                {
                    _sim.Base.Storage[key] = st - 1;
                }

                return true;
            }

            return false;
        }

        private void GiveMat(string key, int n)
        {
            // Materials go to base storage when the base has storage, otherwise to the player's
            // inventory; DoCrush makes the same choice to label the destination in the result
            // modal.
            Dictionary<string, int> where = _sim.Base.HasStorage() ? _sim.Base.Storage : _sim.Player.Inventory;
            int cur;
            where.TryGetValue(key, out cur);
            where[key] = cur + n;
        }

        /// <summary>
        /// Builds the widget tree once: the scrim, a window with a header, the selected-item slot
        /// with its crush button, the scrollable item list, and the result modal layered inside the
        /// scrim; it then registers with the window stack and decision shortcuts.
        /// </summary>
        public override void Build(VisualElement parent)
        {
            _scrim = new VisualElement { name = "crush-panel" };
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.Rgba(6, 8, 12, 0.62f);
            _scrim.style.alignItems = Align.Center;
            _scrim.style.justifyContent = Justify.Center;
            _scrim.style.display = DisplayStyle.None;
            _scrim.pickingMode = PickingMode.Position;
            _scrim.RegisterCallback<PointerDownEvent>(delegate(PointerDownEvent e)
            {
                // Only presses on the dark backdrop close the panel; presses that land on the
                // window or its children target a different element and are ignored.
                if (e.target == _scrim)
                {
                    Hide();
                }
            });

            VisualElement win = new VisualElement();
            win.style.width = 440f;
            win.style.maxWidth = Length.Percent(92f);
            win.style.maxHeight = Length.Percent(80f);
            Widgets.Window(win, true);
            _scrim.Add(win);

            VisualElement head = new VisualElement();
            head.style.flexDirection = FlexDirection.Row;
            head.style.alignItems = Align.Center;
            head.style.alignSelf = Align.Center;
            head.style.marginBottom = 10f;
            win.Add(head);

            VisualElement headPill = Widgets.Pill();
            Theme.Padding(headPill, 8f, 18f);
            headPill.Add(Widgets.Text("분쇄기", 15, Theme.Text, true));
            head.Add(headPill);

            Button x = Widgets.Button("×", Hide);
            x.style.width = 32f;
            x.style.height = 32f;
            x.style.marginLeft = 8f;
            Theme.Padding(x, 0f, 0f);
            x.style.fontSize = 18f;
            head.Add(x);

            VisualElement slotRow = new VisualElement();
            slotRow.style.flexDirection = FlexDirection.Row;
            slotRow.style.marginBottom = 10f;
            win.Add(slotRow);

            _slot = Widgets.Pill();
            _slot.style.flexGrow = 1f;
            _slot.style.minHeight = 50f;
            Theme.Padding(_slot, 10f, 12f);
            slotRow.Add(_slot);

            _slotIcon = Widgets.Text("", 26, Theme.Text);
            _slotIcon.style.display = DisplayStyle.None;
            _slot.Add(_slotIcon);

            VisualElement meta = new VisualElement();
            meta.style.flexGrow = 1f;
            meta.style.marginLeft = 10f;
            _slot.Add(meta);

            _slotName = Widgets.Text("", 13, Theme.Gold, true);
            _slotName.style.display = DisplayStyle.None;
            meta.Add(_slotName);

            _slotYield = new VisualElement();
            _slotYield.style.flexDirection = FlexDirection.Row;
            _slotYield.style.flexWrap = Wrap.Wrap;
            _slotYield.style.marginTop = 2f;
            meta.Add(_slotYield);

            _slotPlaceholder = Widgets.Text("등록된 아이템 없음", 12, Theme.Muted);
            meta.Add(_slotPlaceholder);

            // Clearing the slot also redraws row borders so no row stays highlighted as selected.
            _slotClear = Widgets.Button("×", delegate
            {
                _selected = null;
                RefreshSlot();
                RefreshSelection();
            });
            _slotClear.style.width = 24f;
            _slotClear.style.height = 24f;
            Theme.Padding(_slotClear, 0f, 0f);
            _slotClear.style.display = DisplayStyle.None;
            _slot.Add(_slotClear);

            // Starts disabled in effect, since Open calls RefreshSlot with no selection, which
            // turns the button off.
            _go = Widgets.Button("분쇄", DoCrush);
            Theme.Padding(_go, 0f, 22f);
            _go.style.marginLeft = 8f;
            slotRow.Add(_go);

            Label hint = Widgets.Text("분쇄할 아이템을 선택해 등록한 뒤 [분쇄]를 누르세요", 12, Theme.Muted);
            hint.style.unityTextAlign = TextAnchor.MiddleCenter;
            hint.style.marginBottom = 10f;
            win.Add(hint);

            ScrollView scroll = ScrollStyle.Vertical();
            scroll.style.flexGrow = 1f;
            win.Add(scroll);
            _list = scroll.contentContainer;

            _empty = Widgets.Text(
                "분쇄할 수 있는 아이템이 없어요\n제작한 무기·도구·가공재만 분쇄할 수 있습니다(순수 원재료 제외)",
                12,
                Theme.Muted);
            _empty.style.whiteSpace = WhiteSpace.Normal;
            _empty.style.unityTextAlign = TextAnchor.MiddleCenter;
            Theme.Padding(_empty, 16f, 8f);
            _empty.style.display = DisplayStyle.None;
            // The empty-state label lives inside the list container alongside the pooled rows and
            // is toggled at the end of RefreshList.
            _list.Add(_empty);

            BuildResultModal();

            Root = _scrim;
            parent.Add(_scrim);
            WindowStack.Register(this);
            DecisionShortcuts.Register(this);
        }

        private void BuildResultModal()
        {
            // Added as a child of the scrim, so hiding the scrim also hides the modal; HideResult
            // is still called on Hide to reset _resultOpen.
            _result = new VisualElement { name = "crush-result" };
            Theme.Fill(_result);
            _result.style.backgroundColor = Theme.Rgba(6, 8, 12, 0.5f);
            _result.style.alignItems = Align.Center;
            _result.style.justifyContent = Justify.Center;
            _result.style.display = DisplayStyle.None;
            _result.pickingMode = PickingMode.Position;
            _result.RegisterCallback<PointerDownEvent>(delegate(PointerDownEvent e)
            {
                if (e.target == _result)
                {
                    HideResult();
                }
            });
            _scrim.Add(_result);

            VisualElement card = new VisualElement();
            card.style.width = 320f;
            card.style.maxWidth = Length.Percent(90f);
            Theme.Solid(card, Theme.Rgba(24, 26, 32, 0.96f), 12f);
            Theme.Padding(card, 18f, 18f);
            _result.Add(card);

            Label title = Widgets.Text("분쇄 완료", 15, Theme.Text, true);
            title.style.unityTextAlign = TextAnchor.MiddleCenter;
            card.Add(title);

            _resultSub = Widgets.Text("", 12, Theme.Muted);
            _resultSub.style.unityTextAlign = TextAnchor.MiddleCenter;
            _resultSub.style.marginBottom = 12f;
            card.Add(_resultSub);

            ScrollView scroll = ScrollStyle.Vertical();
            scroll.style.maxHeight = 220f;
            card.Add(scroll);
            _resultList = scroll.contentContainer;

            // The confirm label comes from DecisionShortcuts, matching the DecideYes path that
            // closes the modal the same way.
            Button ok = Widgets.Button(DecisionShortcuts.YesLabel("확인"), HideResult);
            ok.style.marginTop = 12f;
            Theme.Padding(ok, 10f, 10f);
            ok.style.backgroundColor = Theme.WithA(Theme.Accent, 0.85f);
            ok.style.color = Theme.Rgb(0x0C0E10);
            card.Add(ok);
        }

        /// <summary>
        /// Returns the pooled row at index i, creating rows in order until it exists; new rows are
        /// appended to the list container, after the empty-state label.
        /// </summary>
        private Row RowAt(int i)
        {
            while (_rows.Count <= i)
            {
                Row row = new Row();
                row.E = Widgets.Pill();
                row.E.style.marginBottom = 6f;
                Theme.Padding(row.E, 8f, 11f);
                Widgets.AttachHover(row.E, Theme.RowBgHover, false);

                row.Icon = Widgets.Text("", 24, Theme.Text);
                // Child labels ignore picking so presses land on the row element itself and reach
                // its handler.
                row.Icon.pickingMode = PickingMode.Ignore;
                row.E.Add(row.Icon);

                row.Name = Widgets.Text("", 13, Theme.Text, true);
                row.Name.style.flexGrow = 1f;
                row.Name.style.marginLeft = 10f;
                row.Name.style.overflow = Overflow.Hidden;
                row.Name.pickingMode = PickingMode.Ignore;
                row.E.Add(row.Name);

                row.Cnt = Widgets.Text("", 12, Theme.Text2, true);
                row.Cnt.pickingMode = PickingMode.Ignore;
                row.E.Add(row.Cnt);

                row.Yield = new VisualElement();
                row.Yield.style.flexDirection = FlexDirection.Row;
                row.Yield.style.alignItems = Align.Center;
                row.Yield.style.marginLeft = 10f;
                row.Yield.pickingMode = PickingMode.Ignore;
                row.E.Add(row.Yield);

                // The handler reads cap.Key at press time, so a pooled row always selects whatever
                // key it currently shows; hidden rows have a null Key and ignore presses.
                Row cap = row;
                row.E.RegisterCallback<PointerDownEvent>(delegate(PointerDownEvent e)
                {
                    // Button 0 is the primary pointer button; other buttons leave the selection
                    // unchanged.
                    if (e.button != 0 || cap.Key == null)
                    {
                        return;
                    }

                    _selected = cap.Key;
                    RefreshSlot();
                    RefreshSelection();
                    // Stops the press from bubbling further up the panel's element tree.
                    e.StopPropagation();
                });

                _list.Add(row.E);
                _rows.Add(row);
            }

            return _rows[i];
        }

        /// <summary>
        /// Static pool helper shared by list rows (icon size 13) and the slot preview (icon size
        /// 14); each caller passes its own list and parent so chips never move between containers.
        /// </summary>
        private static Chip ChipAt(List<Chip> list, VisualElement parent, int i, int iconSize)
        {
            while (list.Count <= i)
            {
                Chip c = new Chip();
                c.E = new VisualElement();
                c.E.style.flexDirection = FlexDirection.Row;
                c.E.style.alignItems = Align.Center;
                c.E.style.marginLeft = 6f;
                c.E.pickingMode = PickingMode.Ignore;
                c.Icon = Widgets.Text("", iconSize, Theme.Muted);
                c.Icon.pickingMode = PickingMode.Ignore;
                c.E.Add(c.Icon);
                c.Num = Widgets.Text("", 12, Theme.Muted, true);
                c.Num.style.marginLeft = 1f;
                c.Num.pickingMode = PickingMode.Ignore;
                c.E.Add(c.Num);
                parent.Add(c.E);
                list.Add(c);
            }

            return list[i];
        }

        /// <summary>
        /// Same lazy pooling as RowAt, for the lines in the result modal.
        /// </summary>
        private ResultRow ResultAt(int i)
        {
            while (_resultRows.Count <= i)
            {
                ResultRow r = new ResultRow();
                r.E = Widgets.Pill();
                r.E.style.marginBottom = 6f;
                Theme.Padding(r.E, 7f, 10f);
                r.Icon = Widgets.Text("", 22, Theme.Text);
                r.E.Add(r.Icon);
                r.Name = Widgets.Text("", 13, Theme.Text);
                r.Name.style.flexGrow = 1f;
                r.Name.style.marginLeft = 10f;
                r.E.Add(r.Name);
                r.Qty = Widgets.Text("", 13, Theme.Gold, true);
                r.E.Add(r.Qty);
                _resultList.Add(r.E);
                _resultRows.Add(r);
            }

            return _resultRows[i];
        }

        /// <summary>
        /// Resetting _listSig forces every row to be rebuilt against the new sim, and clearing
        /// _selected means the slot opens empty.
        /// </summary>
        public void Open(Sim sim, Building _building)
        {
            if (sim == null)
            {
                return;
            }

            _sim = sim;
            _selected = null;
            _listSig = null;
            RefreshList();
            RefreshSlot();
            _open = true;
            _scrim.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Also closes the result modal, so reopening the panel never shows a leftover result.
        /// </summary>
        public void Hide()
        {
            _open = false;
            _scrim.style.display = DisplayStyle.None;
            HideResult();
        }

        private void HideResult()
        {
            _resultOpen = false;
            _result.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Rebuilds the list in four stages: collect held keys, keep crushable ones, sort them,
        /// then update pooled rows, touching only the rows and labels that changed.
        /// </summary>
        private void RefreshList()
        {
            if (_sim == null)
            {
                return;
            }

            Character p = _sim.Player;
            _keySet.Clear();

            foreach (KeyValuePair<string, int> kv in p.Inventory)
            {
                if (kv.Value > 0)
                {
                    _keySet.Add(kv.Key);
                }
            }

            for (int i = 0; i < p.Quickslots.Length; i++)
            {
                QuickItem q = p.Quickslots[i];
                if (!q.IsEmpty && q.Count > 0)
                {
                    _keySet.Add(q.Key);
                }
            }

            foreach (KeyValuePair<string, int> kv in _sim.Base.Storage)
            {
                if (kv.Value > 0)
                {
                    _keySet.Add(kv.Key);
                }
            }

            _keys.Clear();
            foreach (string k in _keySet)
            {
                // The crushable filter runs the full yield computation for each candidate key,
                // leaving _mats holding the last key's yield.
                if (IsCrushable(k))
                {
                    _keys.Add(k);
                }
            }

            // 청사진(0) → 그 외(1), 같은 그룹에서는 이름순.
            for (int i = 1; i < _keys.Count; i++)
            {
                string k = _keys[i];
                int ba = k.StartsWith("bp_") ? 0 : 1;
                string na = ItemMeta.Of(k).N;
                int j = i - 1;
                for (; j >= 0; j--)
                {
                    string q = _keys[j];
                    int qb = q.StartsWith("bp_") ? 0 : 1;
                    int cmp = qb != ba ? qb - ba : string.CompareOrdinal(ItemMeta.Of(q).N, na);
                    if (cmp <= 0)
                    {
                        break;
                    }

                    _keys[j + 1] = q;
                }

                _keys[j + 1] = k;
            }

            // Joined keys, for example "bp_x|axe|", form a signature; if it matches the last one,
            // rows with the same key keep their icon, name and chips.
            _sb.Clear();
            for (int i = 0; i < _keys.Count; i++)
            {
                _sb.Append(_keys[i]);
                _sb.Append('|');
            }

            string sig = _sb.ToString();
            bool sigChanged = sig != _listSig;
            _listSig = sig;

            for (int i = 0; i < _keys.Count; i++)
            {
                Row row = RowAt(i);
                string key = _keys[i];

                // Both tests are needed: a changed signature rebuilds every row, and a row whose
                // key differs is rebuilt even when the signature matches.
                if (sigChanged || row.Key != key)
                {
                    row.Key = key;
                    Meta meta = ItemMeta.Of(key);
                    row.Icon.text = meta.I;
                    row.Name.text = meta.N;
                    // int.MinValue can never equal a real owned count, so the count label is
                    // rewritten below.
                    row.LastCnt = int.MinValue;

                    CrushYield(key, _mats, _specials);
                    int used = 0;
                    foreach (KeyValuePair<string, int> kv in _mats)
                    {
                        // List rows show at most five yield chips; the slot preview shows the
                        // whole yield.
                        if (used >= 5)
                        {
                            break;
                        }

                        Chip c = ChipAt(row.Chips, row.Yield, used++, 13);
                        bool special = _specials.Contains(kv.Key);
                        c.Icon.text = ItemMeta.Of(kv.Key).I;
                        c.Num.text = NumStr.Of(kv.Value);
                        Color tone = special ? Theme.Gold : Theme.Muted;
                        c.Icon.style.color = tone;
                        c.Num.style.color = tone;
                        c.E.style.display = DisplayStyle.Flex;
                    }

                    for (int c = used; c < row.Chips.Count; c++)
                    {
                        row.Chips[c].E.style.display = DisplayStyle.None;
                    }
                }

                // Owned counts are checked on every refresh but the label text is only rewritten
                // when the number changes.
                int n = Owned(key);
                if (row.LastCnt != n)
                {
                    row.LastCnt = n;
                    row.Cnt.text = "×" + NumStr.Of(n);
                }

                row.E.style.display = DisplayStyle.Flex;
            }

            for (int i = _keys.Count; i < _rows.Count; i++)
            {
                _rows[i].E.style.display = DisplayStyle.None;
                // Clearing Key makes hidden rows ignore presses and keeps them from matching the
                // selection.
                _rows[i].Key = null;
            }

            _empty.style.display = _keys.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            RefreshSelection();
        }

        /// <summary>
        /// Only rows whose selection state flipped get a new border colour, comparing against the
        /// cached Sel flag.
        /// </summary>
        private void RefreshSelection()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                Row row = _rows[i];
                bool sel = row.Key != null && row.Key == _selected;
                if (row.Sel != sel)
                {
                    row.Sel = sel;
                    Theme.BorderColor(row.E, sel ? Theme.Gold : Theme.Line);
                }
            }
        }

        private void RefreshSlot()
        {
            if (_sim == null)
            {
                return;
            }

            // A selection whose item is no longer held anywhere is dropped here, which also
            // disables the crush button.
            if (_selected == null || Owned(_selected) <= 0)
            {
                _selected = null;
                _slotIcon.style.display = DisplayStyle.None;
                _slotName.style.display = DisplayStyle.None;
                _slotPlaceholder.style.display = DisplayStyle.Flex;
                _slotClear.style.display = DisplayStyle.None;
                for (int i = 0; i < _slotChips.Count; i++)
                {
                    _slotChips[i].E.style.display = DisplayStyle.None;
                }

                Theme.BorderColor(_slot, Theme.Line);
                SetGoEnabled(false);
                return;
            }

            Meta meta = ItemMeta.Of(_selected);
            // Recomputes the yield for the preview, overwriting the shared scratch collections.
            CrushYield(_selected, _mats, _specials);

            _slotIcon.text = meta.I;
            _slotIcon.style.display = DisplayStyle.Flex;
            _slotName.text = meta.N;
            _slotName.style.display = DisplayStyle.Flex;
            _slotPlaceholder.style.display = DisplayStyle.None;
            _slotClear.style.display = DisplayStyle.Flex;
            Theme.BorderColor(_slot, Theme.WithA(Theme.Gold, 0.5f));

            int used = 0;
            foreach (KeyValuePair<string, int> kv in _mats)
            {
                Chip c = ChipAt(_slotChips, _slotYield, used++, 14);
                bool special = _specials.Contains(kv.Key);
                c.Icon.text = ItemMeta.Of(kv.Key).I;
                c.Num.text = NumStr.Of(kv.Value);
                Color tone = special ? Theme.Gold : Theme.Muted;
                c.Icon.style.color = tone;
                c.Num.style.color = tone;
                c.E.style.display = DisplayStyle.Flex;
            }

            for (int c = used; c < _slotChips.Count; c++)
            {
                _slotChips[c].E.style.display = DisplayStyle.None;
            }

            SetGoEnabled(true);
        }

        private void SetGoEnabled(bool on)
        {
            _go.SetEnabled(on);
            // The button is recoloured by hand as well as disabled, so the enabled and disabled
            // looks stay distinct.
            _go.style.backgroundColor = on ? Theme.WithA(Theme.Accent, 0.9f) : Theme.Rgba(60, 64, 72, 0.7f);
            _go.style.color = on ? Theme.Rgb(0x1A1206) : Theme.Rgb(0x6B7280);
        }

        /// <summary>
        /// Crushes exactly one unit of the selected item per press.
        /// </summary>
        private void DoCrush()
        {
            if (_sim == null || _selected == null)
            {
                return;
            }

            string key = _selected;
            // Returns without crushing whenever GuestBlocked reports true for this action.
            if (_sim.GuestBlocked("분쇄"))
            {
                return;
            }

            // The item may have been used up since it was selected, so the selection is dropped
            // and both views redraw instead of crushing.
            if (Owned(key) <= 0)
            {
                _selected = null;
                RefreshSlot();
                RefreshList();
                return;
            }

            // Recomputed right before consuming because earlier refreshes may have left another
            // key's yield in _mats.
            CrushYield(key, _mats, _specials);
            if (_mats.Count == 0)
            {
                return;
            }

            // Materials are only paid out after a unit was actually removed.
            if (!ConsumeOne(key))
            {
                return;
            }

            foreach (KeyValuePair<string, int> kv in _mats)
            {
                GiveMat(kv.Key, kv.Value);
            }

            Character p = _sim.Player;
            // If the last unit of the equipped weapon was crushed, the weapon from the active
            // quickslot is equipped when that slot holds a weapon item, otherwise nothing; the
            // passive tree is then re-applied.
            if (p.EquippedWeapon == key && Owned(key) <= 0)
            {
                QuickItem cur = p.Quickslots[p.ActiveSlot];
                p.EquippedWeapon = !cur.IsEmpty && WeaponItems.WEAPON_ITEMS.ContainsKey(cur.Key) ? cur.Key : null;
                _sim.ApplyPassiveTree();
            }

            _sim.Base.Version++;
            // Matches the destination rule in GiveMat, so the modal names where the materials
            // went.
            bool toStorage = _sim.Base.HasStorage();
            _sim.Notice = ItemMeta.Of(key).N + " 분쇄 완료";
            // Must run before RefreshSlot and RefreshList below, since both overwrite _mats and
            // _specials with other keys' yields.
            ShowResult(key, toStorage ? "저장고" : "인벤토리");
            OnChange?.Invoke();
            if (Owned(key) <= 0)
            {
                _selected = null;
            }

            // Forces a full row rebuild so counts and yields reflect the crush.
            _listSig = null;
            RefreshSlot();
            RefreshList();
        }

        /// <summary>
        /// Fills one pooled result line per material from _mats, hides unused lines, and shows the
        /// modal in front of the panel's window.
        /// </summary>
        private void ShowResult(string srcKey, string dest)
        {
            _resultSub.text = ItemMeta.Of(srcKey).N + " → " + dest + "로 회수";

            int used = 0;
            foreach (KeyValuePair<string, int> kv in _mats)
            {
                ResultRow r = ResultAt(used++);
                bool special = _specials.Contains(kv.Key);
                r.Icon.text = ItemMeta.Of(kv.Key).I;
                // Special-block materials are tagged and shown in gold, matching the chip
                // colouring in the list and slot.
                r.Name.text = special ? ItemMeta.Of(kv.Key).N + " (특수)" : ItemMeta.Of(kv.Key).N;
                r.Name.style.color = special ? Theme.Gold : Theme.Text;
                r.Qty.text = "+" + NumStr.Of(kv.Value);
                Theme.BorderColor(r.E, special ? Theme.WithA(Theme.Gold, 0.45f) : Theme.Line);
                r.E.style.display = DisplayStyle.Flex;
            }

            for (int i = used; i < _resultRows.Count; i++)
            {
                _resultRows[i].E.style.display = DisplayStyle.None;
            }

            _result.style.display = DisplayStyle.Flex;
            // The modal was added before the window's later siblings could change order, so it is
            // brought to the front to sit above the window.
            _result.BringToFront();
            _resultOpen = true;
        }

        /// <summary>
        /// While the panel is open, refreshes the list only on ticks where Every(dt, 0.4f) passes,
        /// so held counts change without a full redraw each frame.
        /// </summary>
        public override void Tick(Sim sim, float dt)
        {
            if (!_open || _sim == null)
            {
                return;
            }

            if (!Every(dt, 0.4f))
            {
                return;
            }

            RefreshList();
        }

        /// <summary>
        /// Pooled list row; Key is the item it shows or null when hidden, Sel caches the highlight
        /// state, and LastCnt caches the last count written to Cnt.
        /// </summary>
        private sealed class Row
        {
            public VisualElement E;
            public VisualElement Yield;
            public Label Icon;
            public Label Name;
            public Label Cnt;
            public string Key;
            public bool Sel;
            public readonly List<Chip> Chips = new List<Chip>(5);
            public int LastCnt = int.MinValue;
        }

        /// <summary>
        /// One yield entry: a material icon and its amount, coloured by whether it is special.
        /// </summary>
        private sealed class Chip
        {
            public VisualElement E;
            public Label Icon;
            public Label Num;
        }

        /// <summary>
        /// One line of the result modal: material icon, name and amount gained.
        /// </summary>
        private sealed class ResultRow
        {
            public VisualElement E;
            public Label Icon;
            public Label Name;
            public Label Qty;
        }
    }
}

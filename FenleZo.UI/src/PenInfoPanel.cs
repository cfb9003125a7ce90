/*
 * Two modal panels: one for a pen marker and one for a tamed pet. Each builds its scrim and window
 * once in Build, is shown by Open, and is hidden by Hide, Close, the close button or a press on
 * the dimmed area. While a panel is open, Tick calls Render every 0.6 seconds, and Render writes a
 * label or style only when its value differs from the cached one. The pen panel writes the typed
 * name and the chosen species straight into the PenMarker and counts nearby animals from
 * Sim.Animals. The pet panel finds its pet by id on each render, calls the Sim's feed, pet and
 * release methods, and closes itself once the pet is gone.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FenleZo.Audio;
using FenleZo.Core;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>
    /// 펜 정보 레퍼런스(PenInfoPanel.ts) 포팅 — 펜 셀 탭 시 뜨는 패널이다.
    /// 펜의 면적(타일 수)·펜 안 동물(종류+마릿수)·펜 이름을 보여주고, 동물 종류를 선택해
    /// 그 펜 구역에 생긴 석상의 종류를 정한다.
    /// </summary>
    public sealed class PenInfoPanel : UIPanel, IUIWindow
    {
        /// <summary>
        /// Seconds between redraws while open; Open sets the countdown _cd to this value and Tick
        /// lowers it by each frame's dt.
        /// </summary>
        private const float REFRESH = 0.6f;

        // ---- 상태 ----
        private bool _open;
        /// <summary>
        /// Set by Open; Hide leaves _sim in place but sets _marker to null, and a null marker makes
        /// Render and every input callback do nothing.
        /// </summary>
        private Sim.Sim _sim;
        private PenMarker _marker;
        private float _cd;

        /// <summary>펜에 변화가 생기면 부른다.</summary>
        public Action OnChange;

        // ---- 요소 ----
        private VisualElement _scrim;
        private Label _title;
        private Label _area;
        private Label _inside;
        private TextField _name;
        /// <summary>
        /// Indexed in the same order as PEN_SPECIES, so these arrays and PEN_SPECIES must keep the
        /// same length.
        /// </summary>
        private readonly VisualElement[] _spCells = new VisualElement[6];
        private readonly Label[] _spName = new Label[6];

        /// <summary>
        /// Last values written to the UI, kept so that Render touches an element only when its text
        /// or colour actually changes.
        /// </summary>
        private string _lastTitle;
        private int _lastTiles = int.MinValue;
        /// <summary>
        /// -2 differs from -1, which Render uses for "no species", so after Open the first Render
        /// always repaints the species cells, provided no species casts to -2.
        /// </summary>
        private int _lastSpecies = -2;
        private string _lastInside;

        /// <summary>선택지 순서(레퍼런스 PEN_SPECIES와 같다).</summary>
        private static readonly AnimalSpecies[] PEN_SPECIES =
        {
            AnimalSpecies.BabyGoat, AnimalSpecies.Goat, AnimalSpecies.Rabbit,
            AnimalSpecies.BabyRabbit, AnimalSpecies.Alpaca, AnimalSpecies.Llama,
        };

        public override int Z { get { return 71; } }
        public int Priority { get { return 52; } }
        public bool IsOpen { get { return _open; } }

        public void Close()
        {
            Hide();
        }

        /// <summary>이름칸을 만지고 있으면 true — 키보드 단축키가 글자를 가로채지 않게(TS nameEl 가드).</summary>
        public static bool NameFocused { get; private set; }

        // =====================================================================
        // 배치
        // =====================================================================
        public override void Build(VisualElement parent)
        {
            _scrim = new VisualElement { name = "pen-info" };
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.ModalScrim;
            _scrim.style.alignItems = Align.Center;
            _scrim.style.justifyContent = Justify.Center;
            _scrim.style.display = DisplayStyle.None;
            _scrim.pickingMode = PickingMode.Position;
            // The target equals the scrim only when the press lands on the dimmed area itself; a
            // press inside the window targets a child element, so it does not close the panel.
            _scrim.RegisterCallback<PointerDownEvent>((PointerDownEvent e) =>
            {
                if (ReferenceEquals(e.target, _scrim))
                {
                    Hide();
                }
            });

            VisualElement panel = new VisualElement();
            panel.style.width = 340;
            panel.style.maxWidth = Length.Percent(92);
            Theme.Padding(panel, 4, 6);
            Widgets.Window(panel, true);
            _scrim.Add(panel);

            _title = Widgets.Title("");
            panel.Add(_title);

            _area = KeyValueRow(panel, "면적");
            _inside = KeyValueRow(panel, "안의 동물");

            // 이름
            panel.Add(Widgets.Section("이름"));
            VisualElement nameRow = Widgets.Pill();
            Theme.Padding(nameRow, 6, 10);
            nameRow.style.marginBottom = 6;
            // Typed names are limited to 18 characters; names that already exist are loaded
            // through SetValueWithoutNotify when the panel opens.
            _name = new TextField { maxLength = 18 };
            _name.style.flexGrow = 1;
            Theme.Margin(_name, 0, 0, 0, 0);
            // Q returns null if no child with that name exists, so the input styling is skipped
            // rather than throwing.
            VisualElement nameInput = _name.Q(TextField.textInputUssName);
            if (nameInput != null)
            {
                Theme.Solid(nameInput, Theme.Rgba(20, 22, 28, 0.90f), 0);
                nameInput.style.color = Theme.Text;
                nameInput.style.fontSize = 13;
                Theme.Padding(nameInput, 7, 10);
            }
            // Each edit goes straight into the marker. Clearing _lastTitle forces the title to be
            // rewritten on the next Render, which comes on the next Tick, not right away.
            _name.RegisterValueChangedCallback((ChangeEvent<string> e) =>
            {
                if (_marker == null)
                {
                    return;
                }
                _marker.Name = e.newValue;
                _lastTitle = null;
                if (OnChange != null)
                {
                    OnChange();
                }
            });
            // 이름칸에 포커스가 있는 동안 단축키가 끼어들지 않게(TS nameEl 가드와 같다)
            _name.RegisterCallback<FocusInEvent>((FocusInEvent _) => { NameFocused = true; });
            // Together with Hide, this keeps NameFocused false whenever no name field is being
            // edited.
            _name.RegisterCallback<FocusOutEvent>((FocusOutEvent _) => { NameFocused = false; });
            nameRow.Add(_name);
            panel.Add(nameRow);

            // 동물 종류 — 선택하면 이 펜 구역에 그 동물 석상이 생긴다
            panel.Add(Widgets.Section("동물 종류 (석상에 반영)"));
            VisualElement grid = new VisualElement();
            grid.style.flexDirection = FlexDirection.Row;
            grid.style.flexWrap = Wrap.Wrap;
            panel.Add(grid);

            // One cell per PEN_SPECIES entry, laid out three per row (33.3% width) with wrapping,
            // so the six entries fill two rows.
            for (int i = 0; i < PEN_SPECIES.Length; i++)
            {
                AnimalSpecies sp = PEN_SPECIES[i];
                VisualElement cell = new VisualElement();
                cell.style.width = Length.Percent(33.3f);
                cell.style.alignItems = Align.Center;
                Theme.Padding(cell, 9, 4);
                Theme.Solid(cell, Theme.RowBg, 0);
                cell.style.marginBottom = 6;
                Widgets.AttachHover(cell, Theme.RowBgHover, false);
                string emoji;
                Label emojiLabel = Widgets.Text(
                    SpeciesEmoji.MAP.TryGetValue(sp, out emoji) ? emoji : "", 24, Theme.Text);
                // The labels ignore picking, so the cell itself is the pointer target for presses
                // and hover.
                emojiLabel.pickingMode = PickingMode.Ignore;
                cell.Add(emojiLabel);
                AnimalDef def;
                Label nm = Widgets.Text(
                    Animals.ANIMAL_DEFS.TryGetValue(sp, out def) ? def.Name : "동물", 11, Theme.Text2);
                nm.style.marginTop = 2;
                nm.pickingMode = PickingMode.Ignore;
                cell.Add(nm);
                AnimalSpecies capSp = sp;
                cell.RegisterCallback<PointerDownEvent>((PointerDownEvent e) =>
                {
                    // Reacts only to the primary button (0). _marker is null after Hide, so a
                    // stray press on a hidden panel does nothing.
                    if (e.button != 0 || _marker == null)
                    {
                        return;
                    }
                    AudioService.PlayUi(UiSfx.Button);
                    // Works as a toggle. If the marker's species is Goat and Goat is pressed, it
                    // becomes null (none); if Rabbit is pressed, it becomes Rabbit.
                    _marker.Species = _marker.Species.HasValue && _marker.Species.Value == capSp
                        ? default(AnimalSpecies?) : capSp;
                    if (OnChange != null)
                    {
                        OnChange();
                    }
                    // Redraws at once so the highlight follows the press, without waiting for the
                    // next Tick.
                    Render();
                    // Stops the press from bubbling up to the window and the scrim.
                    e.StopPropagation();
                });
                _spCells[i] = cell;
                _spName[i] = nm;
                grid.Add(cell);
            }

            VisualElement actions = new VisualElement();
            actions.style.flexDirection = FlexDirection.Row;
            actions.style.justifyContent = Justify.FlexEnd;
            actions.style.marginTop = 2;
            Button btnX = Widgets.Button("닫기", Hide);
            Theme.Padding(btnX, 7, 16);
            actions.Add(btnX);
            panel.Add(actions);

            Root = _scrim;
            parent.Add(_scrim);
            WindowStack.Register(this);
        }

        /// <summary>"이름 — 값" 한 줄을 만들어 값 라벨을 돌려준다.</summary>
        private static Label KeyValueRow(VisualElement parent, string key)
        {
            VisualElement row = Widgets.Pill();
            row.style.minHeight = 34;
            Theme.Padding(row, 6, 14);
            row.style.marginBottom = 6;
            row.Add(Widgets.Text(key, 13, Theme.Muted));
            Label value = Widgets.Value("", Theme.Gold);
            row.Add(value);
            parent.Add(row);
            return value;
        }

        // =====================================================================
        // 열기 / 닫기
        // =====================================================================
        public void Open(Sim.Sim sim, PenMarker marker)
        {
            // Refuses to open without both a sim and a marker, so Render can rely on both while
            // the panel is open.
            if (sim == null || marker == null)
            {
                return;
            }
            _sim = sim;
            _marker = marker;
            _open = true;
            _cd = REFRESH;
            // Resetting every cache, with int.MinValue and -2 as "never written", makes the first
            // Render fill in every field for the new marker.
            _lastTitle = null;
            _lastTiles = int.MinValue;
            _lastSpecies = -2;
            _lastInside = null;
            // Loads the name without firing the change callback, which would otherwise write the
            // name back and raise OnChange just for opening.
            _name.SetValueWithoutNotify(marker.Name != null ? marker.Name : "");
            Render();
            _scrim.style.display = DisplayStyle.Flex;
            AudioService.PlayUi(UiSfx.Open);
        }

        public void Hide()
        {
            _open = false;
            _marker = null;
            // Cleared here because the field can be hidden while it still has focus, which would
            // otherwise leave shortcuts blocked.
            NameFocused = false;
            _scrim.style.display = DisplayStyle.None;
        }

        // =====================================================================
        // 시간 흐름 — 열려 있을 때 모습을 다시 그린다
        // =====================================================================
        public override void Tick(Sim.Sim sim, float dt)
        {
            if (!_open)
            {
                return;
            }
            // At 60 fps (dt ≈ 0.0167), the countdown falls from 0.6 below zero after about 36
            // frames; then it resets and Render runs once.
            _cd -= dt;
            if (_cd > 0f)
            {
                return;
            }
            _cd = REFRESH;
            if (_sim == null)
            {
                _sim = sim;
            }
            Render();
        }

        private void Render()
        {
            if (_marker == null || _sim == null)
            {
                return;
            }
            // Uses the trimmed name. A null name or one made only of spaces shows the placeholder
            // title instead.
            string title = _marker.Name != null && _marker.Name.Trim().Length > 0
                ? _marker.Name.Trim() : "펜 (이름 없음)";
            if (_lastTitle != title)
            {
                _lastTitle = title;
                _title.text = title;
            }
            // The area is shown as the marker's tile count followed by the tile unit, formatted by
            // NumStr.
            if (_lastTiles != _marker.Tiles)
            {
                _lastTiles = _marker.Tiles;
                _area.text = NumStr.Of(_marker.Tiles) + "타일";
            }
            // The animal count is rebuilt on every Render, but the label is written only when the
            // resulting string changes.
            string inside = BuildInside();
            if (_lastInside != inside)
            {
                _lastInside = inside;
                _inside.text = inside;
            }
            // No species maps to -1, so a change to or from "none" also triggers a repaint.
            int speciesKey = _marker.Species.HasValue ? (int)_marker.Species.Value : -1;
            if (_lastSpecies != speciesKey)
            {
                _lastSpecies = speciesKey;
                for (int i = 0; i < PEN_SPECIES.Length; i++)
                {
                    // At most one cell matches, and it gets a gold border and name; every other
                    // cell is set back to the plain line and text colours.
                    bool on = speciesKey == (int)PEN_SPECIES[i];
                    Theme.BorderColor(_spCells[i], on ? Theme.Gold : Theme.Line);
                    _spName[i].style.color = on ? Theme.Gold : Theme.Text2;
                }
            }
        }

        /// <summary>펜 면적으로 정한 반경(최소 3) 안에 든 동물을 종류별로 센다(TS buildInside와 같다).</summary>
        private readonly Dictionary<AnimalSpecies, int> _counts = new Dictionary<AnimalSpecies, int>(12);
        private readonly StringBuilder _sb = new StringBuilder(64);

        private string BuildInside()
        {
            // The radius grows with the pen's area but is never below 3. For example, 20 tiles
            // gives ceil(sqrt 20)=5, plus 1 = 6, so r2 = 36; 0 tiles gives 1, which is raised to
            // 3, so r2 = 9.
            int half = Mathf.Max(3, Mathf.CeilToInt(Mathf.Sqrt(_marker.Tiles)) + 1);
            float r2 = half * half;
            _counts.Clear();
            List<Animal> all = _sim.Animals;
            for (int i = 0; i < all.Count; i++)
            {
                Animal a = all[i];
                float dx = a.X - _marker.X;
                float dy = a.Y - _marker.Y;
                // Compares squared distances to avoid a square root. An animal exactly on the
                // circle (distance² == r2) is still counted.
                if (dx * dx + dy * dy > r2)
                {
                    continue;
                }
                int cur;
                // A missing key leaves cur at 0, so the first animal of a species stores 1.
                _counts.TryGetValue(a.Species, out cur);
                _counts[a.Species] = cur + 1;
            }
            // The label reads "none" when no animal of any kind is in range.
            if (_counts.Count == 0)
            {
                return "없음";
            }
            _sb.Clear();
            bool first = true;
            // Each species becomes its emoji, or nothing if none is mapped, followed by its count,
            // with two spaces between entries, e.g. an emoji then 2, two spaces, another emoji
            // then 1. The order is the dictionary's enumeration order.
            foreach (KeyValuePair<AnimalSpecies, int> kv in _counts)
            {
                if (!first)
                {
                    _sb.Append("  ");
                }
                first = false;
                string emoji;
                _sb.Append(SpeciesEmoji.MAP.TryGetValue(kv.Key, out emoji) ? emoji : "").Append(kv.Value);
            }
            return _sb.ToString();
        }
    }

    /// <summary>
    /// 펫 정보 레퍼런스(PetInfoPanel) 포팅 — 길들인 동물을 만졌을 때 뜨는 패널이다.
    /// 기분, 배부름·행복(0~100%)을 보여주고 먹이주기·쓰다듬기·놓아주기를 한다.
    /// </summary>
    public sealed class PetInfoPanel : UIPanel, IUIWindow
    {
        /// <summary>
        /// Seconds between redraws. The mood rule in Render also compares hunger against this same
        /// value, so changing it also changes when the pet counts as hungry.
        /// </summary>
        private const float REFRESH = 0.6f;
        /// <summary>
        /// Inventory keys that count as pet food for enabling the feed button.
        /// </summary>
        private static readonly string[] FOOD_KEYS = { "meat", "bone" };

        private bool _open;
        private Sim.Sim _sim;
        /// <summary>
        /// -1 means no pet; FindPet returns null for it, and Render then hides the panel.
        /// </summary>
        private int _petId = -1;
        private float _cd;

        /// <summary>펫에 변화가 생기면 부른다(먹임·쓰다듬기·놓아줌).</summary>
        public Action OnChange;

        private VisualElement _scrim;
        private VisualElement _fullFill;
        private VisualElement _happyFill;
        private Label _title;
        private Label _mood;
        private Button _feed;

        private string _lastTitle;
        private string _lastMood;
        private int _lastFull = int.MinValue;
        private int _lastHappy = int.MinValue;
        /// <summary>
        /// A bool has no spare value to mean "unset", so _hasFoodOk marks whether _lastFoodOk has
        /// been written since Open.
        /// </summary>
        private bool _lastFoodOk;
        private bool _hasFoodOk;

        public override int Z { get { return 71; } }
        public int Priority { get { return 52; } }
        public bool IsOpen { get { return _open; } }

        public void Close()
        {
            Hide();
        }

        // =====================================================================
        // 배치
        // =====================================================================
        public override void Build(VisualElement parent)
        {
            _scrim = new VisualElement { name = "pet-info" };
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.ModalScrim;
            _scrim.style.alignItems = Align.Center;
            _scrim.style.justifyContent = Justify.Center;
            _scrim.style.display = DisplayStyle.None;
            _scrim.pickingMode = PickingMode.Position;
            _scrim.RegisterCallback<PointerDownEvent>((PointerDownEvent e) =>
            {
                if (ReferenceEquals(e.target, _scrim))
                {
                    Hide();
                }
            });

            VisualElement panel = new VisualElement();
            panel.style.width = 320;
            panel.style.maxWidth = Length.Percent(92);
            Theme.Padding(panel, 4, 6);
            Widgets.Window(panel, true);
            _scrim.Add(panel);

            _title = Widgets.Title("");
            panel.Add(_title);

            // 기분
            VisualElement moodRow = Row(panel);
            Label m0 = Widgets.Text("기분", 13, Theme.Muted);
            m0.style.width = 56;
            moodRow.Add(m0);
            _mood = Widgets.Value("", Theme.Gold);
            moodRow.Add(_mood);

            // 배부름 — 차 있을수록 좋다
            _fullFill = BarRow(panel, "배부름", Theme.Rgb(0x7CD67C));
            // 행복 — 찰수록 좋다
            _happyFill = BarRow(panel, "행복", Theme.Orange);

            // 먹이주기 / 쓰다듬기
            VisualElement actions = new VisualElement();
            actions.style.flexDirection = FlexDirection.Row;
            actions.style.marginTop = 6;
            panel.Add(actions);

            _feed = Widgets.Button("먹이주기", OnFeed);
            _feed.style.flexGrow = 1;
            Theme.Padding(_feed, 9, 6);
            if (Tip.I != null)
            {
                Tip.I.Attach(_feed, "고기/뼈 1개 소비");
            }
            actions.Add(_feed);

            Button btnPet = Widgets.Button("쓰다듬기", OnPet);
            btnPet.style.flexGrow = 1;
            btnPet.style.marginLeft = 6;
            Theme.Padding(btnPet, 9, 6);
            actions.Add(btnPet);

            Button btnRelease = Widgets.Button("", OnRelease);
            btnRelease.style.marginLeft = 6;
            Theme.Padding(btnRelease, 9, 12);
            btnRelease.style.color = Theme.Rgb(0xE3A05A);
            if (Tip.I != null)
            {
                Tip.I.Attach(btnRelease, "야생으로 놓아주기");
            }
            actions.Add(btnRelease);

            Button btnX = Widgets.Button("닫기", Hide);
            btnX.style.alignSelf = Align.Center;
            btnX.style.marginTop = 6;
            Theme.Padding(btnX, 6, 18);
            btnX.style.fontSize = 12;
            panel.Add(btnX);

            Root = _scrim;
            parent.Add(_scrim);
            WindowStack.Register(this);
        }

        private static VisualElement Row(VisualElement parent)
        {
            VisualElement row = Widgets.Pill();
            row.style.minHeight = 34;
            Theme.Padding(row, 6, 14);
            row.style.marginBottom = 6;
            parent.Add(row);
            return row;
        }

        /// <summary>"이름  ▓▓▓░░" 한 줄 — 채움 막대의 너비·색을 바꿔 쓰도록 채움 칸을 돌려준다.</summary>
        private static VisualElement BarRow(VisualElement parent, string label, Color col)
        {
            VisualElement row = Row(parent);
            Label l = Widgets.Text(label, 13, Theme.Muted);
            l.style.width = 56;
            row.Add(l);
            return Widgets.Track(row, col);
        }

        // =====================================================================
        // 열기 / 닫기 / 조작
        // =====================================================================
        public void Open(Sim.Sim sim, int id)
        {
            // Unlike the pen panel, the id is not checked here; Render checks it through FindPet.
            if (sim == null)
            {
                return;
            }
            _sim = sim;
            _petId = id;
            _open = true;
            _cd = REFRESH;
            _lastTitle = null;
            _lastMood = null;
            _lastFull = int.MinValue;
            _lastHappy = int.MinValue;
            _hasFoodOk = false;
            // Render calls Hide when no tamed animal has this id, which clears _open; in that case
            // the panel is never shown and no open sound plays.
            Render();
            if (!_open)
            {
                return;
            }
            _scrim.style.display = DisplayStyle.Flex;
            AudioService.PlayUi(UiSfx.Open);
        }

        public void Hide()
        {
            _open = false;
            _petId = -1;
            _scrim.style.display = DisplayStyle.None;
        }

        private void OnFeed()
        {
            AudioService.PlayUi(UiSfx.Button);
            // OnChange and the redraw run only when FeedPet reports success; the click sound plays
            // either way.
            if (_sim != null && _sim.FeedPet(_petId))
            {
                if (OnChange != null)
                {
                    OnChange();
                }
                Render();
            }
        }

        private void OnPet()
        {
            AudioService.PlayUi(UiSfx.Button);
            if (_sim == null)
            {
                return;
            }
            // Unlike feeding, the result is not checked, so OnChange fires and the panel redraws
            // on every press.
            _sim.PettPet(_petId);
            if (OnChange != null)
            {
                OnChange();
            }
            Render();
        }

        private void OnRelease()
        {
            AudioService.PlayUi(UiSfx.Button);
            if (_sim == null)
            {
                return;
            }
            _sim.ReleasePet(_petId);
            if (OnChange != null)
            {
                OnChange();
            }
            // Closes the panel after releasing. Even without this, the next Render would hide it
            // because FindPet no longer finds a tamed animal with this id.
            Hide();
        }

        // =====================================================================
        // 시간 흐름 — 열려 있을 때 모습을 다시 그린다
        // =====================================================================
        public override void Tick(Sim.Sim sim, float dt)
        {
            if (!_open)
            {
                return;
            }
            _cd -= dt;
            if (_cd > 0f)
            {
                return;
            }
            _cd = REFRESH;
            if (_sim == null)
            {
                _sim = sim;
            }
            Render();
        }

        private void Render()
        {
            Animal pet = FindPet();
            if (pet == null)
            {
                Hide();
                return;
            }
            // Missing stats fall back to hunger 0 (fully fed) and happiness 0.75. Fullness is the
            // inverse of hunger, so hunger 0.75 gives full 0.25.
            float hunger = pet.PetHunger.HasValue ? pet.PetHunger.Value : 0f;
            float happy = pet.Happy.HasValue ? pet.Happy.Value : 0.75f;
            float full = 1f - hunger;
            AnimalDef def;
            string nm = Animals.ANIMAL_DEFS.TryGetValue(pet.Species, out def) ? def.Name : "동물";
            string emoji;
            string title = (SpeciesEmoji.MAP.TryGetValue(pet.Species, out emoji) ? emoji : "")
                + " " + nm + " 펫";
            if (_lastTitle != title)
            {
                _lastTitle = title;
                _title.text = title;
            }
            // 기분 — 배고픈 일이 행복보다 앞선다(TS petInfoPanel)
            string mood = hunger >= REFRESH ? "배고픔"
                : (happy < 0.35f ? "슬픔" : "행복");
            if (_lastMood != mood)
            {
                _lastMood = mood;
                _mood.text = mood;
            }
            // Percentages are rounded to whole numbers, so small changes within the same percent
            // cause no restyle. Full 0.25 gives 25.
            int fullPct = MathJs.RoundI(full * 100f);
            if (_lastFull != fullPct)
            {
                _lastFull = fullPct;
                // The bar width is clamped to 0–100%. Below 30% full the bar turns red; 0.25 full
                // gives a red bar a quarter wide.
                _fullFill.style.width = Length.Percent(Mathf.Max(0, Mathf.Min(100, fullPct)));
                _fullFill.style.backgroundColor = full < 0.3f
                    ? Theme.Rgb(0xE35A5A) : Theme.Rgb(0x7CD67C);
            }
            int happyPct = MathJs.RoundI(happy * 100f);
            if (_lastHappy != happyPct)
            {
                _lastHappy = happyPct;
                _happyFill.style.width = Length.Percent(Mathf.Max(0, Mathf.Min(100, happyPct)));
            }
            bool foodOk = HasFood();
            // Applies the enabled state on the first Render after Open, and afterwards only when
            // food appears in or disappears from the stores.
            if (!_hasFoodOk || _lastFoodOk != foodOk)
            {
                _hasFoodOk = true;
                _lastFoodOk = foodOk;
                _feed.SetEnabled(foodOk);
                // Besides being disabled, the button is dimmed to 40% opacity so the missing food
                // is visible.
                _feed.style.opacity = foodOk ? 1f : 0.4f;
            }
        }

        /// <summary>
        /// Linear search of all animals. An animal with a matching id that is no longer a pet
        /// counts as not found.
        /// </summary>
        private Animal FindPet()
        {
            if (_sim == null || _petId < 0)
            {
                return null;
            }
            List<Animal> all = _sim.Animals;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].Id == _petId && all[i].Pet)
                {
                    return all[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Food counts if any FOOD_KEYS entry has a positive amount in either the player's
        /// inventory or the base storage; the search stops at the first hit.
        /// </summary>
        private bool HasFood()
        {
            if (_sim == null)
            {
                return false;
            }
            for (int i = 0; i < FOOD_KEYS.Length; i++)
            {
                string k = FOOD_KEYS[i];
                int v;
                if (_sim.Player.Inventory.TryGetValue(k, out v) && v > 0)
                {
                    return true;
                }
                if (_sim.Base.Storage.TryGetValue(k, out v) && v > 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

/*
 * Runs a three-step wizard for a new world: name, then difficulty, then starting chunk radius.
 * Render draws the current step from fields that persist across redraws, so stepping back keeps
 * earlier choices. Submit creates the world locally when offline or through the API otherwise. On
 * a first run it then enters the game; otherwise it returns to the previous screen. _busy blocks
 * repeat submits and Back while a request runs, and each error path clears it, hides the loading
 * overlay and redraws with the message.
 */
using System;
using FenleZo.Net;
using FenleZo.Net.Save;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI.Menus
{
    /// <summary>Create a new world (+ first character). First run hands off to the
    /// <c>CharacterCreate</c> look screen and returns to build the world; name collisions
    /// are resolved on the same screen.</summary>
    public sealed class NewWorldScreen : MenuScreen
    {
        /// <summary>
        /// Each option's first argument is the value stored in _diff and passed on as the world's
        /// Difficulty.
        /// </summary>
        private static readonly MenuStyle.SegOption[] DIFFS = new[]
        {
            new MenuStyle.SegOption("gentle", "완만", "천천히"),
            new MenuStyle.SegOption("normal", "보통", "권장"),
            new MenuStyle.SegOption("steep", "가파름", "하드코어"),
        };

        /// <summary>
        /// Ids "1" to "3" become the chunk radius in Submit; each hint shows the matching square of
        /// side 2r+1, e.g. radius 2 gives 5×5.
        /// </summary>
        private static readonly MenuStyle.SegOption[] CHUNKS = new[]
        {
            new MenuStyle.SegOption("1", "소형", "3×3 · 빠름"),
            new MenuStyle.SegOption("2", "보통", "5×5 · 권장"),
            new MenuStyle.SegOption("3", "대형", "7×7 · 느림"),
        };

        private readonly bool _first;
        /// <summary>
        /// Builds the screen to return to. When it is null, cancel goes to FrontScreen and a
        /// finished non-first creation goes to WorldSelectScreen.
        /// </summary>
        private readonly Func<MenuScreen> _back;

        private VisualElement _col;
        private bool _busy;
        /// <summary>
        /// A null value means no look was gathered yet. A null hook result is stored as an empty
        /// string so the hook is not asked again.
        /// </summary>
        private string _look; // look JSON from CharacterCreate
        /// <summary>
        /// The current wizard step, always kept between 1 and 3.
        /// </summary>
        private int _step = 1;

        private string _nickname = string.Empty;
        private string _diff = "normal";
        private string _chunk = "2";
        /// <summary>
        /// The message is shown by the next Render and cleared there, so it appears exactly once.
        /// </summary>
        private string _message = string.Empty;

        public NewWorldScreen(bool first, SaveDto save, bool isAdmin, Func<MenuScreen> back)
        {
            _first = first;
            _back = back;
        }

        public override void Build(VisualElement col)
        {
            _col = col;
            // On a first run with no look yet, the look screen is shown instead of the wizard, and
            // the wizard renders only after it returns.
            if (_first && _look == null && MenuHandoff.CharacterCreateHook != null)
            {
                AskLook();
                return;
            }
            Render();
        }

        private void AskLook()
        {
            _col.Clear();
            // Cancelling the look screen leaves this screen entirely rather than showing the
            // wizard without a look.
            MenuHandoff.CharacterCreateHook(
                json => { _look = json ?? string.Empty; Render(); },
                () => Host.Go(_back != null ? _back() : new FrontScreen(null)));
        }

        public override bool Back()
        {
            // Always returns true, so Back is consumed here: ignored while busy, otherwise steps
            // back a page or leaves.
            if (_busy) return true;
            if (_step > 1) { _step--; Render(); return true; }
            Host.Go(_back != null ? _back() : new FrontScreen(null));
            return true;
        }

        private void Render()
        {
            _col.Clear();
            _col.Add(MenuStyle.Head("월드 생성"));

            if (_step == 1)
            {
                _col.Add(MenuStyle.FieldLabel("1/3 · 월드 이름"));
                var nf = MenuStyle.Field("월드 이름 (2~16자)", false, 16);
                // Restores the saved name on redraw without firing the callback; typed values are
                // trimmed before they are stored.
                nf.SetValueWithoutNotify(_nickname);
                nf.RegisterValueChangedCallback(e => _nickname = (e.newValue ?? string.Empty).Trim());
                MenuStyle.OnEnter(nf, Next);
                _col.Add(nf);
                _col.Add(MenuStyle.Item("다음", MenuStyle.ItemKind.Go, Next));
                // Focus is scheduled 30 ms later rather than called immediately, while the field
                // has only just been added to the column.
                nf.schedule.Execute(() => nf.Focus()).StartingIn(30);
            }
            else if (_step == 2)
            {
                _col.Add(MenuStyle.FieldLabel("2/3 · 난이도"));
                _col.Add(MenuStyle.Hint("시간이 지날수록 야생 몬스터가 강해지는 속도"));
                var sd = new MenuStyle.Segmented(DIFFS, _diff);
                sd.OnChange = v => _diff = v;
                _col.Add(sd.Root);
                _col.Add(MenuStyle.Item("다음", MenuStyle.ItemKind.Go, Next));
            }
            else
            {
                _col.Add(MenuStyle.FieldLabel("3/3 · 월드 크기"));
                _col.Add(MenuStyle.Hint("처음 생성·활성화할 주변 청크 범위. 클수록 시작 로딩이 길어집니다."));
                var sc = new MenuStyle.Segmented(CHUNKS, _chunk);
                sc.OnChange = v => _chunk = v;
                _col.Add(sc.Root);
                _col.Add(MenuStyle.Item("월드 생성", MenuStyle.ItemKind.Go, Submit));
            }

            _col.Add(MenuStyle.Err(_message));
            _message = string.Empty;
            _col.Add(MenuStyle.Item(_step > 1 ? "← 이전" : "취소", MenuStyle.ItemKind.Sub,
                () =>
                {
                    if (_step > 1) { _step--; Render(); }
                    else Host.Go(_back != null ? _back() : new FrontScreen(null));
                }));
        }

        private void Next()
        {
            // Only the name step is validated: difficulty and size always hold a preset option.
            if (_step == 1 && _nickname.Length < 2)
            {
                _message = "월드 이름은 2자 이상이어야 합니다";
                Render();
                return;
            }
            // Advances at most to step 3, so extra Enter presses on the last step cannot
            // overshoot.
            _step = _step < 3 ? _step + 1 : 3;
            Render();
        }

        private void Submit()
        {
            if (_busy) return;
            // The name is re-checked because Submit can be reached without passing Next; on
            // failure the wizard jumps back to step 1.
            if (_nickname.Length < 2) { _step = 1; _message = "월드 이름은 2자 이상이어야 합니다"; Render(); return; }
            // If no look was gathered yet, the hook is asked and Submit re-runs once a look
            // returns; cancelling leaves the wizard as it was.
            if (_look == null && MenuHandoff.CharacterCreateHook != null)
            {
                MenuHandoff.CharacterCreateHook(
                    json => { _look = json ?? string.Empty; Submit(); },
                    () => { });
                return;
            }

            // Any value other than "1" or "3" maps to the default radius 2.
            int chunk = _chunk == "1" ? 1 : _chunk == "3" ? 3 : 2;
            var opts = new WorldCreateOptions { Difficulty = _diff, WorldChunkRadius = chunk };
            _busy = true;
            Host.ShowLoading("월드를 만드는 중…");

            // Offline creation goes through the local repository, and OnCreated decides whether to
            // enter the game or go back.
            if (NetMode.IsOffline)
            {
                Track(WorldRepo.CreateWorld(_nickname, opts,
                    me => OnCreated(me, _nickname, chunk),
                    e => { _busy = false; Host.HideLoading(); _message = e.Message; Render(); }));
                return;
            }

            if (_first)
            {
                // The cached character list is invalidated before creation so later screens fetch
                // a list that includes the new character.
                CharListPrefetch.Invalidate();
                Track(Api.NewCharacter(_nickname, opts,
                    _ => Track(Api.FetchMe(me => Enter(me.Save, _nickname, me.IsAdmin, me.TutorialDone, chunk), err =>
                        { _busy = false; Host.HideLoading(); _message = err.Message; Render(); })),
                    err =>
                    {
                        // On a taken name, the same name and options go through SetNickname. The
                        // account is then refetched and the nickname returned by the server is
                        // preferred.
                        if (err != null && err.Kind == ApiErrorKind.NameTaken)
                            Track(Api.SetNickname(_nickname, opts,
                                r2 => Track(Api.FetchMe(me => Enter(me.Save, r2 != null ? r2.Nickname : _nickname, me.IsAdmin, me.TutorialDone, chunk),
                                    e2 => { _busy = false; Host.HideLoading(); _message = e2.Message; Render(); })),
                                e => { _busy = false; Host.HideLoading(); _message = e.Message; Render(); }));
                        else
                        {
                            _busy = false; Host.HideLoading();
                            _message = err != null ? err.Message : "생성에 실패했습니다";
                            Render();
                        }
                    }));
            }
            else
            {
                // On a non-first run nothing is entered; the player goes back to the previous
                // screen or to world selection.
                Track(Api.NewCharacter(_nickname, opts,
                    _ => { _busy = false; Host.HideLoading(); Host.Go(_back != null ? _back() : new WorldSelectScreen(null)); },
                    e => { _busy = false; Host.HideLoading(); _message = e.Message; Render(); }));
            }
        }

        /// <summary>
        /// Offline result: a first run enters the game as a non-admin with the tutorial not done,
        /// and any other run returns to the previous screen.
        /// </summary>
        private void OnCreated(MeResult me, string nick, int chunk)
        {
            if (!_first)
            {
                _busy = false; Host.HideLoading();
                Host.Go(_back != null ? _back() : new WorldSelectScreen(null));
                return;
            }
            Host.EnterGame(new MenuEntry
            {
                Save = me.Save,
                Nickname = nick,
                IsAdmin = false,
                TutorialDone = false,
                Difficulty = _diff,
                WorldChunkRadius = chunk,
                FreshWorld = true,
                LookJson = _look,
            });
        }

        /// <summary>
        /// Online first-run entry uses the admin and tutorial flags from the fetched account and
        /// falls back to the typed name when the server returns an empty one.
        /// </summary>
        private void Enter(SaveDto save, string nick, bool admin, bool tutorialDone, int chunk)
        {
            Host.EnterGame(new MenuEntry
            {
                Save = save,
                Nickname = string.IsNullOrEmpty(nick) ? _nickname : nick,
                IsAdmin = admin,
                TutorialDone = tutorialDone,
                Difficulty = _diff,
                WorldChunkRadius = chunk,
                FreshWorld = true,
                LookJson = _look,
            });
        }
    }
}

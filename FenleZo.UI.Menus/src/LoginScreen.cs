/*
 * Builds a sign-in or sign-up form into the given column, reusing one set of widgets and
 * relabelling them when the mode toggles. Go checks the input locally, shows a loading indicator
 * and calls Api.Signup or Api.Login depending on the mode. On success it switches NetMode online,
 * invalidates CharListPrefetch and fetches the profile, then opens WorldSelectScreen if a nickname
 * exists and NewWorldScreen otherwise. Both network calls share one failure handler that restores
 * the form and shows the error text.
 */
using System;
using FenleZo.Net;
using UnityEngine.UIElements;

namespace FenleZo.UI.Menus
{
    public sealed class LoginScreen : MenuScreen
    {
        /// <summary>
        /// Shown once in the error label when the form is built, and cleared on a mode toggle.
        /// </summary>
        private string _message;
        /// <summary>
        /// Build reads this flag too, so a rebuild keeps the current mode rather than resetting to
        /// login.
        /// </summary>
        private bool _signup;
        private TextField _email, _pw;
        private Label _err, _head;
        private Button _submit, _toggle;

        public LoginScreen(string message = null) { _message = message; }
        public override void Build(VisualElement col)
        {
            _head = MenuStyle.Head(_signup ? "회원가입" : "로그인");
            col.Add(_head);
            _email = MenuStyle.Field("이메일");
            col.Add(_email);
            _pw = MenuStyle.Field("비밀번호 (6자 이상)", password: true);
            col.Add(_pw);
            _err = MenuStyle.Err(_message ?? string.Empty);
            col.Add(_err);
            _submit = MenuStyle.Item(_signup ? "회원가입" : "로그인", MenuStyle.ItemKind.Go, Go);
            col.Add(_submit);
            _toggle = MenuStyle.Item(_signup ? "이미 계정이 있으신가요? 로그인" : "계정이 없으신가요? 회원가입",
                MenuStyle.ItemKind.Sub, ToggleMode);
            col.Add(_toggle);
            col.Add(MenuStyle.Item("오프라인으로 하기", MenuStyle.ItemKind.Sub, GoOffline));
            col.Add(MenuStyle.Item("← 뒤로", MenuStyle.ItemKind.Sub, () => Host.Go(new FrontScreen())));
            // Enter in the email field moves focus to the password field, and Enter in the
            // password field submits.
            MenuStyle.OnEnter(_email, () => _pw.Focus());
            MenuStyle.OnEnter(_pw, Go);
            var last = AuthSession.Email;
            // Prefills the last email without firing change callbacks.
            if (!string.IsNullOrEmpty(last)) _email.SetValueWithoutNotify(last);
            _email.schedule.Execute(() => _email.Focus()).StartingIn(30);
        }

        private void GoOffline()
        {
            NetMode.GoOffline();
            Host.Go(new FrontScreen());
        }
        public override bool Back()
        {
            // Both branches report the back action as handled, but a player who has not played
            // before is also switched to offline mode first.
            if (!NetMode.HasPlayedBefore) { GoOffline(); return true; }
            Host.Go(new FrontScreen());
            return true;
        }

        private void ToggleMode()
        {
            // Labels are changed in place rather than rebuilt, so typed email and password values
            // survive the toggle.
            _signup = !_signup;
            _message = null;
            _head.text = _signup ? "회원가입" : "로그인";
            _submit.text = _signup ? "회원가입" : "로그인";
            _toggle.text = _signup ? "이미 계정이 있으신가요? 로그인" : "계정이 없으신가요? 회원가입";
            _err.text = string.Empty;
        }

        private void Go()
        {
            // Only the email is trimmed, so " a@b " is sent as "a@b", while a password of six
            // spaces passes the length check unchanged.
            var email = (_email.value ?? string.Empty).Trim();
            var pw = _pw.value ?? string.Empty;
            if (email.Length == 0) { _err.text = "이메일을 입력하세요"; return; }
            if (pw.Length < 6)
            {
                _err.text = "비밀번호는 6자 이상이어야 합니다";
                return;
            }
            _err.text = string.Empty;
            MenuStyle.SetBusy(_submit, true);
            Host.ShowLoading(_signup ? "가입 중…" : "로그인 중…");

            // Used for both the auth call and the later FetchMe call, so either failure re-enables
            // the submit button and hides the loading indicator.
            void Fail(ApiError e)
            {
                Host.HideLoading();
                MenuStyle.SetBusy(_submit, false);
                _err.text = e.Message;
            }
            void Ok(AuthResult c)
            {
                NetMode.GoOnline();
                CharListPrefetch.Invalidate();
                Track(Api.FetchMe(me =>
                {
                    Host.HideLoading();
                    // An empty nickname sends the player to world creation with the fetched save
                    // and admin flag.
                    if (!string.IsNullOrEmpty(me.Nickname))
                    {
                        Host.Go(new WorldSelectScreen());
                        return;
                    }
                    Host.Go(new NewWorldScreen(true, me.Save, me.IsAdmin, () => new FrontScreen()));
                }, Fail));
            }
            Track(_signup ? Api.Signup(email, pw, Ok, Fail) : Api.Login(email, pw, Ok, Fail));
        }
    }
}

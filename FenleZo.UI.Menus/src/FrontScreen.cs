using FenleZo.Net;
using FenleZo.Net.Save;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI.Menus
{
    /// <summary>제목 화면 — ① 시작하기(영웅 없음→새 월드 / 있음→월드 선택) ② 랭킹 ③ 설정 ④ 종료.</summary>
    public sealed class FrontScreen : MenuScreen
    {
        private readonly string _message;
        private Label _err;

        /// <param name="message">이전 화면에서 온 안내(예: 세션이 만료됐다.).</param>
        public FrontScreen(string message = null)
        {
            _message = message;
        }

        public override void Build(VisualElement col)
        {
            col.Add(MenuStyle.Item("시작하기", MenuStyle.ItemKind.Normal, OnStart));

            // The login or go-online entry appears only offline. Go-online needs both a login and
            // at least one local world.
            if (NetMode.IsOffline)
            {
                if (!AuthSession.IsLoggedIn)
                    col.Add(MenuStyle.Item("로그인", MenuStyle.ItemKind.Normal,
                        () => Host.Go(new LoginScreen())));
                else if (LocalStore.HasAnyWorld)
                    col.Add(MenuStyle.Item("온라인으로 전환", MenuStyle.ItemKind.Normal,
                        () => Host.Go(new GoOnlineScreen())));
            }

            col.Add(MenuStyle.Item("랭킹", MenuStyle.ItemKind.Normal,
                () => RankingModal.Open(Host)));
            col.Add(MenuStyle.Item("설정", MenuStyle.ItemKind.Normal,
                () => Host.Go(new MenuSettingsScreen(() => new FrontScreen()))));
            col.Add(MenuStyle.Item("종료", MenuStyle.ItemKind.Normal, OnQuit));

            // An empty string keeps the error label in the layout, so later messages do not shift
            // the menu items.
            _err = MenuStyle.Err(_message ?? string.Empty);
            _err.style.marginTop = 10;
            col.Add(_err);
        }

        /// <summary>누른 뒤엔 영웅 목록을 받아 갈아탄다 — 오프라인이면 로컬 저장소(<see cref="WorldRepo.ListCharacters"/>)에서, 온라인이면 미리 받아 둔 캐시(<see cref="CharListPrefetch.Take"/>) 또는 새 요청으로.</summary>
        private void OnStart()
        {
            _err.text = string.Empty;
            if (NetMode.IsOffline)
            {
                WorldRepo.ListCharacters(GoAfterCharList, HandleCharListError);
                return;
            }
            if (!AuthSession.IsLoggedIn)
            {
                Host.Go(new LoginScreen());
                return;
            }
            // A null from Take means there is no usable primer, so the code falls through to a
            // fresh tracked request below.
            CharListPrefetch pre = CharListPrefetch.Take();
            if (pre != null)
            {
                // The loading overlay is shown only while the request is still running. The
                // callback always hides it, and hiding when nothing is shown is assumed harmless.
                if (!pre.Done) Host.ShowLoading("불러오는 중…");
                pre.Then((list, err) =>
                {
                    Host.HideLoading();
                    if (err == null) GoAfterCharList(list);
                    else HandleCharListError(err);
                });
                return;
            }
            Host.ShowLoading("불러오는 중…");
            // Track ties the request to this screen, unlike the prefetch handle, which is not
            // tracked here.
            Track(Api.ListCharacters(
                list => { Host.HideLoading(); GoAfterCharList(list); },
                err => { Host.HideLoading(); HandleCharListError(err); }));
        }

        /// <summary>영웅 목록으로 다음 화면을 고른다 — 영웅이 있으면 월드 선택으로(받은 목록을 넘긴다), 없으면 새 월드 만들기로.</summary>
        private void GoAfterCharList(CharList list)
        {
            if (HasCharacter(list))
                Host.Go(new WorldSelectScreen(CharListPrefetch.Of(list)));
            else
                Host.Go(new NewWorldScreen(true, null, AuthSession.IsAdmin, () => new FrontScreen()));
        }

        /// <summary>목록 실패 — 로그인이 필요하면 세션을 지우고 로그인으로, 아니면 한 줄 안내만.</summary>
        private void HandleCharListError(ApiError err)
        {
            // The session is cleared before going to login, so the login screen starts with no
            // stale session.
            if (err.NeedsLogin) { AuthSession.Clear(); Host.Go(new LoginScreen()); return; }
            _err.text = err.Message;
        }

        /// <summary>활성 영웅에 이름이 있거나 슬롯이 하나라도 있으면 영웅이 있는 것으로 본다.</summary>
        private static bool HasCharacter(CharList list)
        {
            if (list == null) return false;
            if (list.Active != null && !string.IsNullOrEmpty(list.Active.Nickname)) return true;
            // A null active hero with one or more slots still counts, and so does a slot list
            // holding anything at all.
            return list.Slots != null && list.Slots.Count > 0;
        }

        private void OnQuit()
        {
            Host.Confirm("게임을 종료할까요?", null,
                ok => { if (ok) Host.QuitGame(); },
                "종료", false);
        }
    }
}

/*
 * Moves the offline world held in LocalStore into the logged-in account. Build shows the upload
 * button only when a local active world exists. Submit creates a character; if it did not become
 * active, it switches to it first. Upload then saves the snapshot and cleans up local state. Every
 * failure hides the loading overlay, re-enables the button and shows the error message.
 */
using System;
using FenleZo.Net;
using FenleZo.Net.Save;
using UnityEngine.UIElements;

namespace FenleZo.UI.Menus
{
    /// <summary>
    /// 로컬 월드의 계정 이관 — 오프라인으로 플레이한 월드를 계정으로 올린다.
    /// </summary>
    public sealed class GoOnlineScreen : MenuScreen
    {
        private Label _err;
        private Label _info;
        private Button _go;

        public override void Build(VisualElement col)
        {
            col.Add(MenuStyle.Head("온라인으로 전환"));
            var acc = LocalStore.Load();
            string nick = string.IsNullOrEmpty(acc.Nickname) ? "이름 없는 월드" : acc.Nickname;
            // Falls back to day 0 when there is no active world, so the note text never reads a
            // null.
            int days = acc.Active?.Days ?? 0;
            _info = MenuStyle.Note(acc.Active == null ? "올릴 오프라인 월드가 없습니다." :
                string.Format("「{0}」 · {1}일차 를 계정에 올립니다.\n", nick, days)
                + "기존 캐릭터는 그대로 두고 빈 슬롯에 추가합니다.\n올린 뒤 로컬 사본은 정리됩니다(진행은 계정에 남습니다).");
            col.Add(_info);
            if (acc.Active != null)
            {
                _go = MenuStyle.Item("이 월드를 올리기", MenuStyle.ItemKind.Go, Submit);
                col.Add(_go);
            }
            col.Add(MenuStyle.Item("← 뒤로", MenuStyle.ItemKind.Sub,
                () => Host.Go(new FrontScreen())));
            _err = MenuStyle.Err(string.Empty);
            col.Add(_err);
        }

        public override bool Back()
        {
            Host.Go(new FrontScreen());
            return true;
        }

        private void Submit()
        {
            if (!AuthSession.IsLoggedIn)
            {
                _err.text = "먼저 로그인해 주세요."; return;
            }
            // Reloads the store so the upload reflects what is on disk at click time, not what
            // Build saw.
            var acc = LocalStore.Load();
            if (acc.Active == null)
            {
                _err.text = "올릴 오프라인 월드가 없습니다."; return;
            }
            string nick = string.IsNullOrEmpty(acc.Nickname) ? "모험가" : acc.Nickname;
            _err.text = string.Empty;
            // The busy button and the loading overlay are turned on together, and each error
            // callback below undoes both.
            MenuStyle.SetBusy(_go, true);
            Host.ShowLoading("월드를 올리는 중…");
            Track(Api.NewCharacter(nick, new WorldCreateOptions(),
                r =>
                {
                    // 새 캐릭터가 곧바로 활성이 됐으면 스냅숏을 바로 올린다.
                    if (r != null && r.BecameActive) { Upload(acc); return; }
                    // A null result switches to index 0.
                    Track(Api.SwitchCharacter(r?.Idx ?? 0, _ =>
                    {
                        Upload(acc);
                    }, e => { Host.HideLoading(); MenuStyle.SetBusy(_go, false); _err.text = e.Message; }));
                },
                e => { Host.HideLoading(); MenuStyle.SetBusy(_go, false); _err.text = e.Message; }));
        }

        /// <summary>스냅숏을 올린 뒤 로컬 사본을 지운다. 버전은 비워서 올린다.</summary>
        private void Upload(LocalAccount acc)
        {
            var dto = NetJson.Clone(acc.Active);
            dto.Version = null;
            Track(Api.SaveProgress(dto, _ =>
            {
                LocalStore.RemoveActiveAfterUpload();
                NetMode.GoOnline();
                // Must come after GoOnline, because Prime (which Invalidate calls) returns without
                // fetching while NetMode.IsOffline is true.
                CharListPrefetch.Invalidate();
                Host.HideLoading();
                Host.Go(new WorldSelectScreen(null));
            }, e => { Host.HideLoading(); MenuStyle.SetBusy(_go, false); _err.text = e.Message; }));
        }
    }
}

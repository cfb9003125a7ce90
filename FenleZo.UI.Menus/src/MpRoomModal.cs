/*
 * Builds the multiplayer room dialog from a bag of callbacks, so the dialog itself does no
 * networking. Render reads the current role each time it runs. While hosting or joined, it shows
 * the room code and a close button. Otherwise it shows a create button, a code field and a join
 * button. Both create and join succeed asynchronously by calling Render again, and because the
 * role callback now reports a live session, the same modal switches to the connected view. Every
 * callback checks that the modal is still open, and every failure re-enables the busy button and
 * writes the error into the shared status label.
 */
using System;
using FenleZo.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI.Menus
{
    /// <summary>
    /// CreateRoom receives (onSuccess(code), onFailure(message)); JoinRoom receives (code,
    /// onSuccess, onFailure). Either may be null, in which case its button does nothing.
    /// </summary>
    public sealed class MpRoomOptions
    {
        public string PlayerName;
        public Func<NetRole> CurrentRole;
        public Func<string> CurrentCode;
        public Action<Action<string>, Action<string>> CreateRoom;
        public Action<string, Action, Action<string>> JoinRoom;
    }

    public static class MpRoomModal
    {
        /// <summary>
        /// Returns the opened modal so the caller can close it, or null without opening anything
        /// when the layer or options are missing.
        /// </summary>
        public static MenuModal Open(VisualElement layer, MpRoomOptions opts)
        {
            if (layer == null || opts == null) return null;
            MenuModal m = MenuModal.Open(layer, "멀티플레이", 300f, true);
            Render(m, opts);
            return m;
        }

        private static void Render(MenuModal m, MpRoomOptions opts)
        {
            // Clearing first lets Render be called again on the same modal to swap views without
            // stacking content.
            m.Body.Clear();
            NetRole role = (opts.CurrentRole != null) ? opts.CurrentRole() : NetRole.None;

            // Connected view: the host sees the code in 26pt because it is meant to be shared,
            // while a client sees it in 20pt.
            if (role == NetRole.Host || role == NetRole.Client)
            {
                string code = (opts.CurrentCode != null) ? opts.CurrentCode() : string.Empty;
                Label who = Center(role == NetRole.Host ? "방장으로 호스팅 중" : "방에 참가 중", Theme.Text);
                m.Body.Add(who);
                Label codeLbl = Center(code, Theme.Gold);
                codeLbl.style.fontSize = role == NetRole.Host ? 26f : 20f;
                codeLbl.style.unityFontStyleAndWeight = FontStyle.Bold;
                codeLbl.style.letterSpacing = 3f;
                codeLbl.style.marginTop = 4f;
                m.Body.Add(codeLbl);
                Label hint = Center(role == NetRole.Host ? "친구에게 이 코드를 알려주세요 (최대 4명)" : "호스트의 세계에서 함께 플레이합니다", Theme.Muted);
                hint.style.fontSize = 12f;
                hint.style.marginTop = 4f;
                m.Body.Add(hint);
                m.Body.Add(Pill("닫기", Theme.Muted, m.Close));
                return;
            }

            Label status = Center("같은 세계에서 최대 4명이 함께 생존·전투합니다.", Theme.Muted);
            status.style.fontSize = 12f;
            status.style.minHeight = 18f;
            status.style.marginBottom = 10f;
            m.Body.Add(status);

            // Declared before assignment so the click lambda can reference the button it belongs
            // to when toggling the busy state.
            Button hostBtn = null;
            hostBtn = Pill("방 만들기 (호스트)", Theme.Green, () =>
            {
                if (opts.CreateRoom == null) return;
                MenuStyle.SetBusy(hostBtn, true);
                status.style.color = Theme.Muted;
                status.text = "방 생성 중…";
                opts.CreateRoom(code =>
                {
                    // The request may finish after the player closed the dialog; without this
                    // check the callback would touch detached elements.
                    if (!m.IsOpen) return;
                    status.style.color = Theme.Green;
                    status.text = "방 생성됨! 코드: " + code;
                    Render(m, opts);
                }, err =>
                {
                    if (!m.IsOpen) return;
                    MenuStyle.SetBusy(hostBtn, false);
                    status.style.color = MenuStyle.ErrCol;
                    status.text = "방 생성 실패: " + (err ?? string.Empty);
                });
            });
            m.Body.Add(hostBtn);

            Label or = Center("— 또는 코드로 입장 —", Theme.Rgb(0x6B7280));
            or.style.fontSize = 11f;
            or.style.marginTop = 10f;
            m.Body.Add(or);

            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Stretch;
            row.style.marginTop = 8f;
            m.Body.Add(row);

            TextField input = MenuStyle.Field("코드", false, 4);
            input.style.flexGrow = 1f;
            Theme.Margin(input, 0f, 8f, 0f, 0f);
            VisualElement inputEl = input.Q(TextInputBaseField<string>.textInputUssName);
            if (inputEl != null)
            {
                inputEl.style.unityTextAlign = TextAnchor.MiddleCenter;
                inputEl.style.letterSpacing = 3f;
                inputEl.style.fontSize = 16f;
                inputEl.style.unityFontStyleAndWeight = FontStyle.Bold;
            }
            // Uppercases as the player types, e.g. "ab1c" becomes "AB1C". SetValueWithoutNotify
            // avoids re-entering this callback, and the comparison skips the write when the text
            // is already uppercase.
            input.RegisterValueChangedCallback(e => { string u = (e.newValue ?? string.Empty).ToUpperInvariant(); if (u != e.newValue) input.SetValueWithoutNotify(u); });
            row.Add(input);

            Button joinBtn = null;
            joinBtn = Pill("입장", Theme.Gold, () =>
            {
                // The code is normalised again, since pasted or untouched text may carry spaces.
                // For example, " ab " becomes "AB", which has length 2 and is rejected before
                // JoinRoom is called.
                string c = (input.value ?? string.Empty).Trim().ToUpperInvariant();
                if (c.Length < 4) { status.style.color = MenuStyle.ErrCol; status.text = "코드 4자리를 입력하세요"; return; }
                if (opts.JoinRoom == null) return;
                MenuStyle.SetBusy(joinBtn, true);
                status.style.color = Theme.Muted;
                status.text = "입장 중…";
                opts.JoinRoom(c, () =>
                {
                    if (!m.IsOpen) return;
                    status.style.color = Theme.Green;
                    status.text = "입장 성공!";
                    Render(m, opts);
                }, err =>
                {
                    if (!m.IsOpen) return;
                    MenuStyle.SetBusy(joinBtn, false);
                    status.style.color = MenuStyle.ErrCol;
                    // An empty error falls back to a generic failure message so the label never
                    // goes blank.
                    status.text = string.IsNullOrEmpty(err) ? "입장 실패" : err;
                });
            });
            // These overrides undo Pill's full width and top margin so the button sits beside the
            // field, and a shrink of 0 keeps the field from squeezing it.
            joinBtn.style.width = StyleKeyword.Auto;
            joinBtn.style.flexShrink = 0f;
            joinBtn.style.marginTop = 0f;
            Theme.Padding(joinBtn, 9f, 20f);
            row.Add(joinBtn);
        }

        private static Label Center(string text, Color col)
        {
            return new Label(text)
            {
                style =
                {
                    unityTextAlign = TextAnchor.MiddleCenter,
                    whiteSpace = WhiteSpace.Normal,
                    color = col,
                    fontSize = 13f,
                },
            };
        }

        /// <summary>
        /// Shared button look: full width with the label text drawn in the given colour.
        /// </summary>
        private static Button Pill(string label, Color col, Action onClick)
        {
            Button b = Widgets.Button(label, onClick);
            b.style.width = Length.Percent(100f);
            b.style.marginTop = 10f;
            Theme.Padding(b, 9f, 14f);
            b.style.color = col;
            b.style.fontSize = 13f;
            return b;
        }
    }
}

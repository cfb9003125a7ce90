/*
 * Builds a full-screen dimmed overlay holding a card with a welcome message, a controls summary,
 * and start and skip buttons. The overlay stays hidden until Show is called. Show stores a
 * one-shot callback, reveals the overlay and plays an open sound. Either button calls Finish,
 * which hides the overlay and passes true for start or false for skip. Build must run before Show,
 * because Show writes to the overlay that Build creates.
 */
using System;
using FenleZo.Audio;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>첫 방문 환영 스크림. 시작 → 가이드 ON, 건너뛰기 → OFF.</summary>
    public sealed class TutorialWelcomePanel : UIPanel
    {
        private VisualElement _scrim;
        private Action<bool> _done;

        public override int Z => 120;

        public override void Build(VisualElement parent)
        {
            _scrim = new VisualElement { name = "tut-welcome" };
            Theme.Fill(_scrim);
            _scrim.style.backgroundColor = Theme.Rgba(8, 9, 12, .72f);
            _scrim.style.alignItems = Align.Center;
            _scrim.style.justifyContent = Justify.Center;
            // Starts hidden, and Show switches display to Flex.
            _scrim.style.display = DisplayStyle.None;
            // Position picking lets the scrim itself be picked by pointer events across its full
            // area.
            _scrim.pickingMode = PickingMode.Position;

            var card = new VisualElement();
            card.style.maxWidth = Length.Percent(90);
            card.style.alignItems = Align.Center;
            Theme.Solid(card, Theme.Rgba(20, 23, 31, .92f), 0f);
            Theme.BorderColor(card, Theme.Rgb(0xFFFFFF, .08f));
            Theme.Padding(card, 26, 30);
            _scrim.Add(card);

            var logo = Widgets.Text("荒", 40, Theme.Text);
            logo.style.marginBottom = 6;
            card.Add(logo);
            var title = Widgets.Text("생존을 시작합니다", 20, Theme.Accent, true);
            title.style.marginBottom = 8;
            card.Add(title);

            var body = Widgets.Text(
                "처음이신가요? 채집·제작·거점·생존자까지\n이 자연에서 살아가는 법을 천천히 안내해 드려요. (계정당 한 번만 표시됩니다)",
                13, Theme.Text2);
            // Normal white space lets the text wrap within the card's 90% max width, while the
            // explicit newline still forces a break.
            body.style.whiteSpace = WhiteSpace.Normal;
            body.style.unityTextAlign = TextAnchor.MiddleCenter;
            body.style.marginBottom = 14;
            card.Add(body);

            // 조작법 한눈에
            var keyBox = new VisualElement();
            Theme.Solid(keyBox, Theme.Rgba(12, 14, 18, .6f), 0f);
            Theme.BorderColor(keyBox, Theme.Rgb(0xFFFFFF, .07f));
            Theme.Padding(keyBox, 11, 15);
            keyBox.style.marginBottom = 20;
            card.Add(keyBox);

            var keyTitle = Widgets.Text("조작법", 13, Theme.Accent, true);
            keyTitle.style.marginBottom = 3;
            keyBox.Add(keyTitle);
            KeyLine(keyBox, "캐릭터는 스스로 움직입니다 — 당신은 방향만 정해 줍니다");
            KeyLine(keyBox, "T = 행동 지침(생존 / 파밍 / 전투 우선과 세부 성향)");
            KeyLine(keyBox, "WASD = 카메라 이동 · 우클릭 드래그 = 시점 회전 · 휠 = 확대");
            KeyLine(keyBox, "Space = 캐릭터로 카메라 복귀 · 클릭 = 건물 선택(켜기/끄기)");
            KeyLine(keyBox, "ESC 메뉴 = 제작(3D 빌더) · B 건설 · I 가방 · J 임무");

            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            card.Add(row);

            // Both buttons end in the same hide-and-callback path, differing only in the flag
            // passed to Finish.
            var start = Widgets.Button("▶ 튜토리얼 시작", () => Finish(true));
            Theme.Padding(start, 11, 22);
            start.style.fontSize = 14;
            start.style.backgroundColor = Theme.WithA(Theme.Accent, .9f);
            start.style.color = Theme.Rgb(0x0C0E10);
            Theme.BorderColor(start, Theme.WithA(Theme.Accent, .9f));
            row.Add(start);

            var skip = Widgets.Button("건너뛰기", () => Finish(false));
            skip.style.marginLeft = 10;
            Theme.Padding(skip, 11, 20);
            skip.style.fontSize = 14;
            skip.style.backgroundColor = Theme.Rgb(0xFFFFFF, .06f);
            Theme.BorderColor(skip, Theme.Rgb(0xFFFFFF, .14f));
            row.Add(skip);

            // Root exposes the scrim through the UIPanel base before it is attached to the given
            // parent.
            Root = _scrim;
            parent.Add(_scrim);
        }

        /// <summary>
        /// Adds one wrapping line of smaller, secondary-coloured text to the controls box.
        /// </summary>
        private static void KeyLine(VisualElement parent, string text)
        {
            var l = Widgets.Text(text, 12, Theme.Text2);
            l.style.whiteSpace = WhiteSpace.Normal;
            l.style.marginTop = 2;
            parent.Add(l);
        }

        /// <summary>onDone(true) = 지금 튜토리얼 시작.</summary>
        public void Show(Action<bool> onDone)
        {
            // A later Show replaces any pending callback without invoking it.
            _done = onDone;
            _scrim.style.display = DisplayStyle.Flex;
            AudioService.PlayUi(UiSfx.Open);
        }

        private void Finish(bool start)
        {
            AudioService.PlayUi(UiSfx.Close);
            _scrim.style.display = DisplayStyle.None;
            // The field is cleared before invoking, so a second button press cannot fire the same
            // callback twice. A callback that calls Show again keeps its new callback. If Show was
            // never called, nothing is invoked.
            var cb = _done;
            _done = null;
            cb?.Invoke(start);
        }
    }
}

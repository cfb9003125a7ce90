/*
 * Screens that fill the root's column. The root calls Attach and then Build on each new screen,
 * and calls OnHide when it replaces that screen, which cancels every still-running request
 * registered through Track. The settings screen writes each control change straight to Settings.
 * On back, it asks the host to show the screen its factory returns, or a new FrontScreen when no
 * factory was given.
 */
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Net;
using UnityEngine.UIElements;

namespace FenleZo.UI.Menus
{
    /// <summary>화면 하나. 루트가 교체/컬럼 비우기/뒤로가기를 맡아
    /// 화면 구현에만 집중한다. Build 는 컬럼에 항목을 채운다.</summary>
    public abstract class MenuScreen
    {
        /// <summary>
        /// Null until Attach runs, so Build, Back and the handlers that call Host assume Attach
        /// came first.
        /// </summary>
        protected MenuRoot Host { get; private set; }
        internal void Attach(MenuRoot host) { Host = host; }
        public abstract void Build(VisualElement col);

        readonly List<ApiHandle> _reqs = new List<ApiHandle>(4);

        /// <summary>화면 수명 동안 유지할 요청 — OnHide 에서 Cancel.</summary>
        protected ApiHandle Track(ApiHandle h)
        {
            // Null or finished handles are not stored, but the same handle is still returned, so a
            // request can be wrapped inline.
            if (h != null && !h.IsDone) _reqs.Add(h);
            return h;
        }

        protected void CancelAll()
        {
            // Handles that finished after being tracked are skipped, not cancelled; the list is
            // cleared either way, so a second call does nothing.
            for (int i = 0; i < _reqs.Count; i++)
                if (_reqs[i] != null && !_reqs[i].IsDone) _reqs[i].Cancel();
            _reqs.Clear();
        }

        /// <summary>
        /// An override that skips the base call leaves tracked requests running after the screen is
        /// gone.
        /// </summary>
        public virtual void OnHide() { CancelAll(); }

        /// <summary>뒤로가기. true 면 화면이 처리(교체/팝업 닫기), false 면 루트가 메인으로.</summary>
        public virtual bool Back() { return false; }
    }

    /// <summary>설정 화면(비디오/사운드 2그룹 + ← 뒤로). 비디오=렌더 품질(저/보통/고),
    /// 사운드=음소거+효과음/배경음 슬라이더.</summary>
    public sealed class MenuSettingsScreen : MenuScreen
    {
        /// <summary>
        /// Factory for the screen to return to; it is invoked only when going back.
        /// </summary>
        readonly System.Func<MenuScreen> _back;
        public MenuSettingsScreen(System.Func<MenuScreen> back) { _back = back; }

        /// <summary>
        /// Keys must match KeyOf and QualityOf; any key those do not know is read as Medium.
        /// </summary>
        static readonly MenuStyle.SegOption[] QUALITIES = new[]
        {
            new MenuStyle.SegOption("low", "성능", "가벼움"),
            new MenuStyle.SegOption("medium", "보통", "권장"),
            new MenuStyle.SegOption("high", "품질", "선명함")
        };
        /// <summary>
        /// "1" means muted, both for the initial selection and in the change handler.
        /// </summary>
        static readonly MenuStyle.SegOption[] ONOFF = new[]
        {
            new MenuStyle.SegOption("0", "끔", " "),
            new MenuStyle.SegOption("1", "켬", " ")
        };

        public override void Build(VisualElement col)
        {
            col.Add(MenuStyle.Head("설정"));

            col.Add(MenuStyle.FieldLabel("비디오 · 품질"));
            col.Add(MenuStyle.Hint("낮을수록 부드럽고, 높을수록 선명합니다(렌더 해상도)."));
            // The initial selection comes from the stored quality, e.g. GfxQuality.High selects
            // "high".
            var qual = new MenuStyle.Segmented(QUALITIES, KeyOf(Settings.Current.GfxQuality));
            qual.OnChange = (string v) => Settings.SetGfxQuality(QualityOf(v));
            col.Add(qual.Root);

            col.Add(MenuStyle.FieldLabel("소리"));
            // 음소거 — 라벨을 좌측에 둔 한 행.
            var muteRow = new VisualElement();
            muteRow.style.flexDirection = FlexDirection.Row;
            muteRow.style.alignItems = Align.Center;
            muteRow.style.width = Length.Percent(100);
            var muteLbl = MenuStyle.Hint("음소거");
            muteLbl.style.width = 66;
            muteLbl.style.flexShrink = 0;
            muteLbl.style.marginBottom = 0;
            muteRow.Add(muteLbl);
            var mute = new MenuStyle.Segmented(ONOFF, Settings.Current.Mute ? "1" : "0");
            mute.OnChange = (string v) => Settings.SetMute(v == "1");
            mute.Root.style.flexGrow = 1;
            muteRow.Add(mute.Root);
            col.Add(muteRow);
            // 효과음·배경음 슬라이더.
            col.Add(new MenuStyle.SliderRow("효과음", Settings.Current.SfxVol, Settings.SetSfxVol).Root);
            col.Add(new MenuStyle.SliderRow("배경음", Settings.Current.BgmVol, Settings.SetBgmVol).Root);
            col.Add(MenuStyle.Item("← 뒤로", MenuStyle.ItemKind.Sub, GoBack));
        }

        /// <summary>
        /// Returns true in every case, so the root never reaches its own FrontScreen fallback while
        /// this screen is showing.
        /// </summary>
        public override bool Back() { GoBack(); return true; }

        void GoBack() { Host.Go(_back != null ? _back() : (MenuScreen)new FrontScreen()); }

        /// <summary>
        /// Any value other than Low or High falls back to "medium"; QualityOf maps the keys back
        /// the same way.
        /// </summary>
        static string KeyOf(GfxQuality q)
        {
            if (q == GfxQuality.Low) return "low";
            if (q == GfxQuality.High) return "high";
            return "medium";
        }
        static GfxQuality QualityOf(string k)
        {
            if (k == "low") return GfxQuality.Low;
            if (k == "high") return GfxQuality.High;
            return GfxQuality.Medium;
        }
    }
}

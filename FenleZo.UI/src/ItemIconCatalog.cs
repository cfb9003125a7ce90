using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    /// <summary>아이템 아이콘 칸 — 3D 베이크(Render3D, ItemIcon3D 가 건다)가 있으면 그 그림, 없으면
    /// ItemMeta.IconOf 글자. 베이크가 아직 큐에 있으면 잠시 뒤 다시 묻는다.</summary>
    public static class ItemIconCatalog
    {
        /// <summary>키 → 구운 그림. 아직 없으면 null(글자 폴백).</summary>
        public static Func<string, Texture> Render3D;

        const long RETRY_MS = 120;
        const int RETRY_MAX = 25;

        sealed class State
        {
            public string Key;
            public Label Glyph;
            public IVisualElementScheduledItem Retry;
            public int Tries;
        }

        /// <summary>size×size 정사각 칸(그림 배경 + 글자).</summary>
        public static VisualElement Create(float size)
        {
            var e = new VisualElement { name = "item-icon" };
            e.style.width = size; e.style.height = size;
            e.style.flexShrink = 0;
            e.style.alignItems = Align.Center;
            e.style.justifyContent = Justify.Center;
            e.pickingMode = PickingMode.Ignore;
            var glyph = Widgets.Text("", Mathf.Max(9, Mathf.RoundToInt(size * 0.45f)), Theme.Text, true);
            glyph.pickingMode = PickingMode.Ignore;
            e.Add(glyph);
            e.userData = new State { Glyph = glyph };
            return e;
        }

        /// <summary>키를 칸에 건다. 빈 키는 비운다. 3D 그림이 걸렸으면 true.</summary>
        public static bool Apply(VisualElement icon, string key)
        {
            if (icon == null) return false;
            var st = icon.userData as State;
            if (st == null) { st = new State(); icon.userData = st; }
            st.Key = key;
            st.Tries = 0;
            st.Retry?.Pause();
            st.Retry = null;
            if (string.IsNullOrEmpty(key))
            {
                icon.style.backgroundImage = new StyleBackground(StyleKeyword.None);
                if (st.Glyph != null) st.Glyph.text = "";
                return false;
            }
            if (TryPicture(icon, st)) return true;
            if (st.Glyph != null) st.Glyph.text = ItemMeta.IconOf(key);
            // 베이크가 큐에 들어갔을 수 있다 — 같은 키가 걸려 있는 동안 몇 번 더 묻는다.
            if (Render3D != null)
            {
                string want = key;
                st.Retry = icon.schedule.Execute(() => { st.Tries++; TryPicture(icon, st); })
                    .Every(RETRY_MS).Until(() => st.Key != want || st.Tries >= RETRY_MAX || icon.style.backgroundImage.keyword != StyleKeyword.None);
            }
            return false;
        }

        static bool TryPicture(VisualElement icon, State st)
        {
            var f = Render3D;
            Texture tex = f != null && !string.IsNullOrEmpty(st.Key) ? f(st.Key) : null;
            if (tex == null) { icon.style.backgroundImage = new StyleBackground(StyleKeyword.None); return false; }
            if (tex is RenderTexture rt) icon.style.backgroundImage = Background.FromRenderTexture(rt);
            else if (tex is Texture2D t2) icon.style.backgroundImage = Background.FromTexture2D(t2);
            else return false;
            if (st.Glyph != null) st.Glyph.text = "";
            return true;
        }
    }
}

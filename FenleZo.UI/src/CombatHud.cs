using UnityEngine;
using UnityEngine.UIElements;
using FenleZo.Sim;

namespace FenleZo.UI
{
    /// <summary>전투 HUD 게이트: 평상시 표시 / 전투(Character.CombatT>0) 중 숨김. 전투 이탈 시 페이드 복귀.</summary>
    public static class CombatHudGate
    {
        /// <summary>전투 HUD 가 사라지거나 다시 나타나는 부드러운 변화 시간 — 페이드아웃·복귀 공용.</summary>
        public const float FADE_SEC = 0.22f;

        public static bool InCombat(Sim.Sim sim)
        {
            var p = sim?.Player;
            // A null sim or player counts as out of combat, so the HUD stays visible.
            return p != null && p.CombatT > 0f;
        }
    }

    /// <summary>전투 HUD 의 표시값(페이드에 따라 0→1)을 부드럽게 산출하고 요소에 적용.</summary>
    public struct HudFade
    {
        float _a;
        bool _init;

        public float Alpha { get { return _a; } }

        /// <summary>show=true(평시) → 1, show=false(전투) → 0. FADE_SEC 초에 걸쳐 보간하고 display 를 맞춘다.</summary>
        public void Apply(VisualElement e, bool show, float dt)
        {
            if (e == null) return;
            // The first call snaps to the target with no fade, so the HUD does not fade in on the
            // first frame.
            if (!_init) { _init = true; _a = show ? 1f : 0f; }
            // Each call moves alpha by dt / FADE_SEC, so at 60 fps (dt about 0.0167) a full 0 to 1
            // fade takes about 14 frames. The Max guards a zero fade time.
            float step = dt / Mathf.Max(0.0001f, CombatHudGate.FADE_SEC);   // 페이드 시간(전투↔평시 공용)
            _a = Mathf.Clamp01(_a + (show ? step : -step));
            // Below 0.01 the element is removed from layout, so an invisible HUD cannot take
            // clicks.
            var want = _a > 0.01f ? DisplayStyle.Flex : DisplayStyle.None; // 완전 투명이면 클릭도 막기
            if (e.style.display.value != want) e.style.display = want;
            // Opacity is only written while displayed; the last value stays until it is shown
            // again.
            if (want == DisplayStyle.Flex) e.style.opacity = _a;
        }
    }
}

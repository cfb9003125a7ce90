/*
 * Chooses which one-shot clips an animal's rig plays, based on the animal's simulation state.
 * Drive turns rises in the attack cooldown and hit flash into attack and hit reactions. Movement
 * cancels ambient clips. Only a still, relaxed animal with no clip running counts down to a drink,
 * sleep, eat or idle clip. The AnimalAnimState passed by ref carries the last seen values, the
 * countdown and the ambient flag between calls.
 */
using System;
using UnityEngine;
using FenleZo.Sim;
using AnimalBody = FenleZo.Sim.Animal;

namespace FenleZo.Render
{
    public static class AnimalBehaviorAnim
    {
        const float ATTACK_DUR = 0.55f;
        const float EAT_MIN = 3f, EAT_MAX = 6f;        // 최소/최대 식사 길이.
        const float IDLE2_MIN = 2f, IDLE2_MAX = 4f;
        const float SLEEP_MIN = 6f, SLEEP_MAX = 12f;
        const float GAP_DAY_MIN = 1.2f, GAP_DAY_MAX = 5f;
        const float GAP_NIGHT_MIN = 0.4f, GAP_NIGHT_MAX = 1.6f;

        // 밤 판정.
        public static bool IsNight(float hour) => hour >= 21f || hour < 5f;

        // 드라이브.
        public static void Drive(CharRig rig, AnimalBody a, AnimalDef def, ref AnimalAnimState st,
            float speed, float hour)
        {
            if (rig == null || rig.An == null) return;
            // The first call seeds the last seen values from the animal, so values it already has
            // fire no pulse, and staggers the first idle by 1.2 to 5 seconds.
            if (!st.Init)
            {
                st.Init = true;
                st.LastAtkCd = a.AtkCd;
                st.LastHit = a.HitFlash;
                st.AmbientCd = UnityEngine.Random.Range(GAP_DAY_MIN, GAP_DAY_MAX);
            }

            // ---- 공격 펄스 ----
            if (a.AtkCd > st.LastAtkCd + 0.01f && rig.HasState(CharAnim.H_ATTACK))
            { rig.PlayOneShot(CharAnim.H_ATTACK, ATTACK_DUR); st.Ambient = false; }
            // Only a rise of more than 0.01 since the previous call counts as a new attack, so a
            // cooldown ticking down never triggers one.
            st.LastAtkCd = a.AtkCd;
            if (a.HitFlash > st.LastHit + 0.01f && rig.HasState(CharAnim.H_HIT))
            { rig.PlayOneShot(CharAnim.H_HIT, CharAnim.HIT_REACT_DUR); st.Ambient = false; }
            st.LastHit = a.HitFlash;

            // ---- 이동 중 = 항상 걷기(loco) 우선 ----
            if (speed >= CharAnim.MOVE_MIN)
            {
                // Only an ambient clip is cut when moving; attack and hit pulses cleared Ambient,
                // so they keep playing.
                if (st.Ambient) { rig.ClearOneShot(); st.Ambient = false; }
                st.AmbientCd = UnityEngine.Random.Range(GAP_DAY_MIN, GAP_DAY_MAX);
                return;
            }
            // ---- 정지 상태 아이들 ----
            if (rig.Playing) return;
            // Reaching here means no clip is playing, so any earlier ambient clip is over.
            st.Ambient = false;
            if (!CanRelax(a)) return;

            st.AmbientCd -= Time.deltaTime;
            if (st.AmbientCd > 0f) return;
            // 다음 쉬기까지 간격: 낮은 길게, 밤은 짧게.
            bool night = AnimalEthology.Activity(a.Species, hour) < 0.5f;
            // Night here comes from the species activity curve, not IsNight; below 0.5 the gaps
            // shrink to 0.4–1.6 s.
            st.AmbientCd = night
                ? UnityEngine.Random.Range(GAP_NIGHT_MIN, GAP_NIGHT_MAX)
                : UnityEngine.Random.Range(GAP_DAY_MIN, GAP_DAY_MAX);

            // 물 마시는 중: 낮/밤 무관.
            if (a.Drinking && rig.HasState(CharAnim.H_EAT))
            { Play(rig, ref st, CharAnim.H_EAT, UnityEngine.Random.Range(EAT_MIN, EAT_MAX)); return; }

            if (night && rig.HasState(CharAnim.H_SLEEP))
            { Play(rig, ref st, CharAnim.H_SLEEP, UnityEngine.Random.Range(SLEEP_MIN, SLEEP_MAX)); return; }

            // 낮: 초식은 Eat 우선, 그 외엔 Idle2.
            bool graze = def != null && def.Diet == AnimalDiet.Herbivore;
            // The order of picks is: drinking eats, night sleeps if the rig has that state, a
            // herbivore eats 65% of the time, otherwise Idle2. Eat at 25% is tried only when Idle2
            // is missing. If nothing fits, the animal waits for the next gap.
            if (graze && rig.HasState(CharAnim.H_EAT) && UnityEngine.Random.value < 0.65f)
            { Play(rig, ref st, CharAnim.H_EAT, UnityEngine.Random.Range(EAT_MIN, EAT_MAX)); return; }
            if (rig.HasState(CharAnim.H_IDLE2))
            { Play(rig, ref st, CharAnim.H_IDLE2, UnityEngine.Random.Range(IDLE2_MIN, IDLE2_MAX)); return; }
            if (rig.HasState(CharAnim.H_EAT) && UnityEngine.Random.value < 0.25f)
            { Play(rig, ref st, CharAnim.H_EAT, UnityEngine.Random.Range(EAT_MIN, EAT_MAX)); return; }
        }

        /// <summary>
        /// Marks the one-shot as ambient so that later movement can cancel it.
        /// </summary>
        static void Play(CharRig rig, ref AnimalAnimState st, int hash, float dur)
        { rig.PlayOneShot(hash, dur); st.Ambient = true; }

        // 쉴 수 있는 상황인가 — 공격/도주/불·냉기 지속 중엔 금지.
        static bool CanRelax(AnimalBody a)
        {
            if (a.State == AnimalState.Attack || a.State == AnimalState.Flee) return false; // 경계·공격.
            if (a.BurnT > 0f || a.Frozen > 0f) return false;                                  // 지속 상태이상.
            return true;
        }
    }
}

/*
 * Shared animation constants: reference speeds and clip durations, Animator state and parameter
 * names with their hashes, and helpers that map speed to a playback rate and turn rate to a signed
 * blend. Each hash comes from Animator.StringToHash of its name constant, so every name must match
 * the Animator state or parameter exactly, and renaming a string changes its hash.
 */
using UnityEngine;

namespace FenleZo.Render
{
    public static class CharAnim
    {
        public const float WALK_REF = 0.6f;
        public const float RUN_REF = 3.3f;
        /// <summary>
        /// Speeds below this count as standing still: LocoTimeScale returns 1 and
        /// AnimalBehaviorAnim.Drive runs its idle logic.
        /// </summary>
        public const float MOVE_MIN = 0.35f;

        public const float RUN_ANIM_MUL = 1.015f;

        public const float TURN_MIN = 0.9f;
        public const float TURN_FULL = 1.8f;
        public const float ATTACK_DUR = 0.5f; // 펄스 클립 길이.
        public const float HIT_REACT_DUR = 0.42f;
        public const float SLASH2H_DUR = 0.62f;
        public const float CAST2H_DUR = 0.9f;   // 2h 마법.
        public const float MAGIC_DUR = 0.8f;
        public const float JUMP_CLIP_LIFTOFF = 0.34f; // 이륙 타이밍.
        public const float JUMP_CLIP_TOUCHDOWN = 0.60f; // 착지 타이밍.
        public const float JUMP_CLIP_END = 0.90f;
        public const float JUMP_LAND_DUR = 0.22f;
        public const float XFADE = 0.12f;
        public const float STANCE_XFADE = 0.20f; // 무장 전환.
        public const float DIR_SMOOTH = 12f; // moveX/moveZ 감쇠(초당).
        public const float TURN_SMOOTH = 10f;

        // 스테이트 이름.
        public const string S_LOCO = "loco";
        public const string S_LOCO_SWORD = "loco_sword";
        public const string S_LOCO_GREAT = "loco_great";
        public const string S_LOCO_BOW = "loco_bow";
        public const string S_ATK1H_1 = "atk1h_1";
        public const string S_ATK1H_2 = "atk1h_2";
        public const string S_ATK1H_3 = "atk1h_3";
        public const string S_ATK2H_1 = "atk2h_1";
        public const string S_ATK2H_2 = "atk2h_2";
        public const string S_ATK2H_3 = "atk2h_3";
        public const string S_BOW = "bow";
        public const string S_CAST = "cast";
        public const string S_JUMP = "jump";
        public const string S_DEATH = "death";
        public const string S_HIT = "hit";
        public const string S_ATTACK = "attack";
        public const string S_EAT = "eat";
        public const string S_SLEEP = "sleep";
        public const string S_IDLE2 = "idle2";

        // 파라미터 이름.
        public const string PN_SPEED = "speed";
        public const string PN_MOVE_X = "moveX";
        public const string PN_MOVE_Z = "moveZ";
        public const string PN_TURN = "turn";
        public const string PN_TS = "locoTs";

        /// <summary>
        /// Unarmed, Light, Heavy and Magic share values with None, Sword, Great and Bow, so
        /// StanceHash maps each alias to the same locomotion state.
        /// </summary>
        public enum Stance { None, Sword, Great, Bow, Unarmed = None, Light = Sword, Heavy = Great, Magic = Bow }

        // 무장별 이동 스테이트 해시.
        public static int StanceHash(Stance s)
        {
            switch (s) { case Stance.Sword: return H_LOCO_SWORD; case Stance.Great: return H_LOCO_GREAT; case Stance.Bow: return H_LOCO_BOW; default: return H_LOCO; }
        }

        // 보속 맞춤 재생배율.
        public static float LocoTimeScale(float speed)
        {
            if (speed < MOVE_MIN) return 1f;
            // runRange is 2.7, equal to RUN_REF minus WALK_REF, so clipRange equals the speed
            // itself anywhere from 0.6 to 3.3 and the rate is 1 there. Only outside that band does
            // the rate scale. Speed 0.4 gives 0.4/0.6 ≈ 0.67, which is clamped to 0.7. Speed 5
            // gives 5/3.3 ≈ 1.52.
            float runRange = (WALK_REF + 2.7f) - WALK_REF;
            float runT = Mathf.Clamp01((speed - WALK_REF) / runRange);
            float clipRange = WALK_REF + (RUN_REF - WALK_REF) * runT;
            return Mathf.Clamp(speed / clipRange, 0.7f, 1.6f);
        }

        public static float TurnBlend(float turnRate)
        {
            // Rates up to TURN_MIN give 0, and the blend reaches full at TURN_MIN + TURN_FULL =
            // 2.7, not at TURN_FULL. A rate of -1.8 gives (1.8-0.9)/1.8 = 0.5, returned as -0.5.
            float t = Mathf.Clamp01((Mathf.Abs(turnRate) - TURN_MIN) / TURN_FULL);
            return turnRate > 0 ? t : -t;
        }

        // 해시.
        public static readonly string[] COMBO_1H = { S_ATK1H_1, S_ATK1H_2, S_ATK1H_3 };
        /// <summary>
        /// The name arrays and H_COMBO_1H/H_COMBO_2H list the same three steps in the same order,
        /// so one combo index picks a matching name and hash.
        /// </summary>
        public static readonly string[] COMBO_2H = { S_ATK2H_1, S_ATK2H_2, S_ATK2H_3 };

        /// <summary>
        /// Parameter and state hashes let callers set Animator values without string lookups each
        /// frame.
        /// </summary>
        public static readonly int P_SPEED = UnityEngine.Animator.StringToHash(PN_SPEED);
        public static readonly int P_MOVE_X = UnityEngine.Animator.StringToHash(PN_MOVE_X);
        public static readonly int P_MOVE_Z = UnityEngine.Animator.StringToHash(PN_MOVE_Z);
        public static readonly int P_TURN = UnityEngine.Animator.StringToHash(PN_TURN);
        public static readonly int P_TS = UnityEngine.Animator.StringToHash(PN_TS);
        public static readonly int H_LOCO = UnityEngine.Animator.StringToHash(S_LOCO);
        public static readonly int H_LOCO_SWORD = UnityEngine.Animator.StringToHash(S_LOCO_SWORD);
        public static readonly int H_LOCO_GREAT = UnityEngine.Animator.StringToHash(S_LOCO_GREAT);
        public static readonly int H_LOCO_BOW = UnityEngine.Animator.StringToHash(S_LOCO_BOW);
        public static readonly int H_DEATH = UnityEngine.Animator.StringToHash(S_DEATH);
        public static readonly int H_HIT = UnityEngine.Animator.StringToHash(S_HIT);
        public static readonly int H_ATTACK = UnityEngine.Animator.StringToHash(S_ATTACK);
        public static readonly int H_EAT = UnityEngine.Animator.StringToHash(S_EAT);
        public static readonly int H_SLEEP = UnityEngine.Animator.StringToHash(S_SLEEP);
        public static readonly int H_IDLE2 = UnityEngine.Animator.StringToHash(S_IDLE2);
        public static readonly int H_JUMP = UnityEngine.Animator.StringToHash(S_JUMP);
        public static readonly int H_BOW = UnityEngine.Animator.StringToHash(S_BOW);
        public static readonly int H_CAST = UnityEngine.Animator.StringToHash(S_CAST);
        public static readonly int[] H_COMBO_1H = { UnityEngine.Animator.StringToHash(S_ATK1H_1), UnityEngine.Animator.StringToHash(S_ATK1H_2), UnityEngine.Animator.StringToHash(S_ATK1H_3) };
        public static readonly int[] H_COMBO_2H = { UnityEngine.Animator.StringToHash(S_ATK2H_1), UnityEngine.Animator.StringToHash(S_ATK2H_2), UnityEngine.Animator.StringToHash(S_ATK2H_3) };
    }
}

/*
 * Drives a single Animator by crossfading between hashed states. SetSpeed picks idle, walk or run
 * from the speed thresholds, but it yields to death, to an active jump scrub, and to timed attack
 * or hit actions. Bind must run before anything else has an effect. OnEnable clears the runtime
 * state but keeps the bound Animator and HasJump.
 */
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>폴리퍼펙트 액터 애니메이터 구동 — 속도별 대기/걷기/달리기, 공격·피격 액션, 사망, 점프 스크럽.</summary>
    [DisallowMultipleComponent]
    public sealed class PolyActorLoco : MonoBehaviour
    {
        private static readonly int S_IDLE = Animator.StringToHash("Idle");
        private static readonly int S_WALK = Animator.StringToHash("Walk");
        private static readonly int S_RUN = Animator.StringToHash("Run");
        private static readonly int S_DIE = Animator.StringToHash("Die");
        private static readonly int S_ATTACK = Animator.StringToHash("Attack");
        private static readonly int S_HIT = Animator.StringToHash("Hit");
        private static readonly int S_JUMP = Animator.StringToHash("Jump");

        private const float JUMP_XFADE = 0.08f;

        public float WalkAt = 0.15f;
        public float RunAt = 3f;

        private Animator _an;
        /// <summary>
        /// Hash of the last requested state. The value 0 means none, so the next Play always
        /// crossfades.
        /// </summary>
        private int _cur;
        private bool _dead;
        /// <summary>
        /// Seconds left in the current attack or hit action. It counts down only inside SetSpeed,
        /// so an action does not end unless SetSpeed keeps being called.
        /// </summary>
        private float _actionT;
        private bool _jumping;
        private float _jumpFade;

        public bool Busy => _actionT > 0f;
        public bool HasJump { get; private set; }

        public void Bind(Animator an)
        {
            _an = an;
            _cur = 0;
            _actionT = 0f;
            _jumping = false;
            _jumpFade = 0f;
            HasJump = an != null && an.HasState(0, S_JUMP);
        }

        public void SetSpeed(float spd)
        {
            if (_an == null || _dead) return;
            if (_jumping) return;
            if (_actionT > 0f)
            {
                _actionT -= Time.deltaTime;
                if (_actionT > 0f) return;
                // Clearing _cur makes the locomotion state crossfade back in, even when it matches
                // the state from before the action.
                _cur = 0;
            }
            // For example, a speed of 2 is at least WalkAt (0.15) but below RunAt (3), so Walk is
            // chosen.
            int state = spd >= RunAt ? S_RUN : spd >= WalkAt ? S_WALK : S_IDLE;
            Play(state);
        }

        /// <summary>
        /// The first call crossfades into Jump at normalized time n. Later calls wait out
        /// JUMP_XFADE using dt, then set the clip time to n directly, with n clamped to 0–1. It
        /// returns false when the controller has no Jump state.
        /// </summary>
        public bool ScrubJump(float n, float dt)
        {
            if (_an == null || _dead || !HasJump) return false;
            if (!_jumping)
            {
                _jumping = true;
                _jumpFade = JUMP_XFADE;
                _cur = S_JUMP;
                _actionT = 0f;
                _an.CrossFadeInFixedTime(S_JUMP, JUMP_XFADE, 0, Mathf.Clamp01(n));
                return true;
            }
            if (_jumpFade > 0f)
            {
                _jumpFade -= dt;
                return true;
            }
            _an.Play(S_JUMP, 0, Mathf.Clamp01(n));
            return true;
        }

        /// <summary>
        /// Clearing _cur lets the next SetSpeed call crossfade out of Jump, whatever speed it
        /// receives.
        /// </summary>
        public void EndJump()
        {
            if (!_jumping) return;
            _jumping = false;
            _jumpFade = 0f;
            _cur = 0;
        }

        public void Attack(float dur) { PlayAction(S_ATTACK, dur); }

        public void Hit(float dur) { PlayAction(S_HIT, dur); }

        private void PlayAction(int state, float dur)
        {
            if (_an == null || _dead || _jumping) return;
            _actionT = dur;
            _cur = state;
            // Actions always restart from normalized time 0 and reuse the short JUMP_XFADE blend.
            _an.CrossFadeInFixedTime(state, JUMP_XFADE, 0, 0f);
        }

        public void SetDead()
        {
            if (_an == null || _dead) return;
            _dead = true;
            _actionT = 0f;
            _jumping = false;
            _jumpFade = 0f;
            Play(S_DIE);
        }

        /// <summary>
        /// No state is played here. Because _cur is 0, the next SetSpeed call picks and crossfades
        /// to a locomotion state.
        /// </summary>
        public void SetAlive()
        {
            if (!_dead) return;
            _dead = false;
            _cur = 0;
            _actionT = 0f;
        }

        private void Play(int state)
        {
            // Skipping repeats keeps per-frame SetSpeed calls from restarting the same crossfade
            // every frame.
            if (state == _cur) return;
            _cur = state;
            _an.CrossFadeInFixedTime(state, 0.18f, 0);
        }

        /// <summary>
        /// A re-enabled object starts alive and free of any action or jump.
        /// </summary>
        private void OnEnable()
        {
            _cur = 0;
            _dead = false;
            _actionT = 0f;
            _jumping = false;
            _jumpFade = 0f;
        }
    }
}

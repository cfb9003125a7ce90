using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>One skinned character: Animator (Humanoid for player/villagers) + a one-shot gesture layer + sockets.</summary>
    public sealed class CharRig
    {
        public GameObject Go;
        public Transform Tr;
        public Animator An;
        public Renderer[] Rends;
        public string Key;
        public Transform HandR, HandL, Spine, Head;
        public bool Touched;
        public float BaseScale = 1f;
        bool _shadowOn = true, _animOn = true;
        int _locoHash = 0;
        int _oneShot = 0;
        float _oneShotT;
        float _dirX, _dirZ, _turnW;
        int _comboTurn = -1;
        public int LastAtkAnim = -1;
        public int LastHitAnim = -1;
        public float LastSwing;
        Quaternion _tiltQ = Quaternion.identity;
        bool _tiltInit;
        int _tint = -1;

        public bool Playing => _oneShot != 0;
        public int  OneShot => _oneShot;
        public bool HasState(int stateHash) { return An != null && An.HasState(0, stateHash); }

        public void Bind(GameObject go, string key, float baseScale)
        {
            Go = go; Tr = go.transform; Key = key; BaseScale = baseScale;
            // Passing true also finds an Animator and renderers on inactive children, so a model
            // bound while hidden still gets them.
            An = go.GetComponentInChildren<Animator>(true);
            Rends = go.GetComponentsInChildren<Renderer>(true);
            DecalLayers.MarkCharacter(Rends);       // character: no blob / feet-decals in gameplay view
            CacheSockets();
            Reset();
        }
        /// <summary>Clear locomotion/one-shot state on rebind/respawn and re-enable the animator and shadows.</summary>
        public void Reset()
        {
            _locoHash = 0; _oneShot = 0; _oneShotT = 0f;
            // The direction pair starts at (0, 1), facing straight ahead, which is also where it
            // rests while standing still.
            _dirX = 0f; _dirZ = 1f; _turnW = 0f; _comboTurn = -1; LastAtkAnim = -1; LastHitAnim = -1; LastSwing = 0f;
            _tiltInit = false; _tiltQ = Quaternion.identity;
            _tint = -1;                                 // force the colour tint to be re-applied next frame
            if (An != null) { An.enabled = true; An.speed = 1f; }
            _animOn = true;
            SetShadow(true);
        }
        void CacheSockets()
        {
            HandR = HandL = Spine = Head = null;
            if (An != null && An.isHuman)
            {
                HandR = An.GetBoneTransform(HumanBodyBones.RightHand);
                HandL = An.GetBoneTransform(HumanBodyBones.LeftHand);
                Spine = An.GetBoneTransform(HumanBodyBones.Spine);
                Head  = An.GetBoneTransform(HumanBodyBones.Head);
                // A humanoid rig that yields a right hand keeps its bone sockets. Otherwise all
                // four sockets are searched by name, replacing any humanoid results.
                if (HandR != null) return;
            }
            HandR = FindBone("Hand_Container_R", "Wrist_R", "RightHand", "Hand_R", "R_Hand", "mixamorigRightHand");
            HandL = FindBone("Hand_Container_L", "Wrist_L", "LeftHand", "Hand_L", "L_Hand", "mixamorigLeftHand");
            Spine = FindBone("Spine1_M", "Chest_M", "Spine1", "Spine", "Spine02", "mixamorigSpine1");
            Head  = FindBone("Head_M", "Head", "mixamorigHead");
        }
        Transform FindBone(params string[] names)
        {
            if (Tr == null) return null;
            for (int i = 0; i < names.Length; i++) { Transform t = FindDeep(Tr, names[i]); if (t != null) return t; }
            return null;
        }
        static Transform FindDeep(Transform root, string name)
        {
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++) { Transform t = FindDeep(root.GetChild(i), name); if (t != null) return t; }
            return null;
        }

        /// <summary>Renderer shadow casting state.</summary>
        public void SetShadow(bool on)
        {
            if (_shadowOn == on || Rends == null) return;
            _shadowOn = on;
            var m = on ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            for (int i = 0; i < Rends.Length; i++) if (Rends[i] != null) Rends[i].shadowCastingMode = m;
        }
        /// <summary>Animator toggle to avoid paying for bone updates that aren't needed.</summary>
        public void SetAnimEnabled(bool on)
        {
            if (_animOn == on || An == null) return;
            _animOn = on;
            An.enabled = on;
        }
        /// <summary>Pose the character in the first frame of a state and stop the animator.</summary>
        public void FreezePose(int stateHash)
        {
            if (An == null) return;
            if (!An.enabled) An.enabled = true;
            An.Play(stateHash, 0, 0f);
            // A zero-length update applies the first-frame pose now. Once the animator is
            // disabled, it would not evaluate the Play call.
            An.Update(0f);
            An.enabled = false;
            // With this cleared, DriveLoco and PlayOneShot do nothing until SetAnimEnabled(true)
            // or Reset runs.
            _animOn = false;
            // This clears the remembered stance so the next SetStance is not skipped as unchanged.
            _locoHash = 0;
        }

        /// <summary>Apply a creature's flat colour as a material tint.</summary>
        public void SetTint(int hex)
        {
            if (_tint == hex || Rends == null) return;
            _tint = hex;
            var c = ViewMaterials.FromHex(hex);
            for (int i = 0; i < Rends.Length; i++) if (Rends[i] != null) ViewMaterials.SetColor(Rends[i], c);
        }

        public void DriveLoco(float speed, float moveRel, float turnRate, float dt)
        {
            if (An == null || !_animOn) return;
            if (_oneShotT > 0f)
            {
                _oneShotT -= dt;
                // When the timer runs out, the gesture layer hands back to the current stance with
                // the short fade.
                if (_oneShotT <= 0f) { _oneShot = 0; CrossFadeLoco(CharAnim.XFADE); }
            }
            bool moving = speed >= CharAnim.MOVE_MIN;
            float px = 0f, pz = 1f;
            // moveRel is an angle in radians relative to facing. For example, 0 gives (0, 1)
            // forward and π/2 gives (1, 0).
            if (moving) { pz = Mathf.Cos(moveRel); px = Mathf.Sin(moveRel); }
            // At 60 fps k is about 0.2 per frame. Any dt of 1/12 s or more snaps straight to the
            // target.
            float k = Mathf.Min(1f, dt * CharAnim.DIR_SMOOTH);        // smooth the direction pair so strafing reads fluidly
            _dirX += (px - _dirX) * k;
            _dirZ += (pz - _dirZ) * k;
            float tb = (!moving && _oneShot == 0) ? CharAnim.TurnBlend(turnRate) : 0f;   // turn-in-place pivot
            _turnW += (tb - _turnW) * Mathf.Min(1f, dt * CharAnim.TURN_SMOOTH);
            An.SetFloat(CharAnim.P_SPEED, speed);
            An.SetFloat(CharAnim.P_MOVE_X, _dirX);
            An.SetFloat(CharAnim.P_MOVE_Z, _dirZ);
            An.SetFloat(CharAnim.P_TURN, _turnW);
            An.SetFloat(CharAnim.P_TS, CharAnim.LocoTimeScale(speed));
        }
        public void SetStance(CharAnim.Stance s)
        {
            int h = CharAnim.StanceHash(s);
            // Re-issuing the same stance would restart its cross-fade on every call.
            if (h == _locoHash) return;
            _locoHash = h;
            // During a one-shot only the stance is recorded. The fade into it happens when the
            // one-shot ends.
            if (_oneShot == 0) CrossFadeLoco(CharAnim.STANCE_XFADE);
        }
        /// <summary>Cross-fade the background stance INTO its current state so idle/move/guard/block get a
        /// smooth ease-in. Stance changes pass the longer 0.2s stance fade.</summary>
        void CrossFadeLoco(float fade = CharAnim.XFADE)
        {
            if (An == null) return;
            if (_locoHash == 0) _locoHash = CharAnim.H_LOCO;   // never CrossFade to hash 0 — that throws
            An.CrossFadeInFixedTime(_locoHash, fade, 0);
        }
        public void PlayOneShot(int stateHash, float dur)
        {
            if (An == null || !_animOn) return;
            _oneShot = stateHash;
            _oneShotT = dur;
            // A start time of 0 restarts the state even if it is already playing.
            An.CrossFadeInFixedTime(stateHash, CharAnim.XFADE, 0, 0f);
        }
        public void ClearOneShot()
        {
            // Returning early here avoids a needless fade that would restart the stance blend.
            if (_oneShot == 0 && _oneShotT <= 0f) return;
            _oneShot = 0; _oneShotT = 0f;
            CrossFadeLoco(CharAnim.XFADE);
        }
        /// <summary>Alternate cycled attacks each swing.</summary>
        public void PlayCombo(bool twoHand, float dur)
        {
            _comboTurn++;
            int[] arr = twoHand ? CharAnim.H_COMBO_2H : CharAnim.H_COMBO_1H;
            // The first swing uses index 0, then the array is cycled. With two entries the order
            // is 0, 1, 0, 1.
            int i = _comboTurn % arr.Length;
            // This keeps the index non-negative if the counter wraps past int.MaxValue.
            if (i < 0) i += arr.Length;
            PlayOneShot(arr[i], dur);
        }
        /// <summary>Slope posture for a lean body. Returns the rotation to put on the
        /// rig's root: a ground-hugging quaternion built from the normal, composed with the yaw. Upright
        /// (flat ground / airborne) reverts to pure yaw and dumps the smoothing state.</summary>
        public Quaternion SlopeRot(Vector3 normal, Quaternion yawRot)
        {
            // A normal with no upward part, including a zero vector, reverts to yaw. Dropping the
            // smoothing makes the next valid normal snap instead of slerping.
            if (normal.y <= 0.001f) { _tiltInit = false; return yawRot; }
            Quaternion tgt = Quaternion.FromToRotation(Vector3.up, normal.normalized);
            if (!_tiltInit) { _tiltQ = tgt; _tiltInit = true; }
            else _tiltQ = Quaternion.Slerp(_tiltQ, tgt, 0.18f);
            // The yaw is applied first and the slope tilt after it, in world space.
            return _tiltQ * yawRot;
        }
    }
}

/*
 * Builds a weapon mesh for a character and poses it between the right hand and a resting spot on
 * the back. Create makes a hidden object, and BindRig must run first to find the hand, finger and
 * chest bones. Each frame, Sync rebuilds the mesh only when the equipped key, skin epoch or rig
 * scale changes, then re-takes the hand offset and eases a sheathe amount from combat signals. It
 * blends the hand and back poses by that amount and drives the trail, the slash effect, the
 * animator grip and the emissive glow. Geometry comes from skin parts or voxels, a blueprint, or
 * box primitives, shifted so the mount or base sits at the local origin.
 */
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Render.Vfx;
using FenleZo.Render.Builder3D;
using FenleZo.Build;
using FenleZo.Data;
using FenleZo.Sim;
using UnityEngine;

namespace FenleZo.Render
{
    [DisallowMultipleComponent]
    public sealed class PlayerWeaponView : MonoBehaviour
    {
        /// <summary>
        /// BACK_OFF is a root-space offset from the chest, scaled by rig size. BACK_DIR, once
        /// rotated by the root, is the axis the sheathed weapon lies along. BACK_PIVOT slides the
        /// weapon that fraction of its length down that axis.
        /// </summary>
        static readonly Vector3 BACK_OFF = new(0.10f, 0.16f, -0.17f);
        static readonly Vector3 BACK_DIR = new Vector3(-0.26f, -0.93f, -0.26f);
        const float BACK_PIVOT = 0.35f;
        const float GRIP_INSET = 0.05f;
        const float HAND_TILT_DEG = 11.5f;
        /// <summary>
        /// Length caps in metres at rig scale 1; EnsureMesh uniformly shrinks taller geometry down
        /// to them.
        /// </summary>
        const float MAX_LEN_1H = 0.95f;
        const float MAX_LEN_2H = 1.35f;
        /// <summary>
        /// Seconds with no combat signal before the weapon starts moving to the back.
        /// </summary>
        const float SHEATHE_DELAY = 1.2f;

        /// <summary>
        /// Per-second rates for the eased blend in Sync; drawing is faster than sheathing.
        /// </summary>
        const float DRAW_SPEED = 12f;
        const float SHEATHE_SPEED = 5f;
        /// <summary>
        /// Distance in the sim's X/Y plane within which a living monster counts as a combat signal.
        /// </summary>
        const float FOE_NEAR = 7f;

        /// <summary>
        /// Together with _skinEpoch = -1, this makes the first EnsureMesh differ from any real key,
        /// including "" for no weapon, so a build or clear always runs.
        /// </summary>
        string _key = "\0";
        int _skinEpoch = -1;

        MeshFilter _mf;
        MeshRenderer _mr;
        Mesh _mesh;
        static Material _mat;
        float _len;

        readonly WeaponTrail _trail = new();

        float _lastSwing;

        MaterialPropertyBlock _mpb;
        Animator _an;
        Transform _hand;
        Transform _idx, _lit, _mid;
        Transform _chest;
        Transform _root;
        /// <summary>
        /// _sheathe is 0 in the hand and 1 on the back. _noCombatT starts above SHEATHE_DELAY, so a
        /// new view stays sheathed.
        /// </summary>
        float _sheathe = 1f;
        float _noCombatT = 99f;
        /// <summary>
        /// -2 is never sent by SetGrip, which sends -1, 0, 1 or 2, so the first grip value always
        /// reaches the animator.
        /// </summary>
        int _grip = -2;
        /// <summary>
        /// _rig is the root's clamped Y scale, and _rigBaked is the scale the current mesh was
        /// built at.
        /// </summary>
        float _rig = 1f;
        float _rigBaked = -1f;

        /// <summary>
        /// Root-local spawn offset and rotation for slash effects; the offset is scaled by rig
        /// size.
        /// </summary>
        static readonly Vector3 SLASH_OFF = new(0f, 1.05f, 0.35f);
        static readonly Quaternion SLASH_ROT =
            Quaternion.AngleAxis(-135f, Vector3.forward) * Quaternion.AngleAxis(90f, Vector3.right);
        const int GLOW_DEFAULT = 0xFFD479;
        /// <summary>
        /// -1 can never equal a clamped glow value, so the first ApplyGlow always writes the block.
        /// </summary>
        float _glowPrev = -1f;

        static readonly int P_RIGHT_GRIP = Animator.StringToHash("RightGrip");

        Quaternion _handOff = Quaternion.identity;
        /// <summary>
        /// Shared by all instances, so at most three slash log lines are printed overall.
        /// </summary>
        static int _slashLogged;

        bool _hasGrip;
        bool _calibrated;
        static readonly int ID_EMIS = Shader.PropertyToID("_EmissionColor");
        static readonly int ID_EMISI = Shader.PropertyToID("_EmissionIntensity");
        public Renderer Rend => _mr;
        public bool HasMesh => _mesh != null && _mesh.vertexCount > 0;
        public float SheatheAmt => _sheathe;
        /// <summary>
        /// Renderer.bounds is a world-space axis-aligned box, so this Y extent changes with the
        /// weapon's orientation.
        /// </summary>
        public float WorldLength => _mr != null ? _mr.bounds.size.y : 0f;

        /// <summary>
        /// Uses the midpoint of the index and little proximal bones, then the hand bone, then this
        /// object's own position.
        /// </summary>
        public Vector3 FistPos => _idx != null && _lit != null ? (_idx.position + _lit.position) * 0.5f
                              : _hand != null ? _hand.position : transform.position;

        public string Report() => $"key={_key} verts={(_mesh != null ? _mesh.vertexCount : 0)} len={_len:F2}m sheathe={_sheathe:F2} grip={_grip}";
        /// <summary>
        /// Diagnostic string; reach is -1 when there is no hand bone.
        /// </summary>
        public string ReportWorld()
        {
            var ls = transform.lossyScale;
            var b = _mr != null ? _mr.bounds : new Bounds();
            var fist = _idx != null && _lit != null ? (_idx.position + _lit.position) * 0.5f
                : _hand != null ? _hand.position : Vector3.zero;
            float reach = _hand != null ? Vector3.Distance(transform.position, fist) : -1f;
            return $"리그스케일={_rig:F2} lossyScale={ls.x:F2},{ls.y:F2},{ls.z:F2} 월드크기={b.size.x:F2}×{b.size.y:F2}×{b.size.z:F2}"
                 + $" · 자루↔주먹 {reach:F2}m · 자루={transform.position} 주먹={fist}"
                 + " · 손본=" + (_hand != null ? _hand.name : "(없음)")
                 + " 손가락=" + (_idx != null && _lit != null ? "있음" : "없음");
        }

        /// <summary>
        /// The renderer starts disabled and is turned on by Sync only once a mesh and a hand bone
        /// exist.
        /// </summary>
        public static PlayerWeaponView Create(Transform parent)
        {
            var go = new GameObject("PlayerWeapon");
            go.transform.SetParent(parent, false);
            var v = go.AddComponent<PlayerWeaponView>();
            v._mf = go.AddComponent<MeshFilter>();
            v._mr = go.AddComponent<MeshRenderer>();
            v._mr.sharedMaterial = SharedMaterial();
            DecalLayers.MarkCharacter(v._mr);
            v._mr.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.On;
            v._mr.enabled = false;
            return v;
        }

        /// <summary>
        /// The material is created once and shared by every weapon view. If the custom shader is
        /// missing, it falls back to the URP lit shader.
        /// </summary>
        static Material SharedMaterial()
        {
            if (_mat != null) return _mat;
            var sh = Shader.Find("FenleZo/BuilderPart");
            if (sh == null)
            {
                Debug.LogError("[PlayerWeaponView] 셰이더 'FenleZo/BuilderPart' 를 못 찾았다 — BuildFixups.CUSTOM_SHADERS 확인");
                sh = ViewMaterials.UrpLit;
            }
            _mat = new Material(sh) { name = "rf-weapon", hideFlags = HideFlags.DontSave };
            return _mat;
        }

        /// <summary>
        /// Clears every bone and the calibration flag first, so a new rig is never posed with the
        /// old hand offset. Humanoid bones are tried first, with the chest falling back to
        /// UpperChest and then Spine, and then the rig's own HandR and Spine. With no animator,
        /// _hand stays null and Sync hides the weapon.
        /// </summary>
        public void BindRig(CharRig rig)
        {
            _root = rig != null ? rig.Tr : null;
            _an = rig != null ? rig.An : null;
            _hand = _idx = _lit = _mid = _chest = null;
            _calibrated = false;
            if (_an == null) return;
            if (_an.isHuman)
            {
                _hand = _an.GetBoneTransform(HumanBodyBones.RightHand);
                _idx = _an.GetBoneTransform(HumanBodyBones.RightIndexProximal);
                _lit = _an.GetBoneTransform(HumanBodyBones.RightLittleProximal);
                _mid = _an.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
                _chest = _an.GetBoneTransform(HumanBodyBones.Chest)
                      ?? _an.GetBoneTransform(HumanBodyBones.UpperChest)
                      ?? _an.GetBoneTransform(HumanBodyBones.Spine);
            }
            if (_hand == null) _hand = rig != null ? rig.HandR : null;
            if (_chest == null) _chest = rig != null ? rig.Spine : null;
            _hasGrip = HasParam(_an, P_RIGHT_GRIP);
            // Reset so the next SetGrip writes to the newly bound animator.
            _grip = -2;
        }

        /// <summary>
        /// Must run every frame after BindRig. It returns early and hides the weapon when there is
        /// no mesh, the character is dead, or there is no hand bone.
        /// </summary>
        public void Sync(Sim.Sim sim, Character c, float dt)
        {
            EnsureMesh(c);
            if (!HasMesh || c.Dead || _hand == null)
            {
                Hide();
                return;
            }
            CalibrateHand(c);
            bool gathering = c.GatherTool != GatherTool.None;
            // Gathering, swinging, combat or cast timers, a target, or a nearby living monster
            // each count as fighting.
            bool militant = gathering || c.SwingTimer > 0f || c.CombatT > 0f
                            || c.CastTimer > 0f || c.TargetId.HasValue
                            || FoeNear(sim, c);
            _noCombatT = militant ? 0f : _noCombatT + dt;

            bool d = _noCombatT > SHEATHE_DELAY;
            // Eased blend toward 0 or 1, with k capped at 1 so long frames never overshoot. For
            // example, drawing at dt 0.02 gives k = 0.24, closing 24% of the remaining gap this
            // frame.
            float k = Mathf.Min(1f, dt * (d ? SHEATHE_SPEED : DRAW_SPEED));
            _sheathe += ((d ? 1f : 0f) - _sheathe) * k;
            // Snaps the slow tail of the blend to the exact end value.
            if (!d && _sheathe < 0.004f) _sheathe = 0f;
            if (d && _sheathe > 0.996f) _sheathe = 1f;

            // Both poses are computed every frame, and _sheathe picks the mix between them.
            HandPose(out var pH, out var rH);
            BackPose(out var pB, out var rB);
            var t = transform;
            t.SetPositionAndRotation(Vector3.Lerp(pH, pB, _sheathe),
                                     Quaternion.Slerp(rH, rB, _sheathe));
            if (!_mr.enabled) _mr.enabled = true;
            // The animator grip is only set while the weapon is mostly in hand; otherwise -1 is
            // sent.
            SetGrip(_sheathe < 0.5f ? GripSize(c) : -1);

            // Keys missing from the item table are treated as swords.
            var line = WeaponItems.WEAPON_ITEMS.TryGetValue(_key ?? "", out var wi)
                ? wi.Line : WeaponLine.Sword;
            bool showsBlade = line is WeaponLine.Sword or WeaponLine.Blunt;
            // The trail is drawn only for swords and blunt weapons, while swinging, not gathering,
            // and while mostly drawn.
            _trail.Tick(t.parent, t, _len,
                showsBlade && !gathering && c.SwingTimer > 0f && _sheathe < 0.5f,
                c.WeaponGlow,
                c.WeaponGlowColor ?? GLOW_DEFAULT);

            float swT = c.SwingTimer;
            // Reacts only to the rising edge of SwingTimer, so each swing spawns one slash.
            if (swT > 0f && _lastSwing <= 0f)
                SpawnSlash(c, gathering, sim != null && sim.LocalPlayer == c);
            _lastSwing = swT;

            ApplyGlow(c);
        }

        /// <summary>
        /// Bows and wands spawn no slash. Blunt weapons crush, two-handed keys cleave, and all
        /// others cut. The local player's crosshair swing fires even when the effect pack is not
        /// ready.
        /// </summary>
        void SpawnSlash(Character c, bool gathering, bool local)
        {
            if (gathering || _root == null) return;
            var line = WeaponItems.WEAPON_ITEMS.TryGetValue(_key ?? "", out var wi)
                ? wi.Line : WeaponLine.Sword;
            if (line is WeaponLine.Bow or WeaponLine.Wand) return;
            var kind = line == WeaponLine.Blunt ? PackVfx.SlashKind.Crush
                     : WeaponItems.IsTwoHandedKey(_key) ? PackVfx.SlashKind.Cleave
                     : PackVfx.SlashKind.Cut;

            if (local && kind != PackVfx.SlashKind.Stab) UI.Crosshair.Swing();

            var pack = VfxRoot.Pack;
            if (pack == null || !pack.Ready) return;
            var rot = _root.rotation;
            // Scales the effect by the weapon length relative to the one-handed cap. At rig 1,
            // _len 0.95 gives 1.0, and _len 0.40 gives 0.42, which is clamped up to 0.55.
            float scale = Mathf.Clamp(_len / (MAX_LEN_1H * _rig), 0.55f, 1.7f);
            Vector3 at = _root.position + rot * (SLASH_OFF * _rig);
            pack.Slash(at, rot * SLASH_ROT, kind, scale);
            if (_slashLogged < 3)
            {
                _slashLogged++;
                Debug.Log($"[PlayerWeaponView] 검격 {kind} at {at} scale {scale:F2}");
            }
        }

        /// <summary>
        /// Negative glow is treated as 0, and the property block is written only when glow moves by
        /// at least 0.001. Intensity is min(1.4, 1.5·g): g = 0.5 gives 0.75, and any g of about
        /// 0.934 or more gives 1.4.
        /// </summary>
        void ApplyGlow(Character c)
        {
            float g = c.WeaponGlow > 0f ? c.WeaponGlow : 0f;
            if (Mathf.Abs(g - _glowPrev) < 1e-3f) return;
            _glowPrev = g;
            _mpb ??= new MaterialPropertyBlock();
            _mr.GetPropertyBlock(_mpb);
            _mpb.SetColor(ID_EMIS, MeshBuf.HexLin(c.WeaponGlowColor ?? GLOW_DEFAULT));
            _mpb.SetFloat(ID_EMISI, Mathf.Min(1.4f, g * 1.5f));
            _mr.SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// Releases the trail, the owned mesh and this component's object.
        /// </summary>
        public void Dispose()
        {
            _trail.Dispose();
            if (_mesh != null) { Destroy(_mesh); _mesh = null; }
            if (this != null) Destroy(gameObject);
        }

        /// <summary>
        /// Clearing the trail stops it streaking from an old position when the weapon reappears.
        /// </summary>
        void Hide()
        {
            _trail.Clear();
            if (_mr != null && _mr.enabled) _mr.enabled = false;
            SetGrip(-1);
        }

        /// <summary>
        /// Skips repeated values and animators that lack a RightGrip parameter.
        /// </summary>
        void SetGrip(int g)
        {
            if (_grip == g || _an == null || !_hasGrip) return;
            _grip = g;
            _an.SetInteger(P_RIGHT_GRIP, g);
        }

        static bool HasParam(Animator an, int hash)
        {
            if (an == null || an.runtimeAnimatorController == null) return false;
            foreach (var p in an.parameters) if (p.nameHash == hash) return true;
            return false;
        }

        /// <summary>
        /// Returns 2 for two-handed keys, 0 for weapons shorter than 0.55 m at rig scale, and 1
        /// otherwise. For example, at rig 1 a 0.5 m blade gives 0.
        /// </summary>
        int GripSize(Character c)
        {
            if (WeaponItems.IsTwoHandedKey(c.EquippedWeapon)) return 2;
            return _len < 0.55f * _rig ? 0 : 1;
        }

        /// <summary>
        /// Linear scan over the monsters, comparing squared distance with FOE_NEAR² to avoid a
        /// square root; monsters with Hp at or below 0 are skipped.
        /// </summary>
        static bool FoeNear(Sim.Sim sim, Character c)
        {
            if (sim == null) return false;
            var ms = sim.Monsters;
            for (int i = 0; i < ms.Count; i++)
            {
                var m = ms[i];
                if (m.Hp <= 0f) continue;
                float dx = m.X - c.X, dy = m.Y - c.Y;
                if (dx * dx + dy * dy < FOE_NEAR * FOE_NEAR) return true;
            }
            return false;
        }

        /// <summary>
        /// The first call always calibrates. Later calls recalibrate only while the character is
        /// not swinging and has not moved since its previous position, so swing or walk motion is
        /// not baked into the offset. The offset is chosen so that hand.rotation·_handOff equals
        /// the root rotation tilted HAND_TILT_DEG about X at that moment.
        /// </summary>
        void CalibrateHand(Character c)
        {
            if (_hand == null || _root == null || c.Dead) return;
            if (_calibrated)
            {
                if (c.SwingTimer > 0f) return;
                float ddx = c.X - c.Px, ddy = c.Y - c.Py;
                if (ddx * ddx + ddy * ddy > 1e-6f) return;
            }
            var want = _root.rotation * Quaternion.Euler(HAND_TILT_DEG, 0f, 0f);
            _handOff = Quaternion.Inverse(_hand.rotation) * want;
            _calibrated = true;
        }

        /// <summary>
        /// Puts the mesh origin, which is the mount, GRIP_INSET below the fist centre along the
        /// weapon's up axis.
        /// </summary>
        void HandPose(out Vector3 pos, out Quaternion rot)
        {
            rot = _hand.rotation * _handOff;
            var gripCenter = (_idx != null && _lit != null)
                ? (_idx.position + _lit.position) * 0.5f
                : _hand.position;
            pos = gripCenter - rot * Vector3.up * (GRIP_INSET * _rig);
        }

        /// <summary>
        /// Anchors on the chest, or on the hand if there is none, and uses the root rotation when
        /// available. Facing is the root's back direction projected flat against the torso axis,
        /// with that axis as up.
        /// </summary>
        void BackPose(out Vector3 pos, out Quaternion rot)
        {
            var t = _chest != null ? _chest : _hand;
            Quaternion root = _root != null ? _root.rotation : t.rotation;
            Vector3 torsoUp = (root * BACK_DIR).normalized;
            Vector3 backOut = root * Vector3.back;
            rot = Quaternion.LookRotation(Vector3.ProjectOnPlane(backOut, torsoUp).normalized, torsoUp);
            Vector3 at = t.position + root * (BACK_OFF * _rig);
            pos = at - torsoUp * (_len * BACK_PIVOT);
        }

        /// <summary>
        /// _rig is updated before the early return, so the other methods always see the current
        /// scale. A rebuild happens only when the key, skin epoch or rig scale changes by 0.005 or
        /// more.
        /// </summary>
        void EnsureMesh(Character c)
        {
            string key = c.EquippedWeapon ?? "";
            int epoch = SkinRegistry.SkinEpoch();
            _rig = _root != null ? Mathf.Clamp(_root.lossyScale.y, 0.05f, 4f) : 1f;
            if (key == _key && epoch == _skinEpoch && Mathf.Abs(_rig - _rigBaked) < 0.005f) return;
            _key = key;
            _skinEpoch = epoch;
            _rigBaked = _rig;
            var g = string.IsNullOrEmpty(key) ? null : BuildWeaponGeo(key);
            // No key or no geometry: the mesh is emptied, so HasMesh turns false and Sync hides
            // the weapon.
            if (g == null || g.VertCount == 0)
            {
                if (_mesh != null) _mesh.Clear();
                _len = 0f;
                _mf.sharedMesh = null;
                return;
            }
            // Example: a one-handed weapon at rig 1 with raw height 1.2 gets k = 0.95/1.2 ≈ 0.79.
            // The 1e-4 check keeps the divisor away from zero.
            float max = (WeaponItems.IsTwoHandedKey(key) ? MAX_LEN_2H : MAX_LEN_1H) * _rig;
            float raw = g.Bounds().size.y;
            if (raw > max && raw > 1e-4f)
            {
                float k = max / raw;
                g.Scale(k, k, k);
                Debug.Log($"[PlayerWeaponView] {key}: 길이 {raw:F2}m → {max:F2}m 로 축소(×{k:F2})");
            }
            var b = g.Bounds();
            _len = b.size.y;
            // One mesh is created per view and reused across rebuilds; MarkDynamic suits frequent
            // rewrites.
            if (_mesh == null)
            {
                _mesh = new Mesh { name = "rf-weapon" };
                _mesh.MarkDynamic();
            }
            g.ToMesh(_mesh);   // MeshBuf writes its colours whenever it has them
            _mf.sharedMesh = _mesh;
        }

        /// <summary>
        /// Tries, in order: a personal or shared skin's parts; that skin's voxels; the blueprint's
        /// parts, then its voxels; and finally a primitive for the weapon line. A blueprint is
        /// looked up only for keys starting with "bp_", using the rest of the key, and its Vscale
        /// sets the voxel cell size. May return null when parts or voxels build nothing.
        /// </summary>
        public static MeshBuf BuildWeaponGeo(string key)
        {
            var w = SkinRegistry.GetPersonalItemSkin(key) ?? SkinRegistry.GetItemSkin(key);
            if (w != null && w.Parts != null && w.Parts.Count > 0) return FromParts(w.Parts);

            Blueprint bp = null;
            if (key.StartsWith("bp_", System.StringComparison.Ordinal))
                bp = SkinRegistry.GetBlueprint(key.Substring(3));

            if (w != null && w.Voxels != null && w.Voxels.Count > 0)
                return FromVoxels(w.Voxels, VoxelScale.VoxelCellWorld(bp?.Vscale));

            if (bp != null)
            {
                if (bp.IsPartsBlueprint()) return FromParts(bp.Parts);
                if (bp.Voxels != null && bp.Voxels.Count > 0)
                    return FromVoxels(bp.Voxels, VoxelScale.VoxelCellWorld(bp.Vscale));
            }

            var line = WeaponItems.WEAPON_ITEMS.TryGetValue(key, out var wi) ? wi.Line : WeaponLine.Sword;
            return Primitive(line);
        }

        /// <summary>
        /// Shifts the geometry so the parts' weapon mount sits at the origin, or, with no mount, so
        /// the lowest point sits at Y 0.
        /// </summary>
        static MeshBuf FromParts(List<Part> parts)
        {
            var g = PartMesh.BuildPartsModelGeometry(parts, mode: "solid");
            if (g == null || g.VertCount == 0) return null;
            g.EnsureColor();
            var mount = Parts.PartsWeaponMount(parts);
            if (mount.HasValue) g.Translate(-mount.Value.x, -mount.Value.y, -mount.Value.z);
            else g.Translate(0f, -g.Bounds().min.y, 0f);
            return g;
        }

        /// <summary>
        /// Same placement rule as FromParts, using the mount reported by the voxel builder.
        /// </summary>
        static MeshBuf FromVoxels(List<Voxel> vox, float cell)
        {
            var g = VoxelItemMesh.Build(vox, cell, out var mount);
            if (g == null) return null;
            if (mount.HasValue) g.Translate(-mount.Value.x, -mount.Value.y, -mount.Value.z);
            else g.Translate(0f, -g.Bounds().min.y, 0f);
            return g;
        }

        /// <summary>
        /// Box models with length along Y. For the default sword, the blade spans Y 0.03 to 0.53,
        /// the guard sits at 0.02 and the grip hangs below, so the origin falls at the guard.
        /// </summary>
        static MeshBuf Primitive(WeaponLine line)
        {
            int shaftC, tipC;
            switch (line)
            {
                case WeaponLine.Bow: shaftC = 0x9A7040; tipC = 0xC8A060; break;
                case WeaponLine.Blunt: shaftC = 0x8090A8; tipC = 0xA0C0D8; break;
                case WeaponLine.Wand: shaftC = 0x8060C0; tipC = 0xD080FF; break;
                default: shaftC = 0xB0B8C8; tipC = 0xE0D0A0; break;
            }
            var g = new MeshBuf(192, 288);
            g.EnsureColor();
            switch (line)
            {
                case WeaponLine.Bow:
                    Box(g, 0.07f, 0.54f, 0.05f, 0f, 0.14f, 0f, shaftC);
                    Box(g, 0.10f, 0.14f, 0.09f, 0f, 0.10f, 0f, tipC);
                    break;
                case WeaponLine.Blunt:
                    Box(g, 0.07f, 0.36f, 0.06f, 0f, 0.19f, 0f, shaftC);
                    Box(g, 0.20f, 0.05f, 0.07f, 0f, 0.01f, 0f, tipC);
                    Box(g, 0.06f, 0.10f, 0.06f, 0f, -0.07f, 0f, tipC);
                    break;
                case WeaponLine.Wand:
                    Box(g, 0.07f, 0.50f, 0.07f, 0f, 0.22f, 0f, shaftC);
                    Box(g, 0.18f, 0.18f, 0.18f, 0f, 0.56f, 0f, tipC);
                    break;
                default:
                    Box(g, 0.08f, 0.50f, 0.05f, 0f, 0.28f, 0f, shaftC);
                    Box(g, 0.28f, 0.06f, 0.07f, 0f, 0.02f, 0f, tipC);
                    Box(g, 0.06f, 0.14f, 0.06f, 0f, -0.09f, 0f, tipC);
                    break;
            }
            return g;
        }

        /// <summary>
        /// Axis-aligned box centred on (px, py, pz), with w, h and d as full sizes and one flat
        /// colour. It adds six faces facing +X, −X, +Y, −Y, +Z and −Z.
        /// </summary>
        static void Box(MeshBuf g, float w, float h, float d, float px, float py, float pz, int hex)
        {
            float x = w * 0.5f, y = h * 0.5f, z = d * 0.5f;
            var cLin = MeshBuf.HexLin(hex);
            AddFace(g, cLin, px, py, pz,
                new Vector3(x, -y, -z), new Vector3(x, y, -z), new Vector3(x, y, z), new Vector3(x, -y, z));
            AddFace(g, cLin, px, py, pz,
                new Vector3(-x, -y, z), new Vector3(-x, y, z), new Vector3(-x, y, -z), new Vector3(-x, -y, -z));
            AddFace(g, cLin, px, py, pz,
                new Vector3(-x, y, -z), new Vector3(-x, y, z), new Vector3(x, y, z), new Vector3(x, y, -z));
            AddFace(g, cLin, px, py, pz,
                new Vector3(-x, -y, z), new Vector3(-x, -y, -z), new Vector3(x, -y, -z), new Vector3(x, -y, z));
            AddFace(g, cLin, px, py, pz,
                new Vector3(-x, -y, z), new Vector3(x, -y, z), new Vector3(x, y, z), new Vector3(-x, y, z));
            AddFace(g, cLin, px, py, pz,
                new Vector3(x, -y, -z), new Vector3(-x, -y, -z), new Vector3(-x, y, -z), new Vector3(x, y, -z));
        }

        /// <summary>
        /// Each Vert call appends a colour slot that is then overwritten, so EnsureColor must have
        /// been called on the buffer. The quad's indices run in reverse of the corner order given.
        /// </summary>
        static void AddFace(MeshBuf g, Color c, float px, float py, float pz,
                            Vector3 a, Vector3 b, Vector3 d, Vector3 e)
        {
            int i = g.VertCount;

            g.Vert(px + a.x, py + a.y, pz + a.z); g.C[g.C.Count - 1] = c;
            g.Vert(px + b.x, py + b.y, pz + b.z); g.C[g.C.Count - 1] = c;
            g.Vert(px + d.x, py + d.y, pz + d.z); g.C[g.C.Count - 1] = c;
            g.Vert(px + e.x, py + e.y, pz + e.z); g.C[g.C.Count - 1] = c;
            g.Quad(i + 3, i + 2, i + 1, i);
        }
    }
}

/*
 * Builds the builder's surrounding 3D stage and reads the editor's keyboard input each frame.
 * BuildStage records the previous ambient settings, adds the sun and fill lights under _root, then
 * builds the sky dome, ground, grass, trees, clouds, post-processing volume, grid and axis arrows.
 * BuildSkyDome and BuildGround must run before the decoration, because clouds need _skyTr and
 * decoration meshes use _matGround when it exists. Grass and trees are stored as instance data
 * rather than GameObjects, so DrawGameEnv has to be called every frame to draw them, and
 * UpdateSkyDome keeps the dome and the depth-of-field focus tied to the camera.
 */
namespace FenleZo.Render.Builder3D
{
    using System;
    using System.Collections.Generic;
    using FenleZo.Core;
    using FenleZo.Sim;
    using FenleZo.Render;
    using FenleZo.Data;
    using FenleZo.World;
    using FenleZo.UI;
    using FenleZo.UI.Builder3D;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.InputSystem.Controls;
    using UnityEngine.Rendering;
    using UnityEngine.Rendering.Universal;

    public sealed partial class Builder3DEditor : IBuilder3DHost, IUIWindow
    {
        /// <summary>
        /// Camera keys and space-pan are read before the text-field check, so they are still
        /// tracked while a field has focus; only the shortcuts after that check are blocked.
        /// </summary>
        private void HandleKeyboard()
        {
            Keyboard kb = Keyboard.current;
            if (kb == null) return;
            // The Command keys count as Ctrl, so the same shortcuts work on macOS keyboards.
            bool ctrl = kb.ctrlKey.isPressed || kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed;
            bool shift = kb.shiftKey.isPressed;
            if (kb.spaceKey.wasPressedThisFrame) SetSpacePan(true);
            if (kb.spaceKey.wasReleasedThisFrame) SetSpacePan(false);
            UpdateCamKey(kb.wKey, 'w');
            UpdateCamKey(kb.aKey, 'a');
            UpdateCamKey(kb.sKey, 's');
            UpdateCamKey(kb.dKey, 'd');
            if (_panel != null && _panel.IsTextFieldFocused) return;
            // Escape leaves one mode per press, in a fixed priority: paste, motor link pick, motor
            // preview, wire drawing, wire edit, detail view. The window closes only when none of
            // these is active.
            if (kb.escapeKey.wasPressedThisFrame)
            {
                if (_pasteActive) CancelPaste();
                else if (_motorLinkPick) { _motorLinkPick = false; _panel?.RefreshMotor(); }
                else if (_motorPreview) { StopMotorPreview(); _panel?.RefreshMotor(); }
                else if (_wireDraw) { _wireDraw = false; _wireActive = false; ClearWirePreview(); }
                else if (_wireEdit != null) ExitWireEdit();
                else if (_detail != null) ExitDetail();
                else CloseStatic();
                return;
            }
            if (ctrl)
            {
                // Each shortcut returns right away, so at most one Ctrl shortcut runs per frame.
                // Ctrl+Shift+Z and Ctrl+Y both redo.
                if (kb.zKey.wasPressedThisFrame) { if (shift) Redo(); else Undo(); return; }
                if (kb.yKey.wasPressedThisFrame) { Redo(); return; }
                if (kb.sKey.wasPressedThisFrame) { Save(); return; }
                if (kb.cKey.wasPressedThisFrame) { CopySel(); return; }
                if (kb.xKey.wasPressedThisFrame) { CutSel(); return; }
                if (kb.vKey.wasPressedThisFrame) { StartPaste(); return; }
                if (kb.dKey.wasPressedThisFrame) { Duplicate(); return; }
                if (kb.aKey.wasPressedThisFrame)
                {
                    // Only parts whose GameObject is active are collected, so hidden parts are not
                    // selected.
                    var all = new List<PartView>();
                    for (int i = 0; i < _meshes.Count; i++)
                        if (_meshes[i].Go.activeSelf) all.Add(_meshes[i]);
                    SelectMany(all, false); return; // 활성 파트 전체 선택
                }
            }
            else
            {
                // These keys only act without Ctrl, so Ctrl+F or Ctrl+Delete do nothing here.
                if (kb.fKey.wasPressedThisFrame) { FrameAll(); return; }
                if (kb.deleteKey.wasPressedThisFrame || kb.backspaceKey.wasPressedThisFrame)
                {
                    // In wire-edit mode, Delete removes the current wire point instead of the part
                    // selection.
                    if (_wireEdit != null) DeleteWirePoint(); else DeleteSelection();
                }
            }
        }

        /// <summary>
        /// Runs every frame for each camera key, so _camKeys follows exactly which of W/A/S/D are
        /// held right now. A null control is skipped.
        /// </summary>
        private void UpdateCamKey(KeyControl key, char code)
        {
            if (key == null) return;
            if (key.isPressed) _camKeys.Add(code); else _camKeys.Remove(code);
        }

        private void SetSpacePan(bool on)
        {
            // Repeated calls with the same state are ignored, so the gizmo and the cursor are only
            // toggled on a real change.
            if (_spacePan == on) return;
            _spacePan = on;
            // The gizmo is turned off while panning, so a drag moves the view instead of the
            // selection.
            _gizmo.Enabled = !on;
            _panel?.SetPanCursor(on);
        }

        private void BuildStage()
        {
            // The ambient mode and colour are saved first, and _ambientSaved marks that they were
            // captured, before the trilight values below replace them.
            _prevAmbientMode = RenderSettings.ambientMode;
            _prevAmbient = RenderSettings.ambientLight;
            _ambientSaved = true;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = Lin(0xFFF7EA) * 0.40f;
            RenderSettings.ambientEquatorColor = Lin(0xE8EEF7) * 0.34f;
            RenderSettings.ambientGroundColor = Lin(0xDCD4C6) * 0.30f;
            // The sun gets no rotation in this method; only the fill light's direction is set
            // here.
            var sunGo = new GameObject("sun");
            sunGo.transform.SetParent(_root, false);
            _sun = sunGo.AddComponent<Light>();
            _sun.type = LightType.Directional;
            _sun.color = Lin(0xFFF4E2);
            _sun.intensity = 0.9f;
            _sun.shadows = LightShadows.Soft;
            _sun.shadowBias = 0.035f;
            _sun.shadowNormalBias = 0.06f;
            _sun.shadowStrength = 0.85f;
            _sun.renderMode = LightRenderMode.ForcePixel;
            // usePipelineSettings = false makes URP use this light's own shadow bias values set
            // above, not the defaults in the pipeline asset.
            var sunAdd = sunGo.GetComponent<UniversalAdditionalLightData>();
            if (sunAdd == null) sunAdd = sunGo.AddComponent<UniversalAdditionalLightData>();
            sunAdd.usePipelineSettings = false;
            var fillGo = new GameObject("fill");
            fillGo.transform.SetParent(_root, false);
            var fill = fillGo.AddComponent<Light>();
            fill.type = LightType.Directional;
            fill.color = Lin(0xB4C9FF);
            fill.intensity = 0.22f;
            fill.shadows = LightShadows.None;
            fillGo.transform.rotation = Quaternion.LookRotation(new Vector3(5, -4, 4).normalized);
            // The sky must be built before BuildMeadowDeco, because BuildClouds needs _skyTr. The
            // ground must be built before it too, because the decoration picks _matGround when it
            // exists.
            BuildSkyDome();
            BuildGround();
            BuildMeadowDeco();
            BuildPostVolume();
            // This runs last, after the sky material, ground and volume already exist.
            SetSunHour(15.5f);

            // _lineMat is used by the grid, and each axis arrow copies it. A _ZTest value of 4
            // matches CompareFunction.LessEqual.
            Shader lineShader = Shader.Find("FenleZo/BuilderGizmo");
            _lineMat = new Material(lineShader) { name = "b3-line", hideFlags = HideFlags.DontSave };
            _lineMat.SetColor("_Color", Lin(0x6B6152));
            _lineMat.SetFloat("_Opacity", 0.22f);
            _lineMat.SetFloat("_ZTest", 4);
            // A size of 52 with 40 divisions gives a step of 1.3 and 41 lines in each direction,
            // from -26 to 26.
            BuildGrid(52f, 40);
            AddAxisArrow(Vector3.right, 0x4A90FF);
            AddAxisArrow(Vector3.up, 0x5FD35F);
            AddAxisArrow(Vector3.forward, 0xFF5A5A);
            AddPlayerSilhouette();
        }

        // ── 하늘돔 ──

        private void BuildSkyDome()
        {
            // If the shader is missing, nothing is created: _matSky and _skyTr stay null, so
            // ApplySkyColors, UpdateSkyDome and BuildClouds all skip their work.
            Shader shader = Shader.Find("FenleZo/BuilderSky");
            if (shader == null)
            {
                Debug.LogWarning("[Builder3D] 셰이더 'FenleZo/BuilderSky' 없음 — 단색 배경으로 폴백 (BuildFixups.CUSTOM_SHADERS 등록 확인).");
                return;
            }
            _matSky = new Material(shader) { name = "b3-sky", hideFlags = HideFlags.DontSave };
            // The dome starts at full daylight with daytime colours until another call changes
            // them.
            ApplySkyColors(1f, false);
            var go = new GameObject("sky");
            go.transform.SetParent(_root, false);
            _skyTr = go.transform;
            // The unit sphere is scaled to radius 60, and clouds parented to it inherit this
            // scale.
            _skyTr.localScale = Vector3.one * 60f;
            var mf = go.AddComponent<MeshFilter>();
            // A full 0–2π by 0–π sweep gives a closed sphere with 24 by 16 segments.
            Mesh skyMesh = PrimGeo.Sphere(1.0, 24, 16, 0.0, Math.PI * 2.0, 0.0, Math.PI).ToMesh(null, false, true);
            skyMesh.hideFlags = HideFlags.DontSave;
            mf.sharedMesh = skyMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _matSky;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        /// <summary>돔이 카메라를 따라감 + DOF 초점거리를 카메라와 오빗 중심 사이 거리로 갱신.</summary>
        private void UpdateSkyDome()
        {
            // Only the position follows the camera, so the viewer stays at the dome's centre; the
            // rotation is left unchanged.
            if (_skyTr != null && _cam != null) _skyTr.position = _cam.transform.position;
            // Focus is the distance from the camera to the orbit target, with a floor of 0.3. For
            // example, a camera 12 units away focuses at 12, and one 0.1 away focuses at 0.3.
            if (_dof != null && _cam != null)
                _dof.focusDistance.value = Mathf.Max(0.3f, Vector3.Distance(_cam.transform.position, _orbitTarget));
        }

        // ── 잔디·나무·구름 ──

        private void BuildMeadowDeco()
        {
            BuildGameGrass();
            BuildGameTrees();
            BuildClouds();
        }

        /// <summary>
        /// 인게임 잔디 에셋을 고리 모양으로 인스턴싱 배치 — 안쪽 가장자리에서 서서히 빽빽해짐.
        /// 에셋이 없으면 잔디 없이 진행.
        /// </summary>
        private void BuildGameGrass()
        {
            // If either the mesh or the material is missing, _envGrassOk stays false and
            // DrawGameEnv draws no grass.
            GrassMeshes.LoadAssetTufts(out Mesh legacy, out Mesh clump);
            Material matAsset = GrassMeshes.AssetGrassMaterial;
            _envGrassMesh = (clump != null) ? clump : legacy; // 뭉텅이 우선, 없으면 레거시
            if (_envGrassMesh == null || matAsset == null) { Debug.LogWarning("[Builder3D] 인게임 잔디 에셋을 못 불러왔다 — 잔디 없이 진행"); return; }
            // There are 5200 candidate points, and many are rejected. The array keeps length
            // Target, but only the first _envGrassCount entries hold real data.
            const int Target = 5200;
            _envGrass = new Matrix4x4[Target];
            float innerR = 7.15f;
            float outerR = 15.6f;
            // Fade width is (15.6 − 7.15) × 0.30 = 2.535, so density rises from radius 7.15 to
            // 9.685.
            float ringW = (outerR - innerR) * 0.30f; // 페이드 폭
            int n = 0;
            for (int i = 0; i < Target; i++)
            {
                double rnd = MeshBuf.Hash1(i * 1.37 + 0.5);
                double rndT = MeshBuf.Hash1(i * 2.11 + 7.3);
                // Taking the square root of a lerp between the squared radii spreads points evenly
                // by area across the ring. For example, rnd 0.5 gives sqrt((51.12 + 243.36) / 2) ≈
                // 12.13.
                float rr = Mathf.Sqrt(Mathf.Lerp(innerR * innerR, outerR * outerR, (float)rnd));
                float fade = Mathf.InverseLerp(innerR, innerR + ringW, rr);
                // A point is kept when its hash does not exceed fade². At rr 8.42 the fade is 0.5,
                // so the limit is 0.25; past 9.685 the fade is 1.
                if (MeshBuf.Hash1(i * 8.63 + 1.9) > fade * fade) continue; // 제곱 페이드 곡선
                float a = (float)rndT * Mathf.PI * 2f;
                // Uniform scale runs from 0.85 at hash 0 to 1.30 at hash 1.
                float hs = 0.85f + (float)MeshBuf.Hash1(i * 3.71) * 0.45f;
                var pos = new Vector3(Mathf.Cos(a) * rr, GROUND_Y, Mathf.Sin(a) * rr);
                var rot = Quaternion.Euler(0f, (float)MeshBuf.Hash1(i * 5.29) * 360f, 0f);
                _envGrass[n] = Matrix4x4.TRS(pos, rot, new Vector3(hs, hs, hs));
                n++;
            }
            _envGrassCount = n;
            // The bounds are 52 by 8 by 52 around the origin, which covers the outer radius of
            // 15.6. Grass casts no shadows but does receive them.
            _envGrassRp = new RenderParams(matAsset) { shadowCastingMode = ShadowCastingMode.Off, receiveShadows = true, layer = 30,
                worldBounds = new Bounds(Vector3.zero, new Vector3(52f, 8f, 52f)) };
            _envGrassOk = true;
        }

        /// <summary>인게임 가지나무 3종(들녘 색상)을 고리 바깥에 인스턴싱 배치. 그림자 켬.</summary>
        private void BuildGameTrees()
        {
            // If the shader is missing, _envTreeOk stays false and no trees are drawn.
            Shader shader = Shader.Find("FenleZo/Leafy");
            if (shader == null) { Debug.LogWarning("[Builder3D] 셰이더 FenleZo/Leafy 없음 — 나무 없이 진행"); return; }
            _envLeafMat = new Material(shader) { name = "b3-leafy", hideFlags = HideFlags.DontSave };
            _envLeafMat.SetTexture("_LeafTex", LeafTexture.Get());
            _envLeafMat.SetFloat("_Cutoff", 0.35f);
            _envLeafMat.SetFloat("_AlbedoMul", 0.50f);
            LPTreeColors tc = PropPalette.TreeColorsFor(BiomeType.Meadow);
            int[] kinds = { 0, 1, 2 }; // 3종만, 색 팔레트는 들녘 그대로.
            _envTreeMesh = new Mesh[kinds.Length];
            _envTreeBatch = new InstBatch<TreeInstance>[kinds.Length];
            for (int k = 0; k < kinds.Length; k++)
            {
                _envTreeMesh[k] = LeafyTreeMesh.Build(in tc,
                    PropPalette.TreeShapeSeed(kinds[k], BiomeType.Meadow),
                    PropPalette.IsConifer(BiomeType.Meadow, kinds[k]),
                    PropPalette.LeafHexOverride(kinds[k], in tc),
                    1f, "b3-tree" + k, false);
                // Each batch follows the same order: Begin here, Add in the loop below, then
                // Upload once all trees are added.
                _envTreeBatch[k] = new InstBatch<TreeInstance>(64, 32, "_RF_TreeBuf");
                _envTreeBatch[k].Begin();
            }
            // There are 30 trees, at radius 11.44 + hash × 11.44, which is 11.44 to 22.88. Index i
            // % 3 spreads them round-robin, 10 per kind.
            for (int i = 0; i < 30; i++)
            {
                double rr = MeshBuf.Hash1(i * 7.91 + 4.4);
                double salt = MeshBuf.Hash1(i * 3.53 + 1.9);
                float rad = 11.44f + (float)rr * 11.44f;
                float a = (float)salt * Mathf.PI * 2f;
                TreeInstance inst = new TreeInstance
                {
                    Pos = new Vector3(Mathf.Cos(a) * rad, GROUND_Y, Mathf.Sin(a) * rad),
                    Yaw = (float)MeshBuf.Hash1(i * 2.17) * Mathf.PI * 2f,
                    Scale = 0.85f + (float)MeshBuf.Hash1(i * 2.63) * 0.30f,
                    Color = new Vector3(1f, 1f, 1f),
                };
                _envTreeBatch[i % _envTreeBatch.Length].Add(in inst);
            }
            for (int k = 0; k < _envTreeBatch.Length; k++) _envTreeBatch[k].Upload();
            // The bounds are 40 high so tall canopies still fit; the half-width of 26 covers the
            // farthest tree at 22.88.
            _envTreeRp = new RenderParams(_envLeafMat) { shadowCastingMode = ShadowCastingMode.On, receiveShadows = true, layer = 30,
                worldBounds = new Bounds(Vector3.zero, new Vector3(52f, 40f, 52f)) };
            _envTreeOk = true;
        }

        /// <summary>
        /// Nothing built by BuildGameGrass or BuildGameTrees is drawn on its own, so this must run
        /// every frame. Grass is drawn in chunks of at most 1023; for 4000 instances, the offsets
        /// are 0, 1023, 2046 and 3069, and the last chunk has 931.
        /// </summary>
        private void DrawGameEnv()
        {
            if (_envGrassOk)
                for (int o = 0; o < _envGrassCount; o += 1023)
                    Graphics.RenderMeshInstanced(in _envGrassRp, _envGrassMesh, 0, _envGrass, Mathf.Min(1023, _envGrassCount - o), o);
            if (_envTreeOk)
                for (int k = 0; k < _envTreeBatch.Length; k++)
                {
                    // Kinds with no instances, or whose mesh failed to build, are skipped.
                    if (_envTreeBatch[k].Count == 0 || _envTreeMesh[k] == null) continue;
                    // One RenderParams is shared by all tree kinds, so its matProps is swapped to
                    // each batch's property block before that kind is drawn.
                    _envTreeRp.matProps = _envTreeBatch[k].Props;
                    Graphics.RenderMeshPrimitives(in _envTreeRp, _envTreeMesh[k], 0, _envTreeBatch[k].Count);
                }
        }

        /// <summary>정적 장식 메시 오브젝트 공용.</summary>
        private void AddDecoMesh(string name, MeshBuf buf, bool cast)
        {
            // An empty buffer creates no object. The mesh sits at GROUND_Y and uses the ground
            // material when there is one, otherwise _matOpaque.
            if (buf.VertCount == 0) return;
            var go = new GameObject(name);
            go.transform.SetParent(_root, false);
            go.transform.localPosition = new Vector3(0f, GROUND_Y, 0f);
            Mesh mesh = buf.ToMesh(null, true, true);
            mesh.hideFlags = HideFlags.DontSave;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _matGround != null ? _matGround : _matOpaque;
            mr.shadowCastingMode = cast ? ShadowCastingMode.On : ShadowCastingMode.Off;
            mr.receiveShadows = true;
        }

        /// <summary>뭉게구름 14개 — 구 3~5개를 납작하게 뭉쳐 돔 자식으로(돔과 함께 이동).</summary>
        private void BuildClouds()
        {
            // Clouds are in the dome's local units, so with scale 60 a distance of 0.55–0.77 means
            // 33–46.2 units out, and a height of 0.22–0.52 means 13.2–31.2 units up.
            if (_skyTr == null) return;
            var all = new MeshBuf();
            all.EnsureColor();
            for (int i = 0; i < 14; i++)
            {
                double rr = MeshBuf.Hash1(i * 9.13 + 3.1);
                double rd = MeshBuf.Hash1(i * 6.47 + 8.9);
                float ang = (float)rr * Mathf.PI * 2f;
                float dist = Mathf.Lerp(0.55f, 0.77f, (float)rd);
                float height = Mathf.Lerp(0.22f, 0.52f, (float)MeshBuf.Hash1(i * 4.01));
                // Puff count is 3 plus the truncated value of hash × 3.
                int count = 3 + (int)(MeshBuf.Hash1(i * 5.77) * 3.0);
                float cx = Mathf.Cos(ang) * dist, cz = Mathf.Sin(ang) * dist;
                for (int b = 0; b < count; b++)
                {
                    double rb = MeshBuf.Hash1(i * 3.19 + b * 7.3);
                    var p = PrimGeo.Sphere(Mathf.Lerp(0.045f, 0.090f, (float)rb), 6, 4, 0, Math.PI * 2.0, 0, Math.PI);
                    // Each puff is stretched 1.4 in x and squashed to 0.62 in y. It is offset up
                    // to ±0.08 sideways and ±0.015 vertically from the cloud centre.
                    p = p.Scale(1.4, 0.62, 1.0).Translate(cx + (float)(rb - 0.5) * 0.16f, height + (float)(MeshBuf.Hash1(i + b * 2.7) - 0.5) * 0.03f, cz + (float)(MeshBuf.Hash1(i * 1.7 + b) - 0.5) * 0.16f);
                    p.Flat().BakeFacePalette(new int[] { 0xFDFBF6, 0xF1F0EC }, i * 2.9 + b, 0.03); // 2톤 흰색
                    all.Merge(p);
                }
            }
            var go = new GameObject("clouds");
            // Parented to the dome, the clouds take its scale and move with the camera together
            // with it.
            go.transform.SetParent(_skyTr, false);
            Mesh mesh = all.ToMesh(null, false, true);
            mesh.hideFlags = HideFlags.DontSave;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _matGround != null ? _matGround : _matOpaque;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        /// <summary>포스트 볼륨 — 톤매핑 Neutral·색보정(노출 0.05·포화 +3·대비 -2)·블룸(임계 1.05·강도 0.30·산란 0.7)·비네트 0.08·DOF(Bokeh).</summary>
        private void BuildPostVolume()
        {
            // The volume is global with priority 100, so it wins over any lower-priority volume.
            // Each parameter needs overrideState = true, or the profile leaves it at its default.
            var go = new GameObject("post");
            go.transform.SetParent(_root, false);
            _volume = go.AddComponent<Volume>();
            _volume.isGlobal = true;
            _volume.priority = 100f;
            _volume.weight = 1f;
            _volProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            _volProfile.name = "b3-post";
            // The profile is created at runtime with HideAndDontSave, so it is not saved or shown
            // in the hierarchy.
            _volProfile.hideFlags = HideFlags.HideAndDontSave;
            _volume.sharedProfile = _volProfile;
            var toe = _volProfile.Add<Tonemapping>(true);
            toe.mode.overrideState = true;
            toe.mode.value = TonemappingMode.Neutral;
            var luts = _volProfile.Add<ColorAdjustments>(true);
            luts.postExposure.overrideState = true;
            luts.postExposure.value = 0.05f;
            luts.saturation.overrideState = true;
            luts.saturation.value = 3f;
            luts.contrast.overrideState = true;
            luts.contrast.value = -2f;
            var bloom = _volProfile.Add<Bloom>(true);
            bloom.threshold.overrideState = true;
            bloom.threshold.value = 1.05f;
            bloom.intensity.overrideState = true;
            bloom.intensity.value = 0.30f;
            bloom.scatter.overrideState = true;
            bloom.scatter.value = 0.7f;
            bloom.clamp.overrideState = true;
            bloom.clamp.value = 8f;
            var vig = _volProfile.Add<Vignette>(true);
            vig.intensity.overrideState = true;
            vig.intensity.value = 0.08f;
            vig.smoothness.overrideState = true;
            vig.smoothness.value = 0.8f;
            // _dof is kept so UpdateSkyDome can change focusDistance each frame; the 8 set below
            // is only the starting value.
            _dof = _volProfile.Add<DepthOfField>(true);
            _dof.mode.overrideState = true;
            _dof.mode.value = DepthOfFieldMode.Bokeh;
            _dof.focusDistance.overrideState = true;
            _dof.focusDistance.value = 8f;
            _dof.aperture.overrideState = true;
            _dof.aperture.value = 16f;
            _dof.focalLength.overrideState = true;
            _dof.focalLength.value = 28f;
            _dof.bladeCount.overrideState = true;
            _dof.bladeCount.value = 5;
        }

        /// <summary>하늘돔 색 — 밤이면 고정 밤색, 아니면 daylight로 두 색 사이 보간.</summary>
        private void ApplySkyColors(float daylight, bool night)
        {
            // Without the sky material this does nothing. Color.Lerp clamps daylight to 0–1, and
            // in night mode daylight is ignored.
            if (_matSky == null) return;
            Color top, hor, bel;
            if (night)
            {
                top = Lin(0x4A5A7D);
                hor = Lin(0x6B7BA3);
                bel = Lin(0x2F3B55);
            }
            else
            {
                top = Color.Lerp(Lin(0xC9D5E4), Lin(0xBDD2E6), daylight);
                hor = Color.Lerp(Lin(0xF9E6CD), Lin(0xFDF3E2), daylight);
                bel = Color.Lerp(Lin(0xD8CDB8), Lin(0xEAE2D2), daylight);
            }
            _matSky.SetVector(ID_SKY_TOP, top);
            _matSky.SetVector(ID_SKY_HOR, hor);
            _matSky.SetVector(ID_SKY_BEL, bel);
            _matSky.SetFloat(ID_SKY_FALL, 0.62f);
        }

        /// <summary>땅 — 중앙 원판에서 바깥 들판까지 동심 고리 5개, 꼭짓점 색으로 칠함.</summary>
        private void BuildGround()
        {
            // The rings are listed from the inside out, and each band is triangulated toward the
            // next ring. The ring and tone arrays line up by index, so vertex colours blend across
            // each band.
            var g = new MeshBuf();
            g.EnsureColor();
            Color center = MeshBuf.HexLin(0xF3E8D3);
            Color baseInner = Color.Lerp(GrassRoot.PaletteMid, GrassRoot.PaletteHigh, 0.55f); // 잔디 색
            Color baseArea = Color.Lerp(baseInner, MeshBuf.HexLin(0xDFE7D8), 0.55f); // 바깥 들판 색
            float[] rings = { 5.33f, PAD_R, 9.425f, 16.12f, GROUND_R };
            Color[] tone = { center, center, Color.Lerp(center, baseInner, 0.75f), baseInner, baseArea };
            int origin = g.Vert(0, 0, 0);
            g.C[origin] = center;
            var rim = new int[rings.Length][];
            for (int k = 0; k < rings.Length; k++)
            {
                rim[k] = new int[96];
                for (int j = 0; j < 96; j++)
                {
                    float ang = (float)j / 96 * Mathf.PI * 2f;
                    // Only rings 2 and 3 are jittered, by a factor of 0.95–1.05. The first two
                    // rings and the outer rim stay perfect circles.
                    float j2 = (k >= 2 && k < rings.Length - 1) ? 1f + ((float)(MeshBuf.Hash1(j * 0.37 + k * 7.1) - 0.5) * 0.10f) : 1f;    // 중간 고리 가장자리만 약간 흔들림
                    int vi = g.Vert(Mathf.Cos(ang) * rings[k] * j2, 0f, Mathf.Sin(ang) * rings[k] * j2);
                    g.C[vi] = tone[k];
                    rim[k][j] = vi;
                }
            }
            for (int j = 0; j < 96; j++)
            {
                // A fan joins the centre vertex to ring 0. Each band between rings k and k+1 is
                // then filled as a quad of two triangles per segment, and (j + 1) % 96 wraps the
                // last segment back to the first.
                g.Tri(origin, rim[0][(j + 1) % 96], rim[0][j]);
                for (int k = 0; k + 1 < rings.Length; k++)
                {
                    g.Tri(rim[k][j], rim[k + 1][(j + 1) % 96], rim[k + 1][j]);
                    g.Tri(rim[k][j], rim[k][(j + 1) % 96], rim[k + 1][(j + 1) % 96]);
                }
            }
            var go = new GameObject("ground");
            go.transform.SetParent(_root, false);
            go.transform.localPosition = new Vector3(0f, GROUND_Y, 0f);
            Mesh mesh = g.ToMesh(null, false, true);
            mesh.hideFlags = HideFlags.DontSave;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // The ground material is copied from _matOpaque, so _matOpaque must already exist when
            // BuildStage runs.
            _matGround = new Material(_matOpaque) { name = "b3-ground", hideFlags = HideFlags.DontSave };
            mr.sharedMaterial = _matGround;
            // The shared _mpb is first loaded from this renderer. Base colour white and emission
            // black at intensity 0 then apply to this renderer only.
            mr.GetPropertyBlock(_mpb);
            _mpb.SetColor(ID_BASE, Color.white);
            _mpb.SetColor(ID_EMIS, Color.black);
            _mpb.SetFloat(ID_EMISI, 0f);
            mr.SetPropertyBlock(_mpb);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = true;
        }

        // ── 바닥 그리드(BuilderGizmo 셰이더 opacity로 반투명) ──

        private void BuildGrid(float size, int div)
        {
            // Each grid line is a flat quad 2 × 0.008 = 0.016 wide, built once along x and once
            // along z, with 4 vertices and 2 triangles per quad.
            var b = new MeshBuf();
            float h = size * 0.5f;
            float step = size / div;
            float t = 0.008f;
            for (int i = 0; i <= div; i++)
            {
                float v = -h + step * i;
                int a = b.Vert(-h, 0, v - t), bb = b.Vert(h, 0, v - t), c = b.Vert(h, 0, v + t), d = b.Vert(-h, 0, v + t);
                b.Tri(a, bb, c);
                b.Tri(a, c, d);
                int a2 = b.Vert(v - t, 0, -h), b2 = b.Vert(v - t, 0, h), c2 = b.Vert(v + t, 0, h), d2 = b.Vert(v + t, 0, -h);
                b.Tri(a2, b2, c2);
                b.Tri(a2, c2, d2);
            }
            var go = new GameObject("grid");
            go.transform.SetParent(_root, false);
            // The grid is lowered by 0.003, so it sits just under y = 0.
            go.transform.localPosition = new Vector3(0, -0.003f, 0);
            var mf = go.AddComponent<MeshFilter>();
            Mesh mesh = b.ToMesh(null, false, true);
            mesh.hideFlags = HideFlags.DontSave;
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _lineMat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        // ── X/Y/Z 축 화살표(BuilderGizmo 셰이더 — 오브젝트별 색은 셰이더 프로퍼티로) ──

        private void AddAxisArrow(Vector3 dir, int hex)
        {
            // The shaft is 0.624 long and moved up by half of that, so it spans 0 to 0.624. The
            // cone offset of 0.712 is 0.624 plus half of the cone's 0.176 length, the same
            // half-length shift.
            var b = PrimGeo.Cylinder(0.02, 0.02, 0.624f, 6, false, 0, Math.PI * 2.0).Translate(0, 0.312f, 0);
            b.Merge(PrimGeo.Cone(0.055, 0.176f, 8).Translate(0, 0.712f, 0));
            var go = new GameObject("axis");
            go.transform.SetParent(_root, false);
            // The arrow is built along +Y and then turned to point along dir.
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, dir);
            var mf = go.AddComponent<MeshFilter>();
            Mesh mesh = b.ToMesh(null, true, true);
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Each arrow gets its own copy of _lineMat, so its colour and full opacity do not
            // change the grid's material.
            var mt = new Material(_lineMat) { hideFlags = HideFlags.DontSave };
            mt.SetColor("_Color", Lin(hex));
            mt.SetFloat("_Opacity", 1f);
            mr.sharedMaterial = mt;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }
    }
}

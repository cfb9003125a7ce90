/*
 * Editing actions for the 3D builder, all working on the shared part list _meshes, the selection
 * (_selSet together with _selList) and ids from NextId. Sun and ambient light are set from an hour
 * or from azimuth and elevation, and ApplySun then places the light. Mirror pairs point at each
 * other through MirrorId and are kept as reflections across the x = 0 plane. Copy, paste,
 * drag-duplicate and delete create or remove PartViews, rewrite parent and motor links by id, and
 * most of them end with RefreshBom, RebuildJoints and PushHistory. Wire drawing turns a dragged
 * polyline into a wiretube part whose Path is stored relative to the part, and point editing keeps
 * one handle per Path index. Motor preview records every pose so that stopping it can put each
 * part back.
 */
using System;
using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.UI;
using FenleZo.UI.Builder3D;
using UnityEngine;
using UnityEngine.Rendering;
using DVec3 = Unity.Mathematics.double3;

namespace FenleZo.Render.Builder3D
{
    /// <summary>
    /// 3D 빌더: 태양·환경광, 대칭(데칼코마니), 복사/잘라내기/붙여넣기, 복제/삭제,
    /// 철사 그리기·점 편집, 모터 미리보기.
    /// </summary>
    public sealed partial class Builder3DEditor : IBuilder3DHost, IUIWindow
    {
        /// <summary>
        /// Builds a fixed-size figure from six boxes and parents it to _root at x = -1.35, beside
        /// the model area. Two boxes are centered on x, and two pairs are mirrored at x ±0.20 and
        /// ±0.08.
        /// </summary>
        private void AddPlayerSilhouette()
        {
            MeshBuf sil = new MeshBuf();
            sil.Merge(PrimGeo.Box(0.30, 0.44, 0.20).Translate(0.0, 0.62 + 0.46, 0.0));
            sil.Merge(PrimGeo.Box(0.20, 0.22, 0.20).Translate(0.0, 1.41, 0.0));
            sil.Merge(PrimGeo.Box(0.09, 0.42, 0.09).Translate(-0.20, 1.05, 0.0));
            sil.Merge(PrimGeo.Box(0.09, 0.42, 0.09).Translate(0.20, 1.05, 0.0));
            sil.Merge(PrimGeo.Box(0.11, 0.50, 0.11).Translate(-0.08, 0.375, 0.0));
            sil.Merge(PrimGeo.Box(0.11, 0.50, 0.11).Translate(0.08, 0.375, 0.0));
            GameObject go = new GameObject("silhouette");
            go.transform.SetParent(_root, false);
            go.transform.position = new Vector3(-1.35f, 0f, 0f);
            // Vertex colors are baked to white so the visible tint comes only from the property
            // block below. The block colors this renderer without changing the shared _matOpaque.
            sil.BakeColor(0xFFFFFF);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = sil.ToMesh();
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _matOpaque;
            mr.GetPropertyBlock(_mpb);
            _mpb.SetColor(ID_BASE, Lin(0xCFD6E2));
            _mpb.SetColor(ID_EMIS, Color.black);
            _mpb.SetFloat(ID_EMISI, 0f);
            mr.SetPropertyBlock(_mpb);
            mr.shadowCastingMode = ShadowCastingMode.On;
            mr.receiveShadows = true;
        }
        /// <summary>
        /// Places the directional light on a 12-unit arc. _sunElev, as a fraction of 90 degrees
        /// clamped to at least 0.05, sets height and radius, and _sunAzi turns it around y. For
        /// _sunElev 0.5 the angle is 45 degrees, so height is sin45*12+1.5 ≈ 9.99 and the
        /// horizontal radius ≈ 8.49. The light then aims at (0, 0.6, 0). Nothing happens while _sun
        /// is null.
        /// </summary>
        private void ApplySun()
        {
            if (_sun == null) return;
            float el = Mathf.Clamp(_sunElev, 0.05f, 1f) * Mathf.Deg2Rad * 90f;
            float h = Mathf.Sin(el) * 12f + 1.5f, r = Mathf.Cos(el) * 12f;
            Vector3 p = new Vector3(Mathf.Cos(_sunAzi) * r, h, Mathf.Sin(_sunAzi) * r);
            _sun.transform.position = p;
            _sun.transform.rotation = Quaternion.LookRotation((new Vector3(0f, 0.6f, 0f) - p).normalized);
        }

        /// <summary>씬 ambient를 빌더 진입 시점 값으로 복구.</summary>
        private void RestoreAmbient()
        {
            // The saved flag is cleared after restoring, so a second call leaves RenderSettings
            // untouched.
            if (!_ambientSaved) return;
            RenderSettings.ambientMode = _prevAmbientMode;
            RenderSettings.ambientLight = _prevAmbient;
            _ambientSaved = false;
        }
        // SketchUp 그림자 상자에 대응: 방위각 / 고도각(0°=수평, 90°=정상).
        public void SetSun(float aziDeg, float elevDeg)
        {
            _sunAzi = aziDeg * Mathf.Deg2Rad;
            _sunElev = elevDeg / 90f; // ApplySun의 el 수식이 elev/90으로 복원한다
            // Example: SetSun(180, 45) stores π radians and 0.5. Elevations below 4.5 degrees end
            // up at ApplySun's 0.05 clamp.
            ApplySun();
        }

        /// <summary>
        /// 태양을 24시간 궤도로 — hour 6=일출/12=정오/18=일몰, 0~6/18~24=밤.
        /// 태양 색·세기와 환경광(하늘/수평/지면)을 고도에 맞춰 갱신하고 하늘색을 적용한다.
        /// </summary>
        public void SetSunHour(float hour)
        {
            // Wraps any hour into [0, 24) before everything else is derived from it: -1 becomes 23
            // and 25 becomes 1.
            SunHour = Mathf.Repeat(hour, 24f);
            float h = SunHour;
            float tNoon = Mathf.Clamp01((h - 6f) / 12f); // 0=일출 0.5=정오 1=일몰
            bool day = h >= 6f && h <= 18f;
            // Example for hour 9: tNoon is 0.25, arc is sin(0.25π) ≈ 0.707, azimuth is 90+45 = 135
            // degrees, and _sunElev is Lerp(0.06, 1, 0.707) ≈ 0.725. At night arc is 0, so
            // elevation stays at the 0.06 floor while the azimuth keeps moving: hour 3 gives 45
            // degrees and hour 21 gives 315 degrees.
            float arc = day ? Mathf.Sin(tNoon * Mathf.PI) : 0f; // 0~1 고도 팩터
            float az = day ? 90f + 180f * tNoon                 // 일출(90°)→일몰(270°)
                : (h < 6f ? 90f - 180f * ((6f - h) / 12f)       // 자정(0°)→일출(90°)
                    : 270f + 180f * ((h - 18f) / 12f));         // 일몰(270°)→자정(360°)
            _sunElev = Mathf.Lerp(0.06f, 1f, arc);
            _sunAzi = az * Mathf.Deg2Rad;
            if (_sun != null)
            {
                // warm is squared, so the hue stays near the dawn color for most of the day and
                // moves toward the gold color mainly as arc nears 0 at sunrise and sunset.
                float warm = 1f - arc;                          // 저녁일수록 주황빛
                Color cDawn = Lin(0xFFF4E2), cGold = Lin(0xFFB469), cNight = Lin(0x8FA6D8);
                Color hue = Color.Lerp(cDawn, cGold, warm * warm);
                _sun.color = day ? hue : cNight;
                _sun.intensity = day ? Mathf.Lerp(0.35f, 0.95f, arc) : 0.14f;
            }
            // Ambient strength follows arc by day (0.26 to 0.40) and is fixed at 0.16 at night.
            // The equator and ground colors get 88% and 80% of it.
            float amb = day ? Mathf.Lerp(0.26f, 0.40f, arc) : 0.16f;
            RenderSettings.ambientSkyColor = Lin(day ? 0xFFF7EA : 0x9FB4D6) * amb;
            RenderSettings.ambientEquatorColor = Lin(day ? 0xE8EEF7 : 0x8C9CBA) * (amb * 0.88f);
            RenderSettings.ambientGroundColor = Lin(day ? 0xDCD4C6 : 0x7A86A0) * (amb * 0.8f);
            // ApplySun comes last so the light is moved using the _sunElev and _sunAzi just
            // computed.
            ApplySkyColors(day ? arc : 0f, !day);
            ApplySun();
        }

        /// <summary>
        /// dst를 src의 x축 대칭 위치·회전으로 옮긴다. 서로 다른 부재면 종류·크기·색도 맞춘다.
        /// </summary>
        private void ReflectInto(PartView dst, PartView src)
        {
            // A part at (1.2, 0.5, -3) is moved to (-1.2, 0.5, -3). Its rotation is mirrored to
            // match.
            Quaternion r = src.Tr.rotation;
            dst.Tr.position = new Vector3(-src.Tr.position.x, src.Tr.position.y, src.Tr.position.z);
            dst.Tr.rotation = new Quaternion(r.x, -r.y, -r.z, r.w); // x축 대칭의 쿼터니언
            if (!ReferenceEquals(dst, src))
            {
                // 수동 반사(FlipSelection: dst==src)는 위치·회전만 바꾼다.
                if (dst.Kind != src.Kind || !dst.Size.Equals(src.Size))
                {
                    dst.Kind = src.Kind;
                    dst.Size = src.Size;
                    // Kind and size are always copied, but only a dst without a Path gets its mesh
                    // rebuilt and its material reapplied here. The selected flag is passed so its
                    // highlight state is kept.
                    if (dst.Path == null)
                    {
                        RebuildPartMesh(dst);
                        ApplyPartMaterial(dst, _selSet.Contains(dst));
                    }
                }
                // Color is copied only when the source material is not mount and dst has no Path.
                if (dst.Col != src.Col && src.Mat != "mount" && dst.Path == null)
                {
                    dst.Col = src.Col;
                    ApplyPartMaterial(dst, _selSet.Contains(dst));
                }
            }
        }
        /// <summary>
        /// Linear search over _meshes. It returns null when no part has that id, and callers treat
        /// that as a broken mirror link.
        /// </summary>
        private PartView ByIdView(int id) => _meshes.Find(m => m.Id == id); // id→뷰(대칭 짝 조회)

        /// <summary>대칭 동기화: 편집된 쪽을 기준으로 짝을 반사로 덮어쓴다.</summary>
        private void SyncMirrors()
        {
            // done holds both ids of every pair already handled, so each pair is reflected once
            // per call, whichever member comes first in _meshes.
            var done = new HashSet<int>();
            for (int i = 0; i < _meshes.Count; i++)
            {
                PartView v = _meshes[i];
                if (!v.MirrorId.HasValue || done.Contains(v.Id)) continue;
                PartView o = ByIdView(v.MirrorId.Value);
                if (o == null) { v.MirrorId = null; continue; } // 끊긴 연결
                done.Add(v.Id);
                done.Add(v.MirrorId.Value);
                // 두 방향 충돌 방지: 선택된 쪽을 기준으로
                PartView src = _selSet.Contains(o) && !_selSet.Contains(v) ? o : v;
                // The partner o is the source only when o is selected and v is not. If both or
                // neither are selected, the member met first in _meshes is the source.
                ReflectInto(ReferenceEquals(src, v) ? o : v, src);
            }
        }

        /// <summary>대칭 신규 생성: 짝 스폰 + 연결 + 반사.</summary>
        private void MakeMirrorTwin(PartView primary)
        {
            // mount/와이어·이미 짝이 있는 부재는 면제
            if (primary.Mat == "mount" || primary.Kind == "wiretube" || primary.MirrorId.HasValue) return;
            // The twin copies kind, material, color and size and is linked both ways, so
            // ReflectInto finds nothing to change except the transform. The mesh is built before
            // reflecting because ReflectInto rebuilds only on a kind or size difference.
            int twinId = NextId();
            PartView tw = new PartView(_modelRoot, "part" + twinId)
            {
                Kind = primary.Kind, Mat = primary.Mat, Col = primary.Col, Size = primary.Size, Id = twinId,
                MirrorId = primary.Id,
            };
            RebuildPartMesh(tw);
            primary.MirrorId = twinId;
            ReflectInto(tw, primary);
            _meshes.Add(tw);
            ApplyPartMaterial(tw, false);
        }
        /// <summary>
        /// Reflects each selected part onto itself, so only position and rotation flip. Joints are
        /// rebuilt and a single history step covers the whole selection.
        /// </summary>
        public void FlipSelection()
        {
            if (_selSet.Count == 0) return;
            foreach (PartView v in _selSet) ReflectInto(v, v); // 선택 세트 반전(다중)
            RebuildJoints();
            PushHistory();
        }
        /// <summary>대칭(데칼코마니) 모드 유무.</summary>
        public bool MirrorOn => _mirror;
        /// <summary>
        /// Only flips the flag and refreshes the toolbar. Existing parts get no twins here; twins
        /// are made by MakeMirrorTwin.
        /// </summary>
        public void ToggleMirror()
        {
            _mirror = !_mirror;
            Flash(_mirror ? "거울(반전) 모드 ON — 배치·편집이 좌우 대칭(데칼코마니)" : "거울 모드 OFF");
            _panel?.RefreshToolbar();
        }
        /// <summary>드래그 시작 순간 선택 부재를 복제해 원위치에 두고, 그 복제가 끌려간다.</summary>
        private void DupForDrag()
        {
            var sel = new List<PartView>(); // 다중 드래그: 선택 전원을 복제해 함께 끈다
            // Mount parts are never duplicated, and a selection holding only mounts does nothing.
            foreach (PartView v in _selSet) if (v.Mat != "mount") sel.Add(v);
            if (sel.Count == 0) return;
            var map = new Dictionary<int, int>(sel.Count);
            var made = new List<PartView>(sel.Count);
            for (int s = 0; s < sel.Count; s++)
            {
                PartView src = sel[s];
                int id = NextId();
                // map records each old id and its new id so RemapIds can point copied parents and
                // motor links at the copies. Links to parts outside the selection keep their old
                // ids.
                map[src.Id] = id;
                var dup = new PartView(_modelRoot, "part" + id)
                {
                    Kind = src.Kind, Mat = src.Mat, Col = src.Col, Size = src.Size, Id = id,
                    Parent = src.Parent,
                    Path = src.Path != null ? new List<DVec3>(src.Path) : null, RoofBulge = src.RoofBulge,
                    Motor = CloneMotor(src.Motor)
                };
                RebuildPartMesh(dup);
                // Each copy starts exactly on its source. The copies become the selection at the
                // end, so the drag moves them while the originals stay where they were.
                dup.Tr.SetPositionAndRotation(src.Tr.position, src.Tr.rotation); // 제자리
                _meshes.Add(dup);
                made.Add(dup);
                ApplyPartMaterial(dup, false);
            }
            RemapIds(made, map); // 복제끼리의 부모·모터링크 id 재지정
            // Selection switches to the copies; no history step is pushed here.
            SelectMany(made, false);
        }
        /// <summary>
        /// Copies the link lists into new lists so edits to a duplicate's motor leave the source
        /// motor unchanged. A null Links becomes an empty list, while a null PistonLinks stays
        /// null.
        /// </summary>
        private static PartMotor CloneMotor(PartMotor m) => m == null ? null : new PartMotor
        {
            Speed = m.Speed, Axis = m.Axis, Yoyo = m.Yoyo, SwingDeg = m.SwingDeg,
            Links = new List<int>(m.Links ?? new List<int>()),
            PistonLinks = m.PistonLinks != null ? new List<int>(m.PistonLinks) : null,
        };
        /// <summary>
        /// Only ids found in idMap are replaced. With map {5→12, 7→13}, a copy whose Parent is 5
        /// gets 12, and a link to 9 stays 9.
        /// </summary>
        private static void RemapIds(List<PartView> list, Dictionary<int, int> idMap)
        {
            for (int i = 0; i < list.Count; i++)
            {
                PartView v = list[i];
                if (v.Parent.HasValue && idMap.TryGetValue(v.Parent.Value, out int np)) v.Parent = np;
                if (v.Motor != null)
                {
                    for (int k = 0; k < v.Motor.Links.Count; k++)
                        if (idMap.TryGetValue(v.Motor.Links[k], out int nl)) v.Motor.Links[k] = nl;
                    if (v.Motor.PistonLinks != null)
                        for (int k = 0; k < v.Motor.PistonLinks.Count; k++)
                            if (idMap.TryGetValue(v.Motor.PistonLinks[k], out int np2)) v.Motor.PistonLinks[k] = np2;
                }
            }
        }

        /// <summary>다중 선택 중심점 — 복사 기준점.</summary>
        private Vector3 SelCentroid()
        {
            // Returns the zero vector for an empty selection rather than dividing by zero.
            if (_selSet.Count == 0) return Vector3.zero;
            Vector3 sum = Vector3.zero;
            foreach (PartView v in _selSet) sum += v.Tr.position;
            // Plain average of positions: parts at x 0 and 2 give x 1, so their stored offsets
            // become -1 and +1.
            return sum / _selSet.Count;
        }

        /// <summary>선택(들)을 세션 클립보드에 복사 — 중심 기준 상대위치로 기억(Unity식 Ctrl+C).</summary>
        public void CopySel()
        {
            if (_selSet.Count == 0) return;
            // SyncSelList runs before _selList is read.
            SyncSelList();
            Vector3 c = SelCentroid();
            // Replaces any earlier clipboard. Each entry keeps a ToPart snapshot, its offset from
            // the centroid and its world rotation, so the group's layout survives the paste.
            _clip = new List<ClipEntry>(_selList.Count);
            for (int i = 0; i < _selList.Count; i++)
                _clip.Add(new ClipEntry
                {
                    P = _selList[i].ToPart(),
                    Rel = _selList[i].Tr.position - c,
                    Rot = _selList[i].Tr.rotation,
                });
            Flash($"복사됨 ({_selList.Count}개) — Ctrl+V로 붙여넣기");
        }

        /// <summary>Ctrl+X = 복사 후 삭제.</summary>
        public void CutSel()
        {
            // DeleteSelection also removes mirror twins of the cut parts, but only the selected
            // parts themselves were copied.
            if (_selSet.Count == 0) return;
            CopySel();
            DeleteSelection();
        }

        /// <summary>
        /// Ctrl+V: 클립보드의 부품들로 유령 미리보기 진입 — 좌클릭으로 배치, ESC=취소.
        /// 유령 부품은 _meshes에 넣지 않는다(판정·저장 오염 방지).
        /// </summary>
        public void StartPaste()
        {
            if (_clip == null) { Flash("먼저 복사(Ctrl+C)하세요"); return; }
            // Any earlier ghost is removed first so only one preview exists.
            CancelPaste();
            // The ghost root sits at _root's position when the children are placed. The children
            // then follow it when it is moved below.
            Transform root = new GameObject("paste-ghost").transform;
            root.SetParent(_root, false);
            for (int i = 0; i < _clip.Count; i++)
            {
                ClipEntry e = _clip[i];
                // Ghosts get Id 0 and live only under the ghost root, never in _meshes.
                var pv = new PartView(root, "ghost" + i)
                {
                    Kind = e.P.Kind, Mat = e.P.Mat, Col = e.P.Col, Size = e.P.S, Id = 0,
                    Path = e.P.Path, RoofBulge = e.P.RoofBulge ?? 0.0,
                };
                RebuildPartMesh(pv);
                pv.Tr.SetPositionAndRotation(root.position + e.Rel, e.Rot);
                // Each ghost is tinted with its part color or, if it has none, the pastel of its
                // material color, and casts no shadow.
                pv.Mr.sharedMaterial = _matGlass; // 반투명 고스트
                pv.Mr.GetPropertyBlock(_mpb);
                _mpb.SetColor(ID_BASE, e.P.Col.HasValue ? Lin(e.P.Col.Value) : Lin(Pastel(MatColor(e.P.Mat))));
                _mpb.SetColor(ID_EMIS, Color.black);
                _mpb.SetFloat(ID_EMISI, 0f);
                pv.Mr.SetPropertyBlock(_mpb);
                pv.Mr.shadowCastingMode = ShadowCastingMode.Off;
            }
            // Moving the root carries every ghost child to the orbit target on the ground.
            root.position = new Vector3(_orbitTarget.x, 0f, _orbitTarget.z); // 시작 위치: 조작 중심(땅)
            _pasteGhost = root;
            _pasteActive = true;
            Flash("붙여넣기: 좌클릭=배치 · ESC=취소");
        }

        private void CancelPaste()
        {
            _pasteActive = false;
            // With no ghost present, this only clears the flag.
            if (_pasteGhost != null) { UnityEngine.Object.Destroy(_pasteGhost.gameObject); _pasteGhost = null; }
        }

        private void PlacePaste(Vector2 screen)
        {
            if (_clip == null) { CancelPaste(); return; }
            // The anchor is the ground point under the cursor, or the orbit target at y 0 when
            // GroundPoint finds none. Every entry lands at the anchor plus its offset.
            Vector3 pos = GroundPoint(screen, out Vector3 g) ? g
                : new Vector3(_orbitTarget.x, 0f, _orbitTarget.z);
            var idMap = new Dictionary<int, int>(_clip.Count);
            var made = new List<PartView>(_clip.Count);
            for (int i = 0; i < _clip.Count; i++)
            {
                ClipEntry e = _clip[i];
                int id = NextId();
                // Entries without an id are not mapped, so links to them are not rewritten.
                if (e.P.Id.HasValue) idMap[e.P.Id.Value] = id; // 조인트·모터링크 보존
                var pv = new PartView(_modelRoot, "part" + id)
                {
                    Kind = e.P.Kind, Mat = e.P.Mat, Col = e.P.Col, Size = e.P.S, Id = id,
                    Parent = e.P.Parent, Path = e.P.Path != null ? new List<DVec3>(e.P.Path) : null, RoofBulge = e.P.RoofBulge ?? 0.0,
                    Motor = CloneMotor(e.P.Motor)
                };
                RebuildPartMesh(pv);
                pv.Tr.SetPositionAndRotation(pos + e.Rel, e.Rot);
                _meshes.Add(pv);
                made.Add(pv);
                ApplyPartMaterial(pv, false);
            }
            // Links are rewritten only after all copies exist, because a copy can point at one
            // created later in the loop.
            RemapIds(made, idMap);
            // The ghost is destroyed before the new parts are selected. _clip is kept, so
            // StartPaste can place the same group again.
            CancelPaste();
            SelectMany(made, false);
            RefreshBom();
            RebuildJoints();
            PushHistory();
            _panel?.RefreshHierarchy();
        }
        public void DeleteSelection()
        {
            if (_selSet.Count == 0) return;
            // The preview is stopped first so parts return to their recorded poses before any are
            // destroyed.
            StopMotorPreview();
            SyncSelList();
            // 대칭 짝도 함께 삭제(한쪽만 지우면 고아가 됨)
            for (int q = 0; q < _selList.Count; q++)
            {
                // Twins are added to _selSet while _selList is iterated, so the list being looped
                // over is not changed. The SyncSelList call afterwards brings the twins into
                // _selList.
                int? mid = _selList[q].MirrorId;
                if (!mid.HasValue) continue;
                PartView twin = ByIdView(mid.Value);
                if (twin != null) _selSet.Add(twin);
            }
            SyncSelList();
            var dels = new HashSet<int>(); // 다중 삭제 id (부모 링크·모터 링크 정리용)
            for (int i = 0; i < _selList.Count; i++) dels.Add(_selList[i].Id);
            // Parts are removed before link cleanup so the cleanup loop visits only survivors.
            for (int i = 0; i < _selList.Count; i++) { _meshes.Remove(_selList[i]); _selList[i].Destroy(); }
            for (int i = 0; i < _meshes.Count; i++)
            {
                PartView m = _meshes[i];
                // Surviving children of deleted parts lose their parent, and motor links to
                // deleted ids are dropped, so no remaining id refers to a removed part.
                if (m.Parent.HasValue && dels.Contains(m.Parent.Value)) m.Parent = null;
                if (m.Motor != null)
                {
                    m.Motor.Links.RemoveAll(id => dels.Contains(id));
                    m.Motor.PistonLinks?.RemoveAll(id => dels.Contains(id));
                }
            }
            _selSet.Clear();
            _selList.Clear();
            // Gizmo and _sel are cleared because nothing stays selected.
            _gizmo.Detach();
            _sel = null;
            RefreshBom();
            RebuildJoints();
            PushHistory();
            _panel?.RefreshHierarchy();
            _panel?.RefreshMotor(); // 남은 선택이 없으면 모터 패널 숨김
        }
        public void Duplicate()
        {
            // Works on the single primary selection _sel, not the whole set, and skips mounts.
            if (_sel == null) return;
            PartView src = _sel;
            if (src.Mat == "mount") return;
            int id = NextId();
            // Only kind, material, color and size are copied; the copy gets no Path, Parent,
            // RoofBulge, Motor or mirror link.
            PartView dup = new PartView(_modelRoot, "part" + id)
            {
                Kind = src.Kind, Mat = src.Mat, Col = src.Col, Size = src.Size, Id = id
            };
            RebuildPartMesh(dup);
            // The copy is offset by 0.4 on x and z from the source.
            dup.Tr.SetPositionAndRotation(src.Tr.position + new Vector3(0.4f, 0f, 0.4f), src.Tr.rotation);
            _meshes.Add(dup);
            ApplyPartMaterial(dup, false);
            Select(dup, false);
            RefreshBom();
            RebuildJoints();
            PushHistory();
        }

        /// <summary>철사 그리기: 드래그로 점을 찍어 철사 파이프를 만든다.</summary>
        public void StartWireDraw()
        {
            // Only switches into wire-draw mode. UpdateWirePreview and FinishWire then work on the
            // points held in _wirePts.
            _wireDraw = true;
            Select(null, false); // 빈 상자 선택 표시 방지
            Flash("철사 그리기: 캔버스에 드래그해서 그리고, ESC로 취소");
        }

        private void UpdateWirePreview()
        {
            // At least two points are needed. The earlier preview is destroyed before a new one is
            // built.
            if (_wirePts.Count < 2) return;
            ClearWirePreview();
            var buf = new MeshBuf();
            for (int i = 0; i + 1 < _wirePts.Count; i++)
            {
                Vector3 a = _wirePts[i], seg = _wirePts[i + 1] - a;
                float len = seg.magnitude;
                if (len < 1e-5f) continue; // 같은 위치 점 건너뜀
                // Each segment is a 0.02 by 0.02 box running from z 0 to z len, rotated from +Z
                // onto the segment direction and moved to the segment start. For example, points
                // (0,0,0) and (0,0,1) give a box centered at z 0.5.
                MeshBuf part = PrimGeo.Box(0.02, 0.02, len).Translate(0, 0, len * 0.5);
                Quaternion rot = Quaternion.FromToRotation(Vector3.forward, seg / len);
                for (int j = 0; j < part.V.Count; j++) part.V[j] = rot * part.V[j] + a;
                buf.Merge(part);
            }
            GameObject go = new GameObject("wire-preview");
            go.transform.SetParent(_root, false);
            go.AddComponent<MeshFilter>().sharedMesh = buf.ToMesh();
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            // Each rebuild makes a new material instance; ClearWirePreview destroys it.
            var mm = new Material(_lineMat) { hideFlags = HideFlags.DontSave };
            mm.SetColor("_Color", Lin(0xFFB84A));
            mm.SetFloat("_Opacity", 1f); // 진한 주황 실선
            mr.sharedMaterial = mm;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            _wirePreview = go.transform;
        }

        private void ClearWirePreview()
        {
            if (_wirePreview != null)
            {
                // The mesh and material are made per preview, so both are destroyed along with the
                // GameObject.
                UnityEngine.Object.Destroy(_wirePreview.GetComponent<MeshFilter>().sharedMesh);
                UnityEngine.Object.Destroy(_wirePreview.GetComponent<MeshRenderer>().sharedMaterial);
                UnityEngine.Object.Destroy(_wirePreview.gameObject);
                _wirePreview = null;
            }
        }

        /// <summary>
        /// 꼭짓점 정리(직선 근사): 시작-끝 직선에서 eps보다 벗어난 점만 남겨
        /// 단순화(Ramer-Douglas-Peucker).
        /// </summary>
        private static List<Vector3> SimplifyWire(List<Vector3> pts, float eps)
        {
            // Fewer than three points cannot be reduced. A new list is returned so the caller's
            // list stays separate.
            if (pts.Count < 3) return new List<Vector3>(pts);
            bool[] keep = new bool[pts.Count];
            keep[0] = keep[pts.Count - 1] = true;
            // Works through index ranges on an explicit stack instead of recursing; both endpoints
            // are always kept.
            var st = new Stack<(int a, int b)>();
            st.Push((0, pts.Count - 1));
            while (st.Count > 0)
            {
                var (a, b) = st.Pop();
                if (b - a < 2) continue;
                Vector3 seg = pts[b] - pts[a];
                float len = seg.magnitude, worst = 0f;
                int wi = -1;
                for (int i = a + 1; i < b; i++)
                {
                    Vector3 w = pts[i] - pts[a];
                    // Distance from the point to the line through a and b is |w × seg| / |seg|.
                    // When a and b coincide, distance from a is used instead.
                    float d = len < 1e-6f ? w.magnitude : Vector3.Cross(w, seg).magnitude / len;
                    if (d > worst) { worst = d; wi = i; }
                }
                // Example with eps 0.24: (0,0,0), (1,0.1,0), (2,0,0) gives worst 0.1, so the
                // middle point is dropped and only the ends remain. wi stays -1 when every
                // distance is 0, and that range is left as is.
                if (worst > eps && wi > 0) { keep[wi] = true; st.Push((a, wi)); st.Push((wi, b)); }
            }
            var outp = new List<Vector3>();
            for (int i = 0; i < pts.Count; i++) if (keep[i]) outp.Add(pts[i]);
            return outp;
        }

        /// <summary>철사 마무리: 월드 폴리라인 → 중심 기준 로컬 Path로 만들어 철사 파이프 부재 생성.
        /// 점 단순화로 손떨림을 정리.</summary>
        private void FinishWire()
        {
            ClearWirePreview();
            if (_wirePts.Count < 2) return;
            // Uses the same 0.24 tolerance as EnterWireEdit.
            var simp = SimplifyWire(_wirePts, 0.24f);
            Vector3 centroid = Vector3.zero;
            for (int i = 0; i < simp.Count; i++) centroid += simp[i];
            // simp has at least two points here, since the input had two or more and both ends are
            // always kept.
            centroid /= simp.Count;
            var path = new System.Collections.Generic.List<DVec3>(simp.Count);
            for (int i = 0; i < simp.Count; i++)
                path.Add(new DVec3(simp[i].x - centroid.x, simp[i].y - centroid.y, simp[i].z - centroid.z));
            int id = NextId();
            // Tube size is fixed at 0.10; the wire's shape comes from Path.
            var pv = new PartView(_modelRoot, "wire" + id)
            {
                Kind = "wiretube", Mat = "wire", Size = new DVec3(0.10, 0.10, 0.10), Path = path, Id = id,
            };
            RebuildPartMesh(pv);
            pv.Tr.position = centroid;
            _meshes.Add(pv);
            ApplyPartMaterial(pv, false);
            Select(pv, false);
            RefreshBom();
            PushHistory();
            _panel?.RefreshHierarchy();
        }

        // ═══ 철사 점 편집 모드 ═══

        private void EnterWireEdit(PartView pv)
        {
            ExitDetail(); // 다른 특수 모드와 배타
            Select(null, false);
            _wireEdit = pv;
            _wpSel = -1;
            // 점이 많은 기존 철사는 먼저 단순화
            if (pv.Path != null && pv.Path.Count > 6)
            {
                // Paths with more than six points are simplified in place, which permanently
                // changes the part's Path before editing starts.
                var wpts = new List<Vector3>(pv.Path.Count);
                for (int i = 0; i < pv.Path.Count; i++) wpts.Add(new Vector3((float)pv.Path[i].x, (float)pv.Path[i].y, (float)pv.Path[i].z));
                var simp = SimplifyWire(wpts, 0.24f);
                pv.Path.Clear();
                for (int i = 0; i < simp.Count; i++) pv.Path.Add(new DVec3(simp[i].x, simp[i].y, simp[i].z));
                RebuildPartMesh(pv);
            }
            // Builds one handle per Path point in the same index order, which SelectWirePoint and
            // OnWirePointDrag rely on.
            BuildWpHandles();
            Flash("철사 편집: 점 드래그=이동 · 선 클릭=점 추가 · Del=점 삭제 · 우클릭/ESC=종료");
        }

        private void ExitWireEdit()
        {
            // Point drags push no history themselves; a single step is recorded when the mode
            // ends.
            if (_wireEdit == null) return;
            ClearWpHandles();
            _wpSel = -1;
            _gizmo.Detach();
            _gizmo.SetPointMode(false);
            _wireEdit = null;
            PushHistory();
        }

        private void ClearWpHandles()
        {
            for (int i = 0; i < _wpHandles.Count; i++)
                if (_wpHandles[i] != null) UnityEngine.Object.Destroy(_wpHandles[i].gameObject);
            _wpHandles.Clear();
        }

        private void BuildWpHandles()
        {
            ClearWpHandles();
            if (_wireEdit == null || _wireEdit.Path == null) return;
            // All handles share one sphere mesh. Each handle gets its own material so its color
            // can change alone.
            var sphere = PrimGeo.Icosahedron(0.09, 1).ToMesh();
            sphere.hideFlags = HideFlags.DontSave;
            for (int i = 0; i < _wireEdit.Path.Count; i++)
            {
                var go = new GameObject("wp" + i);
                go.transform.SetParent(_root, false);
                go.AddComponent<MeshFilter>().sharedMesh = sphere;
                var mr = go.AddComponent<MeshRenderer>();
                var m = new Material(_lineMat) { hideFlags = HideFlags.DontSave };
                // _wpSel is -1 on entry, so all handles start with the unselected color.
                m.SetColor("_Color", Lin(i == _wpSel ? 0xFFD479 : 0x5BD4FF));
                m.SetFloat("_Opacity", 1f);
                mr.sharedMaterial = m;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                // Handles sit in world space, converted from the part-local Path point through the
                // part transform.
                go.transform.position = _wireEdit.Tr.TransformPoint(new Vector3(
                    (float)_wireEdit.Path[i].x, (float)_wireEdit.Path[i].y, (float)_wireEdit.Path[i].z));
                _wpHandles.Add(go.transform);
            }
        }

        /// <summary>점 핸들 레이캐스트(스피어 근사): 가장 가까운 히트 인덱스, -1=없음.</summary>
        private int PickWireHandle(Vector2 screen)
        {
            Ray ray = _cam.ScreenPointToRay(screen);
            int best = -1;
            float bestT = float.MaxValue;
            for (int i = 0; i < _wpHandles.Count; i++)
            {
                Vector3 c = _wpHandles[i].position;
                Vector3 oc = ray.origin - c;
                // Ray-sphere test with radius 0.11, slightly larger than the drawn 0.09 sphere. It
                // relies on ray.direction being unit length, which ScreenPointToRay provides.
                float b = Vector3.Dot(oc, ray.direction);
                float cc = Vector3.Dot(oc, oc) - 0.11f * 0.11f;
                float disc = b * b - cc;
                if (disc < 0f) continue;
                float t = -b - Mathf.Sqrt(disc);
                // If the near hit lies behind the ray origin, as when the camera is inside the
                // sphere, the far hit is used. The smallest non-negative t wins.
                if (t < 0f) t = -b + Mathf.Sqrt(disc);
                if (t >= 0f && t < bestT) { bestT = t; best = i; }
            }
            return best;
        }

        private void SelectWirePoint(int i)
        {
            _wpSel = i;
            for (int k = 0; k < _wpHandles.Count; k++)
                _wpHandles[k].GetComponent<MeshRenderer>().sharedMaterial
                    .SetColor("_Color", Lin(k == i ? 0xFFD479 : 0x5BD4FF));
            // -1 clears the pick and detaches the gizmo. Otherwise the gizmo is put in point mode
            // on _wpProxy at the handle's world position with identity rotation.
            if (i < 0) { _gizmo.Detach(); _gizmo.SetPointMode(false); return; }
            _wpProxy.Position = _wpHandles[i].position;
            _wpProxy.Rotation = Quaternion.identity;
            _gizmo.SetPointMode(true);
            _gizmo.Attach(_wpProxy, Vector3.one);
        }

        /// <summary>선택 점 드래그 → 핸들·경로 갱신 후 메시 재생성.</summary>
        private void OnWirePointDrag()
        {
            if (_wireEdit == null || _wpSel < 0) return;
            // The gizmo moves _wpProxy. Its world position is copied to the handle and converted
            // back to part-local space for Path.
            Vector3 world = _wpProxy.Position;
            _wpHandles[_wpSel].position = world;
            Vector3 local = _wireEdit.Tr.InverseTransformPoint(world);
            _wireEdit.Path[_wpSel] = new DVec3(local.x, local.y, local.z);
            RebuildPartMesh(_wireEdit);
        }

        /// <summary>선(선분) 클릭 → 가장 가까운 선분에 점 삽입.</summary>
        private void InsertWirePoint(Vector3 worldHit)
        {
            if (_wireEdit == null) return;
            var path = _wireEdit.Path;
            // The click is converted into part-local space so it can be compared with Path
            // directly.
            Vector3 p = _wireEdit.Tr.InverseTransformPoint(worldHit);
            int best = 0;
            float bestD = float.MaxValue;
            for (int i = 0; i + 1 < path.Count; i++)
            {
                Vector3 a = new Vector3((float)path[i].x, (float)path[i].y, (float)path[i].z);
                Vector3 b = new Vector3((float)path[i + 1].x, (float)path[i + 1].y, (float)path[i + 1].z);
                Vector3 ab = b - a;
                // Projects p onto segment ab and clamps it to the segment's ends. The Max guard
                // stops a zero-length segment from dividing by zero.
                float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                float d = Vector3.Distance(p, a + ab * t);
                if (d < bestD) { bestD = d; best = i; }
            }
            // Example: Path (0,0,0), (2,0,0), (2,0,2) and a click at (1,0,0.1). Segment 0 is 0.1
            // away, so the new point goes in at index 1. Handles are rebuilt because every later
            // index shifts by one.
            path.Insert(best + 1, new DVec3(p.x, p.y, p.z));
            RebuildPartMesh(_wireEdit);
            BuildWpHandles();
            SelectWirePoint(best + 1);
            PushHistory();
        }

        private void DeleteWirePoint()
        {
            if (_wireEdit == null || _wpSel < 0) return;
            // A wire keeps at least two points, so its last segment can't be removed.
            if (_wireEdit.Path.Count <= 2) { Flash("철사는 최소 2점이 필요합니다"); return; }
            _wireEdit.Path.RemoveAt(_wpSel);
            RebuildPartMesh(_wireEdit);
            BuildWpHandles();
            SelectWirePoint(-1);
            PushHistory();
        }

        // ═══ 스위치 모터 ═══

        private PartMotor PartMotorOf(PartView pv)
        {
            // Creates a default motor on first use (speed 0.5, axis 0, swing 90, no links). Links
            // is always non-null afterwards, so callers can add to it directly.
            if (pv.Motor == null) pv.Motor = new PartMotor
            {
                Speed = 0.5, Axis = 0, Yoyo = false, SwingDeg = 90, Links = new System.Collections.Generic.List<int>(),
            };
            if (pv.Motor.Links == null) pv.Motor.Links = new System.Collections.Generic.List<int>();
            return pv.Motor;
        }

        /// <summary>미리보기 진입: 원래 포즈를 저장하고 진행 0부터 재생한다.</summary>
        private void StartMotorPreview()
        {
            // Every part's world pose is recorded, keyed by its PartView, and preview time
            // restarts at 0.
            _previewBase.Clear();
            _previewT = 0.0;
            for (int i = 0; i < _meshes.Count; i++)
                _previewBase[_meshes[i]] = new PoseBase { P = _meshes[i].Tr.position, Q = _meshes[i].Tr.rotation };
            _motorPreview = true;
            _gizmo.Detach();
        }

        private void StopMotorPreview()
        {
            // Returns at once when no preview is running, so DeleteSelection can always call it.
            if (!_motorPreview) return;
            _motorPreview = false;
            // Writes back each recorded pose; parts absent from the record keep their current
            // pose.
            foreach (var kv in _previewBase) kv.Key.Tr.SetPositionAndRotation(kv.Value.P, kv.Value.Q);
            _previewBase.Clear();
        }
    }
}

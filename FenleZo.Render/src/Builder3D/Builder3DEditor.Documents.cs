/*
 * Runs the 3D blueprint editor's motor pose preview, its detail mode that cuts a part in two, and
 * its set of open document tabs with save, save-as, craft and load. The motor preview rebuilds a
 * parent tree from each motor's links and turns every linked part through its whole chain of
 * motors. A detail cut swaps one part for two pieces and moves children and motor links onto the
 * first piece. Each open document stores its parts, undo history and a saved content signature;
 * SyncActiveDoc must copy live state into the active document before any switch, close or tab
 * listing. A document counts as dirty when its current signature differs from the one recorded at
 * its last save or load.
 */
using System;
using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Data;
using FenleZo.UI;
using FenleZo.UI.Builder3D;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
namespace FenleZo.Render.Builder3D
{
    /// <summary>3D 설계도 편집기.</summary>
    public sealed partial class Builder3DEditor : IBuilder3DHost, IUIWindow
    {
        // ---------- 모터·관절 프리뷰 ----------

        /// <summary>motor 부품들을 연결선(motor.links → 대상 id) 트리로 프리뷰 포즈 회전 — 자식은 부모 회전을 상속해 어깨가 팔을 끌고,
        /// 피스톤으로 연결된 대상은 첫 관절의 회전을 받지 않고 위치만 따라간다.
        /// parent = 자신을 Links에 가진 부품(있으면 그 밑에 매달림 — 어깨→팔→발), 없으면 모델 루트에 직결.</summary>
        private void ApplyMotorPreview()
        {
            // Resets every previewed part to its base pose first, so this frame's rotations start
            // from that pose and do not stack on the last frame's.
            foreach (var kv in _previewBase)
                kv.Key.Tr.SetPositionAndRotation(kv.Value.P, kv.Value.Q);
            // Collects only parts that have motor data, use a motor-block material and have a base
            // pose; each entry keeps the pivot (base position) and the unit rotation axis.
            var mot = new List<(PartView pv, PartMotor m, Vector3 basePos, Vector3 ax)>();
            for (var i = 0; i < _meshes.Count; i++)
            {
                var pv = _meshes[i];
                if (pv.Motor == null || !Materials.IsMotorBlock(pv.Mat) || !_previewBase.TryGetValue(pv, out var bp)) continue;
                var av = MotorAxes.VecOf(pv.Motor.Axis);
                mot.Add((pv, pv.Motor, bp.P, new Vector3(av.x, av.y, av.z).normalized));
            }
            // With no motors, the reset above is the whole preview.
            var n = mot.Count;
            if (n == 0) return;
            var parent = new int[n];
            // Walks parent links from start to the root and returns [start, parent, grandparent,
            // …]; the visited set stops the walk on a loop such as A linking B while B links A.
            List<int> ChainOf(int start)
            {
                var seq = new List<int>();
                var vis = new HashSet<int>();
                for (var cur = start; cur != -1 && !vis.Contains(cur); cur = parent[cur])
                {
                    vis.Add(cur);
                    seq.Add(cur);
                }
                return seq;
            }
            for (var i = 0; i < n; i++) parent[i] = -1;
            // A motor's parent is the first motor (lowest index) whose Links contain its id;
            // motors that nobody links to keep -1 and are roots.
            for (var i = 0; i < n; i++)
            {
                var myId = mot[i].pv.Id;
                for (var j = 0; j < n; j++)
                    if (j != i && mot[j].m.Links.Contains(myId)) { parent[i] = j; break; }
            }
            // 종단 엔드이펙터가 부모 연쇄 전체를 상속 — 가장 깊은 연쇄의 모터가 대상을 움직인다
            var target = new Dictionary<int, (int ci, int depth, bool piston)>();
            // Chain length counts the motor itself, so a root motor has depth 1. When several
            // motors link the same target, the strict '>' keeps the deepest chain and, on a tie,
            // the earliest motor.
            for (var ci = 0; ci < n; ci++)
            {
                var depth = ChainOf(ci).Count;
                var m = mot[ci].m;
                for (var k = 0; k < m.Links.Count; k++)
                {
                    var tid = m.Links[k];
                    var piston = m.PistonLinks != null && m.PistonLinks.Contains(tid);
                    if (!target.TryGetValue(tid, out var prev) || depth > prev.depth) target[tid] = (ci, depth, piston);
                }
            }
            // Each target starts from its own base pose and is turned by its driving motor first,
            // then by each ancestor out to the root.
            foreach (var kv in target)
            {
                var tpv = ByIdView(kv.Key);
                if (tpv == null || !_previewBase.TryGetValue(tpv, out var tb)) continue;
                var pos = tb.P;
                var rot = tb.Q;
                var seq = ChainOf(kv.Value.ci);
                for (var k = 0; k < seq.Count; k++)
                {
                    var cm = mot[seq[k]];
                    // 57.29578 is 180/π, converting the motor angle from radians into the degrees
                    // that Quaternion.AngleAxis expects.
                    var ang = (float)FenleZo.Build.Parts.PartMotorAngle(cm.m, _previewT) * 57.29578f;
                    var q = Quaternion.AngleAxis(ang, cm.ax);
                    // Rotates the position about this motor's base pivot. Example: pivot (0,0,0),
                    // point (1,0,0), 90° about +Y gives (0,0,-1).
                    pos = cm.basePos + q * (pos - cm.basePos);
                    // For a piston link only the nearest motor's orientation is skipped; the
                    // target still moves with it, and outer motors in the chain still rotate it.
                    if (k == 0 && kv.Value.piston) continue;
                    rot = q * rot;
                }
                tpv.Tr.SetPositionAndRotation(pos, rot);
            }
        }

        // ---------- 상세편집(전용 모드) — 부품을 반복해서 정밀히 깎아 상세모델을 만든다 ----------

        private void RightClickNoDrag(Vector2 screen)
        {
            // Order matters: an open wire edit or detail mode is closed first, and only then does
            // a right click pick a new part.
            if (_wireEdit != null) { ExitWireEdit(); return; }   // 와이어 꼭지점 편집 → 밖으로
            if (_detail != null) { ExitDetail(); return; }       // 상세편집의 안전탈출구
            var pv = PickMeshAt(screen);
            if (pv == null) return;
            // Wire tubes go to wire vertex editing instead; EnterDetail would refuse them anyway.
            if (pv.Kind == "wiretube") { EnterWireEdit(pv); return; }   // 와이어는 상세편집 대상이 아님 — 열선 길이를 '편집'
            EnterDetail(pv);
        }

        private void EnterDetail(PartView pv)
        {
            // Fixed parts, mounts and wire tubes cannot be cut.
            if (IsFixed(pv) || pv.Mat == "mount" || pv.Kind == "wiretube")
            {
                Flash("이 오브젝트는 자를 수 없어요");
                return;
            }
            _detail = pv;
            Select(pv, false);
            _orbitTarget = pv.Tr.position;
            _orbitGoal = _orbitTarget;
            // Camera distance is 2.4 times the largest side, but at least 1.2. Example: size (0.5,
            // 2, 1) gives 4.8.
            var r = (float)Math.Max(pv.Size.x, Math.Max(pv.Size.y, pv.Size.z));
            var dist = Mathf.Max(1.2f, r * 2.4f);
            var dir = (_cam.transform.position - pv.Tr.position).normalized;
            // If the camera sits on the part's centre the direction is zero, so a fixed diagonal
            // is used instead.
            if (dir.sqrMagnitude < 0.0001f) dir = new Vector3(1, 0.7f, 1).normalized;
            _cam.transform.position = pv.Tr.position + dir * dist;     // 즉시 전환
            _camDistGoal = dist;
            var s = pv.Size;
            // On ties the comparison prefers x, then y. Example: size (1, 3, 3) picks axis 1 (y).
            _cutAxis = s.x >= s.y && s.x >= s.z ? 0 : s.y >= s.z ? 1 : 2;   // 가장 긴 축 — 마우스가 안 닿아도 안전한 초기값
            Flash("상세편집: 자르려는 면에 마우스=흰 점선 칼(면 따라 축 자동) / 클릭=자르기 · 우클릭·ESC=나가기");
        }

        private void ExitDetail()
        {
            _detail = null;
            ClearCutLine();
        }

        private void ClearCutLine()
        {
            if (_cutLine != null)
            {
                // DrawCutLine makes a new mesh and material on every call, so both are destroyed
                // here along with the object; destroying only the GameObject would leave them
                // alive.
                UnityEngine.Object.Destroy(_cutLine.GetComponent<MeshFilter>().sharedMesh);
                UnityEngine.Object.Destroy(_cutLine.GetComponent<MeshRenderer>().sharedMaterial);
                UnityEngine.Object.Destroy(_cutLine.gameObject);
                _cutLine = null;
            }
        }

        private void OnDetailMove(Vector2 screen)
        {
            var pv = _detail;
            if (pv == null) return;
            var ray = _cam.ScreenPointToRay(screen);
            // When the ray misses the part, the preview disappears and _cutAxis/_cutT keep their
            // last values.
            if (!RaycastBuf(pv, in ray, out var dist, true, _nrmOut)) { ClearCutLine(); return; }
            // Hit point in the part's local space, where the cut position along an axis is
            // measured from the centre.
            var local = pv.Tr.InverseTransformPoint(ray.origin + ray.direction * dist);
            // 면 따라 축 자동: 맞은 면의 법선 축을 찾고, 그 면 위의 두 축 중 더 긴 쪽으로 자른다
            var nrm = _nrmOut[0];
            float ax0 = Mathf.Abs(nrm.x), ay0 = Mathf.Abs(nrm.y), az0 = Mathf.Abs(nrm.z);
            // The largest absolute normal component gives the axis of the face that was hit.
            int target = ax0 >= ay0 && ax0 >= az0 ? 0 : ay0 >= az0 ? 1 : 2;
            int Ex = (target + 1) % 3, Ez = (target + 2) % 3;   // 맞은 면 위의 두 축
            var s = pv.Size;
            // Example: hitting the top face (normal along y) gives Ex = z and Ez = x. With size
            // (4, 1, 2), z (2) is less than x (4), so the cut runs along x.
            _cutAxis = Comp(in s, Ex) >= Comp(in s, Ez) ? Ex : Ez;
            _cutT = _cutAxis == 0 ? local.x : _cutAxis == 1 ? local.y : local.z;
            DrawCutLine();
        }

        private void DrawCutLine()
        {
            ClearCutLine();
            var pv = _detail;
            if (pv == null) return;
            var s = pv.Size;
            // a is the cut axis; u and v are the two axes that span the cutting plane.
            int a = _cutAxis, u = (a + 1) % 3, v = (a + 2) % 3;
            // The 0.02 margin on each half-side puts the outline just outside the part's faces so
            // it is not hidden inside the surface.
            var hu = (float)(Comp(in s, u) / 2.0 + 0.02);
            var hv = (float)(Comp(in s, v) / 2.0 + 0.02);
            var hN = (float)(Comp(in s, a) / 2.0);
            // Keeps the drawn plane within the part, as CutDetail also clamps the real cut.
            var t = Mathf.Clamp(_cutT, -hN, hN);     // 파트 범위 안으로
            Vector3 Corner(float cu, float cv)
            {
                var c = Vector3.zero;
                c[a] = t;
                c[u] = cu;
                c[v] = cv;
                return c;
            }
            // Corners are listed in order around the rectangle, so each corner plus the next one
            // (wrapping to the first) forms one edge.
            var corners = new[] { Corner(-hu, -hv), Corner(hu, -hv), Corner(hu, hv), Corner(-hu, hv) };
            var buf = new MeshBuf();
            for (var i = 0; i < 4; i++)
            {
                var p0 = corners[i];
                var seg = corners[(i + 1) % 4] - p0;
                var len = seg.magnitude;
                if (len < 1e-5f) continue;
                // A thin box from z = 0 to z = len is rotated from +Z onto the edge direction and
                // moved to the edge start, so it covers exactly that edge.
                var bar = PrimGeo.Box(0.012, 0.012, len).Translate(0, 0, len * 0.5);   // +Z 축 막대를 변 방향·시작점으로
                var q = Quaternion.FromToRotation(Vector3.forward, seg / len);
                for (var k = 0; k < bar.V.Count; k++) bar.V[k] = q * bar.V[k] + p0;
                buf.Merge(bar);
            }
            var go = new GameObject("cut-line");
            go.transform.SetParent(_root, false);
            // 파트 회전을 따라 — 절단면의 실제 기울기가 미리 보여야 함
            go.transform.SetPositionAndRotation(pv.Tr.position, pv.Tr.rotation);
            go.AddComponent<MeshFilter>().sharedMesh = buf.ToMesh(null, true, true);
            var r = go.AddComponent<MeshRenderer>();
            // 공유 오버레이 머티리얼을 복사해 흰색·불투명으로(원본 머티리얼 불변)
            var mat = new Material(_lineMat) { hideFlags = HideFlags.DontSave };
            mat.SetColor("_Color", Color.white);
            mat.SetFloat("_Opacity", 1f);
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            _cutLine = go.transform;
        }

        private void CutDetail()
        {
            var pv = _detail;
            if (pv == null) return;
            int a = _cutAxis;
            // Builds one piece covering [lo, hi] on the cut axis: the size on that axis becomes hi
            // − lo, and the centre moves to the interval midpoint, turned into world space by the
            // part's rotation. The new piece has no mirror partner.
            PartView Make(double lo, double hi)
            {
                var s = pv.Size;
                SetComp(ref s, a, hi - lo);
                var lo3 = Vector3.zero;
                lo3[a] = (float)((lo + hi) / 2);
                lo3 = pv.Tr.rotation * lo3;   // 로컬 절단 → 파트가 회전돼 있어도 정확히 (피벗은 중심 유지)
                var nid = NextId();
                var np = new PartView(_modelRoot, "part" + nid)
                {
                    Kind = pv.Kind,
                    Mat = pv.Mat,
                    Col = pv.Col,
                    Size = s,
                    Id = nid,
                    Parent = pv.Parent,
                    Hidden = pv.Hidden,
                    RoofBulge = pv.RoofBulge,
                    Path = pv.Path != null ? new List<double3>(pv.Path) : null,
                    Motor = CloneMotor(pv.Motor),   // 회전자 슬랩을 잘라도 피벗/축/범위 유지
                };
                RebuildPartMesh(np);
                np.Tr.SetPositionAndRotation(pv.Tr.position + lo3, pv.Tr.rotation);
                _meshes.Add(np);
                ApplyPartMaterial(np, false);
                return np;
            }
            var half = Comp(in pv.Size, a) / 2.0;
            // Keeps the cut at least 0.03 from each end. Example: size 2 on x, cursor at 0.5 →
            // pieces [-1, 0.5] (size 1.5, centre -0.25) and [0.5, 1] (size 0.5, centre 0.75).
            var cutP = Math.Max(-half + 0.03, Math.Min(half - 0.03, _cutT));
            PartView first = null;
            // The low-side piece is 'first'; children and motor links move onto it below.
            first = Make(-half, cutP);
            Make(cutP, half);
            var hadMirror = pv.MirrorId != null;
            // The uncut partner loses its mirror link, because the original id is about to
            // disappear.
            if (hadMirror)
            {
                var partner = ByIdView(pv.MirrorId.Value);
                if (partner != null) partner.MirrorId = null;   // 이 부품만 잘림, 짝은 온전
            }
            // Anything that pointed at the old id is moved to the first piece before the old part
            // is removed, so no parent or motor link is left pointing at a removed id.
            for (var i = 0; i < _meshes.Count; i++)
            {
                var m = _meshes[i];
                if (m.Parent.HasValue && m.Parent.Value == pv.Id) m.Parent = first.Id;   // 자식은 첫 조각에 매달린다
                // 모터 연결 대상도 첫 조각으로 옮긴다
                if (m.Motor != null)
                {
                    // Links and PistonLinks hold the same ids, so both lists are rewritten to keep
                    // piston targets matching.
                    if (m.Motor.Links != null) for (var li = 0; li < m.Motor.Links.Count; li++) if (m.Motor.Links[li] == pv.Id) m.Motor.Links[li] = first.Id;
                    if (m.Motor.PistonLinks != null) for (var pi = 0; pi < m.Motor.PistonLinks.Count; pi++) if (m.Motor.PistonLinks[pi] == pv.Id) m.Motor.PistonLinks[pi] = first.Id;
                }
            }
            // Detail mode ends before the original is removed so the cut preview is cleared. The
            // two pieces were appended after the original, so the second-to-last mesh is the low
            // piece.
            ExitDetail();
            RemovePartView(pv);
            _sel = null;
            Select(_meshes.Count >= 2 ? _meshes[_meshes.Count - 2] : null, false);
            ApplyVis();
            RefreshBom();
            RebuildJoints();
            // History is pushed only after all edits, so one undo step reverses the whole cut.
            PushHistory();
            _panel?.RefreshHierarchy();
            if (hadMirror) Flash("자른 조각은 거울 짝 연결이 풀립니다");
        }

        // ---------- 저장 go/no-go — 내용 시그니처: 되돌림(히스토리 단일 출처)이 더러움을 자연스럽게 판정 ----------

        private static string SigOf(List<Part> parts, string name, BlueprintKind kind, WeaponLineKind line, WeaponRole role, string buildingRole)
        {
            // One row per part: kind, position, size and rotation at two decimals, material,
            // colour, the wire path's point count, and motor axis, speed, yoyo and links. Changes
            // to any other field, or below the rounding, do not change the signature.
            var rows = new List<string>(parts.Count);
            for (var i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                var motor = p.Motor != null
                    ? ":m" + p.Motor.Axis + p.Motor.Speed + p.Motor.Yoyo + string.Join(".", p.Motor.Links ?? new List<int>())
                    : "";
                var wire = p.Path != null ? ":w" + p.Path.Count : "";
                rows.Add(p.Kind + "," + F2(p.P) + "," + F2(p.S) + "," + F2(p.Rot) + "," + p.Mat + "," + (p.Col.HasValue ? p.Col.Value.ToString() : "") + wire + motor);
            }
            // Rows are sorted so that reordering parts does not count as a change.
            rows.Sort(StringComparer.Ordinal);
            // Name and the kind, weapon line, weapon role and building role settings are part of
            // it too, so renaming or retyping marks the document dirty.
            return name + "/" + BlueprintKindUtil.ToKey(kind) + "/" + WeaponLineKindUtil.ToKey(line) + "/" + WeaponRoleUtil.ToKey(role) + "/" + buildingRole + "#" + string.Join("|", rows);
        }

        private static string F2(double3 v)
        {
            return v.x.ToString("F2") + "," + v.y.ToString("F2") + "," + v.z.ToString("F2");
        }

        private string LiveSig()
        {
            // Name is trimmed the same way as in SyncActiveDoc and Save, so stored and live
            // signatures compare equal.
            return SigOf(ToParts(), (_docName ?? "").Trim(), _docKind, _docLine, _docRole, _docBRole);
        }

        private void SyncActiveDoc()
        {
            // Copies live editor state into the active document record. The history list is a new
            // list that holds the same snapshot lists.
            var d = _docs.Find(x => x.Id == _activeDocId);
            if (d == null) return;
            d.Parts = ToParts();
            d.Hist = new List<List<Part>>(_history);
            d.HistIdx = _histIdx;
            d.SavedSig = _savedSig;
            d.Name = (_docName ?? "").Trim();
            d.Kind = _docKind;
            d.Line = _docLine;
            d.Role = _docRole;
            d.BRole = _docBRole;
            d.Orbs = new List<string>(_docOrbs);
        }

        private void LoadDoc(Doc d)
        {
            _activeDocId = d.Id;
            _docKind = d.Kind;
            _docLine = d.Line;
            _docRole = d.Role;
            _docBRole = d.BRole;
            _docOrbs.Clear();
            if (d.Orbs != null) _docOrbs.AddRange(d.Orbs);
            _docName = d.Name;
            _savedSig = d.SavedSig;
            // Parts are cloned so editing does not change the document's stored list until the
            // next sync.
            var parts = new List<Part>(d.Parts.Count);
            for (var i = 0; i < d.Parts.Count; i++) parts.Add(ClonePart(d.Parts[i]));
            ApplySnapshot(parts);
            // An empty history is not restored, so the previous history stays in place; callers
            // that open new documents reset it right after.
            if (d.Hist.Count > 0)
            {
                _history.Clear();
                _history.AddRange(d.Hist);
                _histIdx = d.HistIdx;
            }
            _panel?.RefreshStats();
            _panel?.RefreshTopBar();
        }

        private static Part ClonePart(Part p)
        {
            // Path and Motor get their own copies, so edits to the clone do not reach the source
            // part.
            return new Part
            {
                Kind = p.Kind,
                P = p.P,
                S = p.S,
                R = p.R,
                Mat = p.Mat,
                Col = p.Col,
                Id = p.Id,
                Parent = p.Parent,
                Hidden = p.Hidden,
                MirrorId = p.MirrorId,
                RoofBulge = p.RoofBulge,
                Path = p.Path != null ? new List<double3>(p.Path) : null,
                Motor = CloneMotor(p.Motor),
            };
        }

        // 작업중 설계도 탭 — 활성 문서와 다른 id로 즉시 전환
        public void SwitchDoc(int id)
        {
            if (id == _activeDocId) return;
            // The document being left is synced first so its edits and history survive the switch.
            SyncActiveDoc();
            var d = _docs.Find(x => x.Id == id);
            if (d == null) return;
            LoadDoc(d);
            _panel?.RefreshDocTabs();
        }

        public void NewDoc()
        {
            SyncActiveDoc();
            // Ids come from a counter that only goes up, so closing a tab never frees an id for
            // reuse.
            var d = new Doc { Id = _docSeq++ };
            _docs.Add(d);
            _activeDocId = d.Id;
            _docKind = BlueprintKind.Building; _docLine = WeaponLineKind.SingleMelee; _docRole = WeaponRole.AoeCleave; _docBRole = "voxel_building";
            _docName = "";
            ApplySnapshot(new List<Part>());
            _history.Clear();
            _histIdx = -1;
            // The empty starting state is pushed as the first undo entry, and its signature
            // becomes the saved baseline, so a new document is not dirty.
            PushHistory();
            _savedSig = LiveSig();
            d.SavedSig = _savedSig;
            _panel?.RefreshStats();
            _panel?.RefreshDocTabs();
            _panel?.RefreshTopBar();
        }

        public bool IsDocDirty(int id)
        {
            SyncActiveDoc();
            var d = _docs.Find(x => x.Id == id);
            // An empty document is never dirty, so closing it asks nothing even if its name or
            // kind changed.
            if (d == null || d.Parts.Count == 0) return false;   // 아직 비어 있는 설계는 손실할 게 없다
            return d.SavedSig != SigOf(d.Parts, d.Name, d.Kind, d.Line, d.Role, d.BRole);
        }

        public void CloseDoc(int id)
        {
            var i = _docs.FindIndex(x => x.Id == id);
            if (i < 0) return;
            SyncActiveDoc();
            _docs.RemoveAt(i);
            // There is always at least one document: closing the last one opens a fresh, empty
            // one.
            if (_docs.Count == 0) { NewDoc(); return; }
            // Closing the active tab opens its left neighbour. Example: tabs [A, B, C] with B
            // active; closing B loads A, and closing A at index 0 loads the new first tab.
            if (id == _activeDocId) LoadDoc(_docs[Mathf.Max(0, i - 1)]);
            _panel?.RefreshDocTabs();
        }

        public IReadOnlyList<DocTab> DocTabs
        {
            get
            {
                // Syncing first lets the active tab's dirty flag reflect unsynced live edits.
                SyncActiveDoc();
                _tabBuf.Clear();
                for (var i = 0; i < _docs.Count; i++)
                {
                    var d = _docs[i];
                    var dirty = d.Parts.Count > 0 && d.SavedSig != SigOf(d.Parts, d.Name, d.Kind, d.Line, d.Role, d.BRole);
                    _tabBuf.Add(new DocTab
                    {
                        Id = d.Id,
                        Icon = BlueprintKinds.Map.TryGetValue(d.Kind, out var kd) ? kd.Icon : "",
                        Name = string.IsNullOrEmpty(d.Name) ? "새 설계도" : d.Name,
                        Active = d.Id == _activeDocId,
                        Dirty = dirty,
                    });
                }
                // The same buffer is cleared and refilled on every read, so a list held from an
                // earlier read changes with the next one.
                return _tabBuf;
            }
        }

        public void Save()
        {
            if (_meshes.Count == 0) { Flash("매스를 하나 이상 배치하세요"); return; }
            var parts = FloorAlignedParts();
            var defName = _docKind == BlueprintKind.Armor ? "내 방어구"
                : _docKind == BlueprintKind.Weapon ? "내 무기"
                : _docKind == BlueprintKind.Vehicle ? "내 탈것"
                : _docKind == BlueprintKind.Ship ? "내 배" : "내 건물";
            // An empty name becomes the default name for the kind; longer names are cut to 24
            // characters.
            var newName = (_docName ?? "").Trim();
            if (newName.Length == 0) newName = defName;
            if (newName.Length > 24) newName = newName.Substring(0, 24);   // 이름 길이 24자 제한
            _docName = newName;
            // 작업중 탭에 id 고정 — 이 설계도에 대한 모든 [Save]가 *제자리 갱신*(create는 첫 [Save]에만)
            var active = _docs.Find(x => x.Id == _activeDocId);
            var bpId = active?.BpId;
            // A new id (hex Unix milliseconds, '_', hex counter) is made only when the document
            // has none; later saves reuse it and overwrite the same blueprint.
            if (string.IsNullOrEmpty(bpId)) bpId = "p3d_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString("x") + "_" + _bpSeq++.ToString("x");
            if (active != null) active.BpId = bpId;
            var bp = new Blueprint
            {
                Id = bpId,
                Name = newName,
                Kind = _docKind,
                Voxels = new List<Voxel>(),   // 부품 설계도 — 복셀은 비움
                Parts = parts,
                Bom = BlueprintStats.BomOfParts(parts, _docKind, _docBRole),
                CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            // Weapon line, role and orb skill ids are saved only for weapons.
            if (_docKind == BlueprintKind.Weapon)
            {
                bp.WeaponLine = _docLine;
                bp.WeaponRole = _docRole;
                EnsureOrbSlots();
                bp.SkillIds = new List<string>(_docOrbs);
            }
            if (_docKind == BlueprintKind.Building) bp.BuildingRole = _docBRole;   // 건물 역할은 건물 설계에만 저장
            SkinRegistry.AddBlueprint(bp);
            WeaponItems.RegisterWeaponBlueprint(bp);
            CraftFlags.NewBlueprintIds.Add(bpId);
            _onSaved?.Invoke();
            // Saved baseline is taken after registration, so this tab now shows clean.
            _savedSig = LiveSig();
            _panel?.RefreshDocTabs();
            _panel?.RefreshTopBar();
            var kindName = BlueprintKinds.Map.TryGetValue(_docKind, out var kd0) ? kd0.Name : _docKind.ToString();
            Flash($"저장됨: {newName} ({kindName})");
        }

        /// <summary>다른 이름으로 저장 — 지금 이름이 [불러오기] 시점 이름 그대로면 같은 설계도로 판정되어 제자리 덮어쓰기가
        /// 됐다. id를 떼고(새 id로 저장) 이름이 바뀌지 않았으면
        /// 자동으로 " (사본)"을 붙여 구분한다.</summary>
        public void SaveAs()
        {
            if (_meshes.Count == 0) { Flash("매스를 하나 이상 배치하세요"); return; }
            var active = _docs.Find(x => x.Id == _activeDocId);
            var fromId = active != null ? active.BpId : null;   // 떼어낸 원래 id — 새 id로 저장
            // Clearing the id makes Save create a new blueprint instead of overwriting the source.
            if (active != null) active.BpId = null;
            var nm = (_docName ?? "").Trim();
            // The suffix is added only when the current name equals the source blueprint's name.
            // With a 22-character name the result is 27 characters, cut back to 24.
            if (!string.IsNullOrEmpty(fromId) && nm.Length > 0 && !nm.EndsWith(" (사본)"))   // 원본 이름 그대로면 사본 표시를 붙인다
            {
                var from = SkinRegistry.GetBlueprint(fromId);
                if (from != null && from.Name == nm)
                {
                    var dup = nm + " (사본)";
                    _docName = dup.Length > 24 ? dup.Substring(0, 24) : dup;   // 24자 제한 유지
                }
            }
            Save();
        }

        public void CraftCurrent()
        {
            if (_onCraft == null) { Flash("제작 배선이 없습니다 — 인게임 제작대에서 열어 주세요"); return; }
            if (_meshes.Count == 0) { Flash("매스를 하나 이상 배치하세요"); return; }
            // Save reports its own failures and returns nothing, so success is checked by looking
            // up the active document's blueprint id.
            Save();   // 제작은 저장본 기준 — 저장 실패면 아래에서 중단
            var active = _docs.Find(x => x.Id == _activeDocId);
            var bp = !string.IsNullOrEmpty(active?.BpId) ? SkinRegistry.GetBlueprint(active.BpId) : null;
            if (bp == null) { Flash("제작할 설계를 저장하지 못했습니다"); return; }
            // Outcome is success, missing materials (with counts), or a failure with an optional
            // reason.
            var r = _onCraft(bp);
            if (r.Ok)
            {
                Flash($"제작 완료: {bp.Name} — 인벤토리에 추가됨");
                _panel?.RefreshBom();   // BOM 제작열 갱신
            }
            else if (r.Missing != null && r.Missing.Count > 0)
            {
                Flash($"재료 부족: {MissingText(r.Missing)}");
                _panel?.RefreshBom();
            }
            else
            {
                Flash(string.IsNullOrEmpty(r.Reason) ? "제작하지 못했습니다" : $"제작 실패: {r.Reason}");
            }
        }

        /// <summary>부족분 한글 요약("구리 2, 아연 1").</summary>
        internal static string MissingText(Dictionary<string, int> missing)
        {
            if (missing == null || missing.Count == 0) return "";
            var sb = new System.Text.StringBuilder();
            foreach (var kv in missing)
            {
                if (sb.Length > 0) sb.Append(", ");
                // Uses each material's display name when the key is known; otherwise the raw key.
                sb.Append(Materials.MatByKey.TryGetValue(kv.Key, out var md) ? md.Name : kv.Key).Append(' ').Append(kv.Value);
            }
            return sb.ToString();
        }

        // ---------- 불러오기 — 저장된 부품 설계도 + 전역 모델(관리자), 전부 문서로 연다 ----------

        public IReadOnlyList<RecipeRow> ListRecipes()
        {
            var list = new List<RecipeRow>();
            foreach (var b in SkinRegistry.AllBlueprints())
            {
                // Only part-based blueprints are listed; the rest are skipped.
                if (!b.IsPartsBlueprint()) continue;   // 부품 설계도만 불러오기 대상
                var hasKind = BlueprintKinds.Map.TryGetValue(b.Kind, out var kd);
                list.Add(new RecipeRow { Id = b.Id, Name = string.IsNullOrEmpty(b.Name) ? "설계도" : b.Name, KindIcon = hasKind ? kd.Icon ?? "" : "", KindName = hasKind ? kd.Name ?? "" : "", Global = false });
            }
            // Admins also see every item skin that has parts; without a matching target the row
            // uses the skin key as its name.
            if (_isAdmin)
            {
                var globals = GlobalTargets();
                foreach (var kv in SkinRegistry.AllItemSkins())
                    if (kv.Value?.Parts != null && kv.Value.Parts.Count > 0)
                    {
                        var tgt = globals.Find(x => x.Id == kv.Key);
                        list.Add(new RecipeRow { Id = kv.Key, Name = tgt.Name ?? kv.Key, KindIcon = tgt.Icon ?? "", KindName = "전역", Global = true });
                    }
            }
            return list;
        }

        public void LoadRecipe(string id, bool global)
        {
            if (global)
            {
                var sk = SkinRegistry.GetItemSkin(id);   // 정확히 그 한 모델 — 부위 폴백으로 다른 제품이 섞이지 않게
                if (sk?.Parts == null || sk.Parts.Count == 0) { Flash("불러올 수 없는 모델입니다"); return; }
                SyncActiveDoc();
                // Kind comes from the id prefix: ids starting with "building:" open as buildings,
                // all others as weapons.
                var kind = id.StartsWith("building:") ? BlueprintKind.Building : BlueprintKind.Weapon;
                var parts = new List<Part>(sk.Parts.Count);
                for (var i = 0; i < sk.Parts.Count; i++) parts.Add(ClonePart(sk.Parts[i]));
                var tgtInfo = GlobalTargets().Find(x => x.Id == id);
                // No blueprint id is set, so a later Save here creates a new blueprint rather than
                // overwriting one.
                var d = new Doc { Id = _docSeq++, Parts = parts, Name = tgtInfo.Name ?? id, Kind = kind };
                _docs.Add(d);
                LoadDoc(d);
                // History is reset after LoadDoc because the new document has none and LoadDoc
                // keeps the old one.
                _history.Clear();
                _histIdx = -1;
                PushHistory();
                _savedSig = LiveSig();
                d.SavedSig = _savedSig;   // 원본을 연 순간은 "저장됨" — 편집해야 더러움, [전역 적용]으로 재발행
                _panel?.RefreshStats();
                _panel?.RefreshDocTabs();
                FrameAll();
                Flash($"전역 모델 불러옴: {d.Name} — 편집 후 \" 전역 적용\"으로 재발행");
                return;
            }
            var bp = SkinRegistry.GetBlueprint(id);
            if (bp?.Parts == null || bp.Parts.Count == 0) { Flash("불러올 수 없는 설계입니다"); return; }
            SyncActiveDoc();
            var ps = new List<Part>(bp.Parts.Count);
            for (var i = 0; i < bp.Parts.Count; i++) ps.Add(ClonePart(bp.Parts[i]));
            // Missing weapon line and role fall back to the enum defaults, and a blank building
            // role to "voxel_building". Keeping BpId makes Save overwrite this blueprint in place.
            var dd = new Doc { Id = _docSeq++, Parts = ps, Name = bp.Name ?? "", Kind = bp.Kind, Line = bp.WeaponLine.GetValueOrDefault(), Role = bp.WeaponRole.GetValueOrDefault(), BRole = string.IsNullOrEmpty(bp.BuildingRole) ? "voxel_building" : bp.BuildingRole, BpId = bp.Id };
            _docs.Add(dd);
            LoadDoc(dd);
            _history.Clear();
            _histIdx = -1;
            PushHistory();
            _savedSig = LiveSig();
            dd.SavedSig = _savedSig;
            _panel?.RefreshStats();
            _panel?.RefreshDocTabs();
            FrameAll();
            Flash($"불러옴: {(string.IsNullOrEmpty(bp.Name) ? "설계도" : bp.Name)}");
        }
    }
}

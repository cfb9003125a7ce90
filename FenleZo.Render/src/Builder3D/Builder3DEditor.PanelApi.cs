/*
 * Exposes the 3D builder's state and actions to its UI panel and keeps the fields that hold that
 * state. The panel reads properties such as Hierarchy, Xform, Stats and MotorLinks, each rebuilt
 * from the parts list (_meshes) and the current selection (_sel) on every read. It calls setters
 * that change the selected part or the document settings, refresh the matching panel section and
 * push a history snapshot. Slider-style edits (transform, roof, motor speed and swing) change live
 * values without history and depend on a separate Commit call to record one snapshot. Open keeps a
 * single instance in _inst, and CloseStatic disposes it; a panel is attached afterwards with
 * AttachPanel or AttachPanel3D.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using FenleZo.Build;
using FenleZo.Data;
using FenleZo.UI;
using FenleZo.UI.Builder3D;
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UV = UnityEngine.UIElements;

namespace FenleZo.Render.Builder3D {
	public sealed partial class Builder3DEditor : IBuilder3DHost, IUIWindow {

		/// <summary>
		/// Merges the starter, building, tower and model target tables in that order. Null or empty
		/// ids are skipped, and the first row seen for an id wins, so a tower entry that reuses a
		/// building id keeps the building's name and icon.
		/// </summary>
		List<SkinTargetRow> GlobalTargets() {
			var seen = new HashSet<string>();
			var outList = new List<SkinTargetRow>();
			for (int i = 0; i < StarterSkinTargets.List.Length; i++) { var t = StarterSkinTargets.List[i]; Add(t.Id, t.Name, t.Icon); }
			for (int i = 0; i < BuilderSkinTargets.BUILDING_LIST.Length; i++) { var t = BuilderSkinTargets.BUILDING_LIST[i]; Add(t.Id, t.Name, t.Icon); }
			for (int i = 0; i < BuilderSkinTargets.TOWER_LIST.Length; i++) { var t = BuilderSkinTargets.TOWER_LIST[i]; Add(t.Id, t.Name, t.Icon); }
			for (int i = 0; i < ModelSkinTargets.List.Length; i++) { var t = ModelSkinTargets.List[i]; Add(t.Id, t.Name, t.Icon); }
			return outList;
			void Add(string id, string name, string icon) { if (!string.IsNullOrEmpty(id) && seen.Add(id)) outList.Add(new SkinTargetRow { Id = id, Name = name, Icon = icon }); }
		}
		/// <summary>
		/// Builds a new merged list on every call, so callers can keep the result.
		/// </summary>
		public IReadOnlyList<SkinTargetRow> ListSkinTargets() => GlobalTargets();

		/// <summary>
		/// Non-admins return silently and an empty scene is refused. The same skin goes into both
		/// the global and the personal registry. The whole registry is then handed to the save
		/// callback, and only after that does onSaved fire.
		/// </summary>
		public void PublishGlobal(string targetId) {
			if (!_isAdmin) return;
			if (_meshes.Count == 0) { Flash("매스를 하나 이상 배치하세요"); return; }
			var parts = FloorAlignedParts();
			var skin = new ItemSkin { Voxels = new List<FenleZo.Build.Voxel>(), Parts = parts };
			SkinRegistry.SetItemSkin(targetId, skin);
			SkinRegistry.SetPersonalItemSkin(targetId, skin);
			_saveItemSkins?.Invoke(SkinRegistry.AllItemSkins());
			_onSaved?.Invoke();
			// The target is looked up again only for the message label, which falls back to the
			// raw id when the row has no name.
			var row = GlobalTargets().Find(x => x.Id == targetId);
			Flash($"전역 적용됨 — 모든 플레이어의 \"{row.Name ?? targetId}\" 외형이 이 모델로 교체됩니다");
		}

		/// <summary>문서 이름.</summary>
		public string DocName { get => _docName; set { _docName = value ?? ""; _panel?.RefreshDocTabs(); } }

		public bool IsAdmin => _isAdmin;

		// ---- 팔레트 ----
		/// <summary>onCraft 가 들어왔는지.</summary>
		public bool CanCraft => _onCraft != null;
		/// <summary>
		/// Returns -1 rather than 0 when there is no held-count callback or no key, so callers can
		/// tell "unknown" apart from "none held".
		/// </summary>
		public int HeldOf(string matKey) => (_heldOf == null || string.IsNullOrEmpty(matKey)) ? -1 : _heldOf(matKey);

		public void CloseBuilder() => CloseStatic();

		// ---- 팔레트 3D 고유 ----
		public void AddMass(string matKey) {
			// The "wire" key switches to wire drawing instead of placing a mass.
			if (matKey == "wire") { StartWireDraw(); return; }
			AddMassInternal(matKey);
		}
		/// <summary>
		/// Doors are 1 × 1.9 × 0.24 and every other opening kind is 0.9 × 1.2 × 0.24, both in the
		/// plank material.
		/// </summary>
		public void AddOpening(string kind) => AddPart(kind, null,
			kind == "door" ? new double3(1, 1.9, 0.24) : new double3(0.9, 1.2, 0.24), "plank", 0f, true);
		public void AddGrip() { AddGripInternal(); _panel?.RefreshStats(); }
		public void RemoveGrip() { RemoveGripInternal(); _panel?.RefreshStats(); }

		public void SetSelShape(string kind) => SetSelShapeInternal(kind);

		// ---- 팔레트 드래그 ----
		public void BeginPaletteDrag(string payload) => _dragPayload = payload;

		/// <summary>
		/// The payload is read and cleared before any placement, so a drop acts at most once even
		/// when it returns early. With no mouse, the drag is simply cancelled. Grips always land on
		/// the ground point. For other payloads, a mesh under the cursor is raycast to find the hit
		/// point, and the new mass is placed at that hit's x/z with surfY (the top of the mesh's
		/// bounds) as the surface height. Otherwise the mass is placed at the ground point.
		/// </summary>
		public void DropPaletteAtCursor() {
			Mouse mouse = Mouse.current;
			if (mouse == null) { _dragPayload = null; return; }
			Vector2 sp = mouse.position.ReadValue();
			string payload = _dragPayload; _dragPayload = null;
			if (string.IsNullOrEmpty(payload)) return;
			GroundPoint(sp, out Vector3 gp);
			if (payload == "grip") { AddGripInternal(gp); return; }
			PartView onMesh = PickMeshAt(sp);
			if (onMesh != null) {
				Ray ray = _cam.ScreenPointToRay(sp);
				RaycastBuf(onMesh, ray, out float jt);
				Vector3 hit = ray.origin + ray.direction * jt;
				float surfY = onMesh.Mr.bounds.max.y;
				AddMassInternal(payload, new Vector3(hit.x, 0f, hit.z), surfY);
			} else AddMassInternal(payload, gp);
		}

		/// <summary>부품 BOM — mat key → 수량.</summary>
		public IReadOnlyDictionary<string, int> Bom => _bom;

	// ---- 계층 트리 ----
	public int MassCount => _meshes.Count;
	/// <summary>
	/// Searches PART_KINDS linearly for the entry whose key equals the selected part's Kind.
	/// Returns null when nothing is selected or no kind matches.
	/// </summary>
	public string SelectedKindName {
		get {
			if (_sel == null) return null;
			foreach (var pk in Parts.PART_KINDS) if (PartKindUtil.ToKey(pk.Kind) == _sel.Kind) return pk.Name;
			return null;
		}
	}

	/// <summary>
	/// Clears and refills the shared _hierBuf on each read, so a list returned earlier is
	/// overwritten by the next read.
	/// </summary>
	public IReadOnlyList<HierRow> Hierarchy {
		get { _hierBuf.Clear(); AddHierRows(null, 0); return _hierBuf; }
	}
	/// <summary>
	/// Walks depth-first from the root parts, adding each part before its children. For example,
	/// root 1 with child 2 yields (1, depth 0) then (2, depth 1). Each level rescans every part.
	/// </summary>
	void AddHierRows(int? pid, int depth) {
		for (int i = 0; i < _meshes.Count; i++) {
			var pv = _meshes[i];
			// Both a null Parent and the null pid of the top call map to -1, so parentless parts
			// match the first level.
			if ((pv.Parent ?? -1) != (pid ?? -1)) continue;
			// Grip parts ("mount") get a fixed label; other parts use the material's icon and
			// name, or the raw material key if the material is not in the table.
			string label = pv.Mat == "mount" ? "그립" :
				(Materials.MatByKey.TryGetValue(pv.Mat, out var md) ? md.Icon + " " + md.Name : (pv.Mat ?? ""));
			_hierBuf.Add(new HierRow { Id = pv.Id, Depth = depth, Label = label, Hidden = pv.Hidden, Selected = ReferenceEquals(_sel, pv) });
			AddHierRows(pv.Id, depth + 1);
		}
	}
	/// <summary>
	/// Unknown ids are ignored and the selection is left as it was.
	/// </summary>
	public void SelectById(int id) { var pv = MeshById(id); if (pv != null) Select(pv); }

	// ---- 선택된 파츠 변환 ----
	public XformValues Xform => _sel == null
		? new XformValues { HasSelection = false }
		: new XformValues {
			HasSelection = true,
			Px = _sel.Tr.position.x, Py = _sel.Tr.position.y, Pz = _sel.Tr.position.z,
			RxDeg = (float)(PartView.XyzRadFromQuat(_sel.Tr.rotation).x * 57.2957795f),
			RyDeg = (float)(PartView.XyzRadFromQuat(_sel.Tr.rotation).y * 57.2957795f),
			RzDeg = (float)(PartView.XyzRadFromQuat(_sel.Tr.rotation).z * 57.2957795f),
			Sx = (float)_sel.Size.x, Sy = (float)_sel.Size.y, Sz = (float)_sel.Size.z,
			SizeLocked = IsFixed(_sel),
		};
	/// <summary>
	/// Position and rotation are always applied, with degrees converted to radians. Size is applied
	/// only for parts that are not fixed, with each axis clamped to at least 0.02 (sx = 0 becomes
	/// 0.02). The mesh, material, BOM and gizmo are rebuilt only when the size actually changed.
	/// Joints are rebuilt on every call. No history is written here; CommitXform records it.
	/// </summary>
	public void ApplyXform(float px, float py, float pz, float rx, float ry, float rz, float sx, float sy, float sz) {
		if (_sel == null) return;
		_sel.Tr.position = new Vector3(px, py, pz);
		_sel.Tr.rotation = PartView.QuatFromXyzRad(new double3(rx * (Mathf.PI / 180f), ry * (Mathf.PI / 180f), rz * (Mathf.PI / 180f)));
		if (!IsFixed(_sel)) {
			var sz3 = new double3(Math.Max(0.02, sx), Math.Max(0.02, sy), Math.Max(0.02, sz));
			if (!sz3.Equals(_sel.Size)) {
				_sel.Size = sz3; RebuildPartMesh(_sel); ApplyPartMaterial(_sel, true); RefreshBom();
				_gizmo.SetSize(new Vector3((float)sz3.x, (float)sz3.y, (float)sz3.z));
			}
		}
		RebuildJoints();
	}
	public void CommitXform() => PushHistory();

	// ---- 문서 종류 / 무기 계열·역할 / 정보 소켓 ----
	public StatSnapshot Stats {
		// Recomputed from ToParts on every read. HasGrip is true if any part uses the mount
		// material, and the roof fields are filled only while a roof is selected.
		get {
			var parts = ToParts();
			var s = new StatSnapshot {
				Kind = _docKind, Line = _docLine, Role = _docRole, BuildingRole = _docBRole,
				HasGrip = parts.Exists(p => p.Mat == "mount"),
			};
			if (_sel != null && _sel.Kind == "roof") { s.RoofSelected = true; s.RoofHeight = (float)_sel.Size.y; s.RoofBulge = (float)_sel.RoofBulge; }
			if (_docKind == BlueprintKind.Weapon) s.Weapon = Parts.WeaponStatsOfParts(parts, _docLine);
			else if (_docKind == BlueprintKind.Armor) s.Armor = Parts.ArmorStatsOfParts(parts);
			else if (_docKind == BlueprintKind.Building) {
				s.Building = Parts.BuildingDurabilityOfParts(parts);
				// Dwelling validity, capacity and volume are computed only for building documents
				// whose role is "house".
				if (_docBRole == "house") {
					var d = BlueprintStats.DwellingOfParts(parts);
					s.DwellValid = d.Valid; s.DwellCapacity = d.Capacity; s.DwellVolume = d.InteriorVol; s.DwellReason = d.Reason;
				}
			}
			return s;
		}
	}

	/// <summary>
	/// Unlike the other document setters, changing the kind also rebuilds joints.
	/// </summary>
	public void SetDocKind(BlueprintKind k) { _docKind = k; _panel?.RefreshStats(); RebuildJoints(); PushHistory(); }
	public void SetWeaponLine(WeaponLineKind k) { _docLine = k; _panel?.RefreshStats(); PushHistory(); }
	public void SetWeaponRole(WeaponRole k) { _docRole = k; _panel?.RefreshStats(); PushHistory(); }

	/// <summary>
	/// 무기 설계의 정보 구슬 6슬롯. 빈 칸은 null.
	/// </summary>
	public List<string> SkillOrbs() {
		EnsureOrbSlots();
		return new List<string>(_docOrbs); // 복제: 패널/호출부가 실수로 mutate 해도 오염시키지 않는다
	}

	/// <summary>
	/// _docOrbs 슬롯 배열을 항상 정확히 6칸으로 유지한다(null = 미설치).
	/// </summary>
	void EnsureOrbSlots() {
		while (_docOrbs.Count < 6) _docOrbs.Add(null);
		while (_docOrbs.Count > 6) _docOrbs.RemoveAt(_docOrbs.Count - 1);
	}

	/// <summary>
	/// Returns false without changing anything in four cases: the document is not a weapon (a
	/// message is shown), the slot is outside 0–5, the id is not a known proc skill, or nothing
	/// else applies. An empty id clears the slot. Example: if orb "x" sits in slot 2, setting slot
	/// 4 to "x" empties slot 2 and fills slot 4.
	/// </summary>
	public bool SetSkillOrb(int slot, string skillId) {
		if (_docKind != BlueprintKind.Weapon) { Flash("무기 설계에만 구슬을 박을 수 있어요"); return false; }
		if (slot < 0 || slot >= 6) return false;
		EnsureOrbSlots();
		if (string.IsNullOrEmpty(skillId)) { _docOrbs[slot] = null; _panel?.RefreshStats(); PushHistory(); return true; }
		if (!SkillNodes.PROC_SKILL_BY_ID.ContainsKey(skillId)) return false;
		// 한 구슬은 칸 하나에만 — 다른 칸에 있던 것은 비운다.
		for (int k = 0; k < _docOrbs.Count; k++) if (_docOrbs[k] == skillId) _docOrbs[k] = null;
		_docOrbs[slot] = skillId;
		_panel?.RefreshStats(); PushHistory();
		return true;
	}

	/// <summary>
	/// Already-empty slots return early, so no history entry is pushed.
	/// </summary>
	public void ClearSkillOrb(int slot) {
		if (slot < 0 || slot >= 6) return;
		EnsureOrbSlots();
		if (_docOrbs[slot] == null) return;
		_docOrbs[slot] = null;
		_panel?.RefreshStats(); PushHistory();
	}

	/// <summary>
	/// 플레이어 인벤토리(skf:*)의 구슬 목록. _docOrbs 에 등록된 id 는 Count 0 이어도 목록에 포함한다.
	/// </summary>
	public List<SkillOrbRow> AvailableSkillOrbs() {
		// Reads the player inventory through GameRoot. Only entries with a positive count, a
		// "skf:" prefix and a known proc skill id become rows. If there is no inventory, an empty
		// list is returned, and installed orbs are not listed either.
		var list = new List<SkillOrbRow>();
		var sim = GameRoot.I != null ? GameRoot.I.Sim : null;
		var inv = sim?.Player?.Inventory;
		if (inv == null) return list;
		foreach (var kv in inv) {
			if (kv.Value <= 0 || kv.Key == null || !kv.Key.StartsWith("skf:")) continue;
			string sid = kv.Key.Substring("skf:".Length);
			if (!SkillNodes.PROC_SKILL_BY_ID.TryGetValue(sid, out var meta)) continue;
			list.Add(new SkillOrbRow { SkillId = sid, Name = meta.Name, Icon = meta.Icon, Count = kv.Value, Equipped = _docOrbs.Contains(sid) });
		}
		// 설치됐지만 인벤토리에 없는 구슬도 읽기 전용 행으로 보여준다.
		for (int k = 0; k < _docOrbs.Count; k++) {
			string sid = _docOrbs[k];
			if (string.IsNullOrEmpty(sid) || list.Exists(r => r.SkillId == sid)) continue;
			// Installed ids missing from the skill table still get a row, using the id as the name
			// and an empty icon.
			SkillNodes.PROC_SKILL_BY_ID.TryGetValue(sid, out var meta2);
			list.Add(new SkillOrbRow { SkillId = sid, Name = meta2 != null ? meta2.Name : sid, Icon = meta2 != null ? meta2.Icon : "", Count = 0, Equipped = true });
		}
		// Rows are sorted by name in ordinal (non-culture) order.
		list.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
		return list;
	}

	public void SetBuildingRole(string key) { _docBRole = key; _panel?.RefreshStats(); PushHistory(); }
	/// <summary>
	/// 지붕 높이 슬라이더 — 지붕 파츠의 Size.y 를 바로 갱신하고 월드 메시에 반영.
	/// </summary>
	public void SetRoofHeight(float h) {
		// Only a selected roof is changed. The height is not clamped, and history waits for
		// CommitRoof.
		if (_sel == null || _sel.Kind != "roof") return;
		var s = _sel.Size; s.y = h; _sel.Size = s;
		RebuildPartMesh(_sel); ApplyPartMaterial(_sel, true); RefreshBom();
	}
	public void SetRoofBulge(float b) {
		if (_sel == null || _sel.Kind != "roof") return;
		_sel.RoofBulge = b;
		RebuildPartMesh(_sel); ApplyPartMaterial(_sel, true); RefreshBom();
	}
	public void CommitRoof() => PushHistory();

	// ---- 모터 블록(캠/피스톤/로터) ----
	public bool MotorPanelVisible => _sel != null && Materials.IsMotorBlock(_sel.Mat);
	public string MotorLabel => _sel == null ? "" : PartLabel(_sel);
	public int MotorAxis => _sel?.Motor?.Axis ?? 0;
	/// <summary>
	/// When the selection has no motor, the panel shows these defaults: axis 0, speed 0.5, swing 90
	/// degrees.
	/// </summary>
	public float MotorSpeed => (float)(_sel?.Motor?.Speed ?? 0.5);
	public bool MotorYoyo => _sel?.Motor?.Yoyo == true;
	public float MotorSwingDeg => (float)(_sel?.Motor?.SwingDeg ?? 90);
	public bool MotorPreviewOn => _motorPreview;
	public bool MotorLinkPicking => _motorLinkPick;

	string PartLabel(PartView pv) => (Materials.MatByKey.TryGetValue(pv.Mat, out var md) ? md.Icon + " " + md.Name : (pv.Mat ?? "")) + " #" + pv.Id;

	/// <summary>
	/// Refills the shared _linkBuf. Link ids that no longer resolve to a part are skipped. A row is
	/// marked Nested when the linked part is itself a motor block.
	/// </summary>
	public IReadOnlyList<MotorLinkRow> MotorLinks {
		get {
			_linkBuf.Clear();
			var m = _sel?.Motor;
			if (m?.Links == null) return _linkBuf;
			for (int i = 0; i < m.Links.Count; i++) {
				var lp = ByIdView(m.Links[i]);
				if (lp == null) continue;
				_linkBuf.Add(new MotorLinkRow {
					Id = m.Links[i], Label = PartLabel(lp),
					Piston = m.PistonLinks != null && m.PistonLinks.Contains(m.Links[i]),
					Nested = Materials.IsMotorBlock(lp.Mat),
				});
			}
			return _linkBuf;
		}
	}

	public void SetMotorAxis(int axis) {
		if (_sel == null) return;
		PartMotorOf(_sel).Axis = axis; _panel?.RefreshMotor(); PushHistory();
	}
	public void SetMotorSpeed(float v) {
		if (_sel == null) return;
		// Live slider value with no history; CommitMotorSpeed records it.
		PartMotorOf(_sel).Speed = v;
	}
	public void CommitMotorSpeed() => PushHistory();
	public void ToggleMotorYoyo() {
		if (_sel == null) return;
		var m = PartMotorOf(_sel); m.Yoyo = !m.Yoyo;
		_panel?.RefreshMotor(); PushHistory();
	}
	public void SetMotorSwing(float deg) {
		if (_sel == null) return;
		// Swing is clamped to 0–360 degrees and, like speed, waits for its Commit call to be
		// recorded.
		PartMotorOf(_sel).SwingDeg = Mathf.Clamp(deg, 0f, 360f);
	}
	public void CommitMotorSwing() => PushHistory();
	public void ToggleMotorPreview() {
		if (_motorPreview) StopMotorPreview(); else StartMotorPreview();
		_panel?.RefreshMotor();
	}
	public void ToggleMotorLinkPick() { _motorLinkPick = !_motorLinkPick; _panel?.RefreshMotor(); }
	public void UnlinkMotor(int id) {
		if (_sel?.Motor == null) return;
		// The id is removed from both lists so a stale piston flag cannot remain.
		_sel.Motor.Links.Remove(id);
		_sel.Motor.PistonLinks?.Remove(id);
		_panel?.RefreshMotor(); PushHistory();
	}
	public void ToggleMotorPistonLink(int id) {
		if (_sel?.Motor == null) return;
		// The piston list is created on first use. If Remove finds nothing, the id is added, which
		// makes this a toggle.
		var m = _sel.Motor; if (m.PistonLinks == null) m.PistonLinks = new List<int>();
		if (!_sel.Motor.PistonLinks.Remove(id)) _sel.Motor.PistonLinks.Add(id);
		_panel?.RefreshMotor(); PushHistory();
	}

	// ---- 줌 % (근접 작업용) ----
	public float ZoomPercent =>
		Mathf.Round(PAD_R / Mathf.Max(0.3f, Vector3.Distance(_cam.transform.position, _orbitTarget)) * 100f);

	// ---- 메시지 / 갱신 ----
	public System.Action<string> FlashHook { get => _flashHook; set => _flashHook = value; }
	/// <summary>
	/// When no hook is set, the message is dropped.
	/// </summary>
	void Flash(string msg) => _flashHook?.Invoke(msg);

	void RefreshAll() {
		_panel?.RefreshTopBar(); _panel?.RefreshDocTabs(); _panel?.RefreshBom();
		_panel?.RefreshHierarchy(); _panel?.RefreshStats(); _panel?.RefreshMotor();
		_panel?.RefreshToolbar(); _panel?.RefreshPalette();
	}

	// ---- 열기 / 닫기 ----
	public static bool IsOpen => _inst != null;
	public static Builder3DEditor Instance => _inst;

	/// <summary>
	/// If an editor is already open, it is returned unchanged and the new arguments are ignored.
	/// </summary>
	public static Builder3DEditor Open(Transform sceneParent, Camera cam, Action onSaved = null, bool isAdmin = false, Func<Blueprint, CraftResult> onCraft = null, Action<Dictionary<string, ItemSkin>> saveItemSkins = null, Func<string, int> heldOf = null) {
		if (_inst != null) return _inst;
		_inst = new Builder3DEditor(sceneParent, cam, onSaved, isAdmin, onCraft, saveItemSkins, heldOf);
		return _inst;
	}

	/// <summary>
	/// Disposes the current instance and clears _inst, so IsOpen becomes false and the next Open
	/// builds a fresh editor.
	/// </summary>
	public static void CloseStatic() {
		_inst?.Dispose();
		_inst = null;
	}

	/// <summary>
	/// True only while this object is the live singleton, so a closed instance reports false.
	/// </summary>
	public bool IsOpen_ => ReferenceEquals(_inst, this);
	bool IUIWindow.IsOpen => ReferenceEquals(_inst, this);
	void IUIWindow.Close() => CloseStatic();
	int IUIWindow.Priority => 80;

	public int PartCount => _meshes.Count;
	/// <summary>
	/// Post-increments, so the first id handed out is 1.
	/// </summary>
	int NextId() => _idSeq++;

	public Light SunLight => _sun;
	public Material SkyMaterial => _matSky;
	internal Transform SceneTransform => _root;

	public bool IsPointerOverBuilderUi(Vector2 screenPos) => _panel != null && _panel.IsPointerOverUi(screenPos);
	public bool UsesWorldPanelUi => _panel3D != null;
	public UV.VisualElement BuilderUiRoot => _panel3D?.Root;
	public Vector2 BuilderUiPanelToScreen(Vector2 panelPoint) {
		// Without a world panel, both conversions return the InvalidPoint sentinel.
		if (_panel3D == null) return WorldCardHost.InvalidPoint;
		return _panel3D.PanelToScreen(panelPoint);
	}
	public Vector2 BuilderUiScreenToPanel(Vector2 screenPoint) {
		if (_panel3D == null) return WorldCardHost.InvalidPoint;
		return _panel3D.ScreenToPanel(screenPoint);
	}

	// ---- 오비트 카메라 ----
	Vector3 _orbitTarget = new Vector3(0f, 0.8f, 0f), _orbitGoal = new Vector3(0f, 0.8f, 0f);
	float _camDistGoal = 8f;
	readonly HashSet<char> _camKeys = new HashSet<char>(); // WASD 이동
	float _sunAzi = 0.9075712f, _sunElev = 0.6666667f;
	public float SunHour { get; private set; } = 12f;

	// ---- 와이어 ----
	readonly List<Vector3> _wirePts = new List<Vector3>(128);
	readonly List<Transform> _wpHandles = new List<Transform>(16);
	int _wpSel = -1;
	readonly TransformTarget _wpProxy = new TransformTarget();

	// ---- 프리뷰 자세 ----
	readonly Dictionary<PartView, PoseBase> _previewBase = new Dictionary<PartView, PoseBase>(64);
	readonly Vector3[] _nrmOut = new Vector3[1];

	// ---- 문서 ----
	readonly List<Doc> _docs = new List<Doc>(8);
	int _docSeq = 1;
	string _savedSig = "";

	readonly List<DocTab> _tabBuf = new List<DocTab>(8);
	readonly List<HierRow> _hierBuf = new List<HierRow>(64);
	readonly List<MotorLinkRow> _linkBuf = new List<MotorLinkRow>(16);

	// ---- 파츠 ----
	readonly List<PartView> _meshes = new List<PartView>(64);
	readonly HashSet<PartView> _selSet = new HashSet<PartView>();
	readonly List<PartView> _selList = new List<PartView>(32);
	readonly TransformTarget _groupProxy = new TransformTarget();

	// ---- 문서 종류 / 계열 / 역할 ----
	string _docBRole = "voxel_building";
	/// <summary>
	/// EnsureOrbSlots keeps this at exactly six entries.
	/// </summary>
	readonly List<string> _docOrbs = new List<string>(6);

	string _docName = ""; // 상단바가 그대로 씀
	// ---- mat 선택 ----
	string _activeMat = "plank";
	int _idSeq = 1;
	// ---- 히스토리 (파츠 스냅샷) ----
	readonly List<List<Part>> _history = new List<List<Part>>(80);
	/// <summary>
	/// Starts at -1, before the constructor's first PushHistory.
	/// </summary>
	int _histIdx = -1;

	readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();

	readonly List<PartView> _jointPool = new List<PartView>(64); // 결합 접합부 전용
	readonly List<Part> _derivedBuf = new List<Part>(128);

	readonly List<PartView> _descBuf = new List<PartView>(16);
	readonly List<Part> _scratchParts = new List<Part>(64);
	// ---- snapshot/restore 스크래치 (GC 압박 감소) ----
	readonly List<Part> _partPool = new List<Part>(64);
	readonly List<int> _selIdBuf = new List<int>(32);
	readonly Dictionary<string, int> _bom = new Dictionary<string, int>();

	/// <summary>
	/// The gizmo needs both the camera and _root, so it is created after them. The first document
	/// is added and its snapshot pushed before the saved signature is taken, so a fresh editor
	/// starts unmodified. The window is registered last.
	/// </summary>
	Builder3DEditor(Transform sceneParent, Camera cam, Action onSaved, bool isAdmin, Func<Blueprint, CraftResult> onCraft, Action<Dictionary<string, ItemSkin>> saveItemSkins, Func<string, int> heldOf) {
		_onSaved = onSaved; _onCraft = onCraft;
		_isAdmin = isAdmin; _saveItemSkins = saveItemSkins;
		_heldOf = heldOf;
		_cam = cam;
		var go = new GameObject("Builder3D");
		_root = go.transform;
		if (sceneParent != null) _root.SetParent(sceneParent, false);
		_modelRoot = new GameObject("model").transform; _modelRoot.SetParent(_root, false);
		_jointRoot = new GameObject("joints").transform; _jointRoot.SetParent(_root, false);
		BuildMaterials();
		BuildStage();
		SetupCamera();
		_gizmo = new TinyGizmo(_cam, _root);
		WireGizmo();
		// 첫 문서(빈 상자), 첫 스냅샷.
		_docs.Add(new Doc { Id = _docSeq++, Name = "", Kind = BlueprintKind.Building, Line = WeaponLineKind.Melee, Role = WeaponRole.Primary, BRole = "voxel_building" });
		_activeDocId = _docs[0].Id;
		PushHistory();
		_savedSig = LiveSig();
		_docs[0].SavedSig = _savedSig;
		_unregWindow = WindowStack.Register(this);
	}

	public void AttachPanel(UV.VisualElement uiParent) {
		// The screen-space panel passes no coordinate converter, while the world panel passes its
		// own ScreenToPanel.
		_panel = new Builder3DPanel(this, null);
		_panel.Build(uiParent);
		RefreshAll();
	}

	/// <summary>
	/// 월드 패널 경로 — 패널 표면을 만들고, 에디터는 그 UI 트리를 패널 루트에 빌드한다.
	/// </summary>
	public bool AttachPanel3D() {
		// Any previous world panel is disposed first. If creating a new one fails, false is
		// returned and the existing _panel is left in place.
		_panel3D?.Dispose();
		_panel3D = BuilderPanel3DHost.Create(_root, _cam);
		if (_panel3D == null) return false;
		_panel = new Builder3DPanel(this, _panel3D.ScreenToPanel);
		_panel.Build(_panel3D.Root);
		_panel3D.UpdatePose();
		RefreshAll();
		return true;
	}
	}
}

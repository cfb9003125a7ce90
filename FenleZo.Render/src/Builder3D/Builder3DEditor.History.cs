/*
 * Keeps an undo/redo history of part snapshots and rebuilds the scene from whichever snapshot
 * `_histIdx` points at. Undo and Redo move that index, call ApplySnapshot, then restore the
 * selection by part id. ApplySnapshot destroys every part view, recreates them from the snapshot,
 * and recomputes the bill of materials, the derived joint geometry and the wall holes in that
 * order. Dispose tears down everything the editor owns. BuilderPanel3DHost shows the UI on a plate
 * in front of the camera and keeps it sized to the view.
 */
using System;
using System.Collections.Generic;
using FenleZo.Build;
using FenleZo.Core;
using FenleZo.UI;
using FenleZo.UI.Builder3D;
using FenleZo.UI.Menus;
using FenleZo.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using Core = FenleZo.Core;
using Unity.Mathematics;
using System.IO;
using Unity.Collections;
namespace FenleZo.Render.Builder3D
{
/// <summary>3D 블루프린트 빌더 에디터.</summary>
public sealed partial class Builder3DEditor : IBuilder3DHost, IUIWindow
{
	/// <summary>
	/// Returns the shared `_selIdBuf`, whose contents are overwritten by the next call, so callers
	/// that hold the ids across a snapshot change must copy them first.
	/// </summary>
	private List<int> SelIds()
	{
		this._selIdBuf.Clear();
		foreach (PartView m in this._selSet)
		{
			this._selIdBuf.Add(m.Id);
		}
		return this._selIdBuf;
	}

	/// <summary>
	/// Matches the saved ids against the rebuilt views with a linear Contains per view. Ids missing
	/// from the new snapshot are dropped, and an empty list or no match leaves the selection empty.
	/// </summary>
	private void ReselectIds(List<int> ids)
	{
		if (ids.Count == 0)
		{
			return;
		}
		List<PartView> pick = new List<PartView>(ids.Count);
		for (int i = 0; i < this._meshes.Count; i++)
		{
			if (ids.Contains(this._meshes[i].Id))
			{
				pick.Add(this._meshes[i]);
			}
		}
		if (pick.Count > 0)
		{
			SelectMany(pick, false);
		}
	}

	public void Undo()
	{
		// Index 0 is the oldest snapshot, so there is nothing earlier to step back to.
		if (this._histIdx > 0)
		{
			// Copied because ApplySnapshot clears the selection that SelIds reads from.
			List<int> ids = new List<int>(this.SelIds());
			this._histIdx--;
			ApplySnapshot(this._history[this._histIdx]);
			ReselectIds(ids);
		}
	}

	public void Redo()
	{
		// Stops at the newest snapshot.
		if (this._histIdx < this._history.Count - 1)
		{
			List<int> ids = new List<int>(this.SelIds());
			this._histIdx++;
			ApplySnapshot(this._history[this._histIdx]);
			ReselectIds(ids);
		}
	}

	private void ApplySnapshot(List<Part> parts)
	{
		// Previews, paste, gizmo and selection are cleared before the views are destroyed, so
		// nothing keeps pointing at a destroyed view.
		StopMotorPreview();
		this._motorLinkPick = false;
		CancelPaste();
		this._gizmo.Detach();
		this._sel = null;
		this._selSet.Clear();
		this._selList.Clear();
		for (int i = 0; i < this._meshes.Count; i++)
		{
			this._meshes[i].Destroy();
		}
		this._meshes.Clear();
		for (int j = 0; j < parts.Count; j++)
		{
			Part p = parts[j];
			// Parts without an id get a fresh one, and `_idSeq` is raised to one past the largest
			// id seen. For example, a snapshot holding id 7 while `_idSeq` is 5 sets it to 8.
			int id = ((!p.Id.HasValue) ? NextId() : p.Id.Value);
			if (id >= this._idSeq)
			{
				this._idSeq = id + 1;
			}
			// Path, Links and PistonLinks are copied into new lists, so editing the view does not
			// change the stored snapshot. A null Links becomes an empty list, while a null
			// PistonLinks stays null.
			PartView pv = new PartView(this._modelRoot, "part" + id)
			{
				Kind = p.Kind,
				Mat = p.Mat,
				Col = p.Col,
				Size = p.S,
				Id = id,
				Parent = p.Parent,
				Hidden = p.Hidden.GetValueOrDefault(),
				MirrorId = p.MirrorId,
				Path = ((p.Path != null) ? new List<double3>(p.Path) : null),
				RoofBulge = p.RoofBulge.GetValueOrDefault(),
				Motor = ((p.Motor == null) ? null : new PartMotor
				{
					Speed = p.Motor.Speed,
					Axis = p.Motor.Axis,
					Yoyo = p.Motor.Yoyo,
					SwingDeg = p.Motor.SwingDeg,
					Links = new List<int>(p.Motor.Links ?? new List<int>()),
					PistonLinks = ((p.Motor.PistonLinks != null) ? new List<int>(p.Motor.PistonLinks) : null)
				})
			};
			RebuildPartMesh(pv);
			pv.Tr.SetPositionAndRotation(new Vector3((float)p.P.x, (float)p.P.y, (float)p.P.z), PartView.QuatFromXyzRad(p.Rot));
			// Keeps the snapshot's radians alongside the quaternion built from them.
			pv.EulerRad = p.Rot;
			this._meshes.Add(pv);
			ApplyPartMaterial(pv, selected: false);
		}
		// Runs only after every view exists, because the steps below read the full part list.
		ApplyVis();
		RefreshBom();
		RebuildJoints();
		ApplyWallHoles();
		this._panel?.RefreshHierarchy();
	}

	private void RefreshBom()
	{
		// Refills `_bom` in place instead of replacing it, so anything holding that dictionary
		// sees the new counts.
		Dictionary<string, int> bom = BlueprintStats.BomOfParts(ScratchParts(), this._docKind, this._docBRole);
		this._bom.Clear();
		foreach (KeyValuePair<string, int> item in bom)
		{
			this._bom[item.Key] = item.Value;
		}
		this._panel?.RefreshBom();
	}

	/// <summary>
	/// Buildings get joints, supports, corner posts, openings, stone trim and wall flora; other
	/// kinds get joints only. Joint views come from a pool: existing ones are reused in order, new
	/// ones are added only when the pool runs short, and leftovers are deactivated rather than
	/// destroyed.
	/// </summary>
	private void RebuildJoints()
	{
		List<Part> all = ScratchParts();
		List<Part> deriv = this._derivedBuf;
		deriv.Clear();
		if (this._docKind == BlueprintKind.Building)
		{
			deriv.AddRange(Parts.ComputeJoints(all));
			deriv.AddRange(Parts.ComputeSupports(all));
			deriv.AddRange(Parts.ComputeCornerPosts(all));
			deriv.AddRange(Parts.ComputeOpenings(all));
			deriv.AddRange(Parts.ComputeStoneTrim(all));
			deriv.AddRange(Parts.ComputeWallFlora(all));
		}
		else
		{
			deriv.AddRange(Parts.ComputeJoints(all));
		}
		this._jointUsed = 0;
		for (int i = 0; i < deriv.Count; i++)
		{
			Part j = deriv[i];
			PartView pv;
			if (this._jointUsed < this._jointPool.Count)
			{
				pv = this._jointPool[this._jointUsed];
			}
			else
			{
				pv = new PartView(this._jointRoot, "joint" + this._jointUsed);
				this._jointPool.Add(pv);
			}
			this._jointUsed++;
			pv.Go.SetActive(value: true);
			// The seed comes from the position snapped to a half-unit grid, so a joint at the same
			// spot gets the same geometry on every rebuild. For example, x=1.3 gives round(2.6)=3
			// → 395.1, and z=0.2 gives round(0.4)=0, so the seed is 395.1.
			double seed = MathJs.Round(j.P.x * 2.0) * 131.7 + MathJs.Round(j.P.z * 2.0) * 57.9;
			MeshBuf m = PartMesh.BuildSizedPartGeometry(j.Kind, j.S.x, j.S.y, j.S.z, 0.0, seed, j.Mat);
			// Read before EnsureColor adds colors. A mesh with its own vertex colors gets a white
			// base so they are not tinted; otherwise the base color is taken from the material.
			bool hadColor = m.HasColor;
			m.EnsureColor();
			pv.Kind = j.Kind;
			pv.Mat = j.Mat;
			pv.Size = j.S;
			pv.Col = null;
			pv.Bake(m);
			pv.Tr.SetPositionAndRotation(new Vector3((float)j.P.x, (float)j.P.y, (float)j.P.z), PartView.QuatFromXyzRad(j.Rot));
			pv.Mr.sharedMaterial = this._matJoint;
			Color baseColor = (hadColor ? Color.white : Lin((j.Mat == "plank") ? 12892813 : ((j.Mat == "stone_plate") ? 13813931 : Pastel(MatColor(j.Mat)))));
			// A per-renderer property block leaves the shared `_matJoint` unchanged. Emission is
			// zeroed so a reused pooled view carries nothing over from its last use.
			pv.Mr.GetPropertyBlock(this._mpb);
			this._mpb.SetColor(ID_BASE, baseColor);
			this._mpb.SetColor(ID_EMIS, Color.black);
			this._mpb.SetFloat(ID_EMISI, 0f);
			pv.Mr.SetPropertyBlock(this._mpb);
		}
		for (int k = this._jointUsed; k < this._jointPool.Count; k++)
		{
			this._jointPool[k].Go.SetActive(value: false);
		}
	}

	/// <summary>
	/// Pairs `_meshes[i]` with `ToParts()[i]` by index, so the two lists must be in the same order.
	/// The Holed flag lets a wall whose holes are gone get its plain mesh back; walls that were
	/// never holed are left alone.
	/// </summary>
	private void ApplyWallHoles()
	{
		List<Part> all = ToParts();
		Dictionary<Part, List<WallHole>> holes = Parts.ComputeWallHoles(all);
		for (int i = 0; i < this._meshes.Count; i++)
		{
			PartView pv = this._meshes[i];
			if (i < all.Count)
			{
				Part p = all[i];
				if (holes.TryGetValue(p, out var hl) && hl.Count > 0)
				{
					MeshBuf m = PartMesh.BuildWallWithHoles(p, hl);
					m.EnsureColor();
					pv.Bake(m);
					pv.Holed = true;
				}
				else if (pv.Holed)
				{
					RebuildPartMesh(pv);
				}
			}
		}
	}

	/// <summary>
	/// Finds the lowest point among the renderer bounds and, for buildings, the bottoms of the
	/// derived supports, posts and openings (P.y − |S.y|/2). It then shifts every part so that
	/// point sits at y=0. For example, a support at y=0.5 with height 2 reaches −0.5, so all parts
	/// rise by 0.5.
	/// </summary>
	private List<Part> FloorAlignedParts()
	{
		List<Part> all = ToParts();
		double minY = double.PositiveInfinity;
		for (int i = 0; i < this._meshes.Count; i++)
		{
			double bot = this._meshes[i].Mr.bounds.min.y;
			if (bot < minY)
			{
				minY = bot;
			}
		}
		if (this._docKind == BlueprintKind.Building)
		{
			List<Part> probe = new List<Part>(32);
			probe.AddRange(Parts.ComputeSupports(all));
			probe.AddRange(Parts.ComputeCornerPosts(all));
			probe.AddRange(Parts.ComputeOpenings(all));
			for (int j = 0; j < probe.Count; j++)
			{
				Part q = probe[j];
				double da = q.P.y - System.Math.Abs(q.S.y) / 2.0;
				if (da < minY)
				{
					minY = da;
				}
			}
		}
		// With no meshes and no probes minY stays infinite, and offsets under 0.0001 are skipped,
		// so the parts come back unmoved.
		if (!double.IsInfinity(minY) && System.Math.Abs(minY) > 0.0001)
		{
			for (int k = 0; k < all.Count; k++)
			{
				double3 p2 = all[k].P;
				p2.y -= minY;
				all[k].P = p2;
			}
		}
		return all;
	}

	// ── Dispose ───────────────────────────────────────────────────────────────
	public void Dispose()
	{
		// Unregisters the window and releases pointer lock and ambient settings before destroying
		// the objects below.
		this._unregWindow?.Invoke();
		ReleasePointerLock();
		RestoreAmbient();
		this._panel?.Dispose();
		this._panel = null;
		this._panel3D?.Dispose();
		this._panel3D = null;
		this._gizmo?.Dispose();
		for (int i = 0; i < this._meshes.Count; i++)
		{
			this._meshes[i].Destroy();
		}
		this._meshes.Clear();
		for (int j = 0; j < this._jointPool.Count; j++)
		{
			this._jointPool[j].Destroy();
		}
		this._jointPool.Clear();
		CancelPaste();
		ClearWirePreview();
		ClearCutLine();
		// Materials, the volume profile, tree meshes and leaf material are created by the editor,
		// so it destroys them; tree batches are released instead.
		if (this._matOpaque != null)
		{
			UnityEngine.Object.Destroy(this._matOpaque);
		}
		if (this._matGlass != null)
		{
			UnityEngine.Object.Destroy(this._matGlass);
		}
		if (this._matJoint != null)
		{
			UnityEngine.Object.Destroy(this._matJoint);
		}
		if (this._matGround != null)
		{
			UnityEngine.Object.Destroy(this._matGround);
		}
		if (this._matSky != null)
		{
			UnityEngine.Object.Destroy(this._matSky);
		}
		if (this._volProfile != null)
		{
			UnityEngine.Object.Destroy(this._volProfile);
			this._volProfile = null;
			this._dof = null;
		}
		if (this._envTreeBatch != null)
		{
			for (int j = 0; j < this._envTreeBatch.Length; j++)
			{
				this._envTreeBatch[j]?.Release();
			}
			this._envTreeBatch = null;
		}
		if (this._envTreeMesh != null)
		{
			for (int k = 0; k < this._envTreeMesh.Length; k++)
			{
				if (this._envTreeMesh[k] != null)
				{
					UnityEngine.Object.Destroy(this._envTreeMesh[k]);
				}
			}
			this._envTreeMesh = null;
		}
		if (this._envLeafMat != null)
		{
			UnityEngine.Object.Destroy(this._envLeafMat);
			this._envLeafMat = null;
		}
		this._envGrassOk = false;
		this._envTreeOk = false;
		if (this._root != null)
		{
			UnityEngine.Object.Destroy(this._root.gameObject);
		}
		// Clears the static instance only if it still points at this editor.
		if (_inst == this)
		{
			_inst = null;
		}
	}

	/// <summary>
	/// Adds a row only the first time an id is seen, so the first name and icon for an id win.
	/// </summary>
	private static void AddSkinTarget(string id, string name, string icon, ref SkinTargetScope a)
	{
		if (a.seen.Add(id))
		{
			a.outList.Add(new SkinTargetRow
			{
				Id = id,
				Name = name,
				Icon = icon
			});
		}
	}

	private struct SkinTargetScope
	{
		public HashSet<string> seen;

		public List<SkinTargetRow> outList;
	}

	private sealed class ClipEntry
	{
		public Part P;

		public Vector3 Rel;

		public Quaternion Rot;
	}

	/// <summary>
	/// Holds one document's state, including its own history. HistIdx starts at −1, before any
	/// snapshot exists.
	/// </summary>
	private sealed class Doc
	{
		public int Id;

		public BlueprintKind Kind;

		public WeaponLineKind Line;

		public WeaponRole Role;

		public string BpId;

		public List<Part> Parts = new List<Part>();

		public List<List<Part>> Hist = new List<List<Part>>();

		public int HistIdx = -1;

		public string SavedSig = "";

		public string Name = "";

		public string BRole = "voxel_building";

		public List<string> Orbs = new List<string>();
	}

	private struct CascKid
	{
		public PartView Mesh;

		public Vector3 Pos0;

		public Quaternion Quat0;
	}

	private struct GroupBase
	{
		public Vector3 P;

		public Quaternion Q;

		public double3 S;
	}

	private struct ObjDrag
	{
		public Vector3 G0;

		public Dictionary<PartView, Vector3> Base;

		public bool Active;

		public Vector2 S;
	}

	private struct PoseBase
	{
		public Vector3 P;

		public Quaternion Q;
	}

	/// <summary>
	/// Caches shader property ids once so the property block calls avoid string lookups.
	/// SWAP_BLOCKED lists part kinds by string.
	/// </summary>
	static Builder3DEditor()
	{
		ID_BASE = Shader.PropertyToID("_BaseColor");
		ID_EMIS = Shader.PropertyToID("_EmissionColor");
		ID_EMISI = Shader.PropertyToID("_EmissionIntensity");
		ID_STYLE = Shader.PropertyToID("_StyleStrength");
		ID_SKY_TOP = Shader.PropertyToID("_TopColor");
		ID_SKY_HOR = Shader.PropertyToID("_HorizonColor");
		ID_SKY_BEL = Shader.PropertyToID("_GroundColor");
		ID_SKY_FALL = Shader.PropertyToID("_Falloff");
		SWAP_BLOCKED = new HashSet<string>();
		SWAP_BLOCKED.Add("mount");
		SWAP_BLOCKED.Add("wire");
		SWAP_BLOCKED.Add("generator");
		SWAP_BLOCKED.Add("propeller");
		SWAP_BLOCKED.Add("motor");
		SWAP_BLOCKED.Add("engine");
		SWAP_BLOCKED.Add("feeder");
		SWAP_BLOCKED.Add("wheel");
	}
}

/// <summary>빌더의 Tick을 매 프레임 LateUpdate에서 호출하는 호스트.</summary>
public sealed class Builder3DRunner : MonoBehaviour
{
	internal Builder3DEditor Owner;

	private void LateUpdate()
	{
		// Uses unscaled time so Tick keeps running when the time scale is zero; a null Owner skips
		// the tick.
		Owner?.Tick(Time.unscaledDeltaTime);
	}
}

/// <summary>빌더 패널을 카메라 앞 3D 홀로그램 판에 띄우는 WorldCard(UIToolkit→RenderTexture→Plate) 어댑터.</summary>
public sealed class BuilderPanel3DHost : IDisposable
{
	private const int RT_WIDTH = 1600;

	private const float DISTANCE = 1.25f;

	private const float VIEW_FIT = 0.94f;

	private readonly WorldCardHost _host;

	private readonly WorldCardHost.Plate _plate;

	private readonly Camera _cam;

	public VisualElement Root => _host.Root;

	private BuilderPanel3DHost(WorldCardHost host, WorldCardHost.Plate plate, Camera cam)
	{
		_host = host;
		_plate = plate;
		_cam = cam;
	}

	/// <summary>
	/// Returns null if the parent or camera is missing or host creation fails. The aspect is raised
	/// to at least 1.25 and the height is clamped to 800–1100. For example, 1920×1080 gives
	/// 1600/1.778 = 900, while a 4:3 screen gives 1200, clamped to 1100.
	/// </summary>
	public static BuilderPanel3DHost Create(Transform parent, Camera cam)
	{
		if (parent == null || cam == null)
		{
			return null;
		}
		float aspect = ((Screen.height > 0) ? ((float)Screen.width / (float)Screen.height) : cam.aspect);
		aspect = Mathf.Max(1.25f, aspect);
		int rtH = Mathf.Clamp(Mathf.RoundToInt(RT_WIDTH / aspect), 800, 1100);
		WorldCardHost host = WorldCardHost.Create(parent, "Builder3DHologram", RT_WIDTH, rtH);
		if (host == null)
		{
			return null;
		}
		WorldCardHost.Plate plate = host.NewPlate("Builder3DHologramPlate", host.Go.transform, 30);
		plate.SetUv(new Rect(0f, 0f, 1f, 1f), 1f);
		plate.R.enabled = true;
		host.SetHologram(new Color(0.93f, 1f, 1f, 1f), 0.11f);
		host.EnableInput(plate, () => cam);
		BuilderPanel3DHost result = new BuilderPanel3DHost(host, plate, cam);
		result.UpdatePose();
		return result;
	}

	/// <summary>
	/// Measures the view width and height at DISTANCE, keeps 94% of each, then fits the texture
	/// aspect: it fills the width first and shrinks to the height if the plate would be too tall.
	/// The plate faces along the camera's rotation.
	/// </summary>
	public void UpdatePose()
	{
		if (!(_cam == null) && !(_plate?.T == null))
		{
			Transform camT = _cam.transform;
			Vector3 center = _cam.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, DISTANCE));
			Vector3 left = _cam.ViewportToWorldPoint(new Vector3(0f, 0.5f, DISTANCE));
			Vector3 right = _cam.ViewportToWorldPoint(new Vector3(1f, 0.5f, DISTANCE));
			Vector3 bottom = _cam.ViewportToWorldPoint(new Vector3(0.5f, 0f, DISTANCE));
			Vector3 top = _cam.ViewportToWorldPoint(new Vector3(0.5f, 1f, DISTANCE));
			float availW = Vector3.Distance(left, right) * VIEW_FIT;
			float availH = Vector3.Distance(bottom, top) * VIEW_FIT;
			if (availW >= 0.01f && availH >= 0.01f)
			{
				float rtAspect = ((_host.Rt != null && _host.Rt.height > 0) ? ((float)_host.Rt.width / (float)_host.Rt.height) : 1f);
				float width = availW;
				float height = width / rtAspect;
				if (height > availH)
				{
					height = availH;
					width = height * rtAspect;
				}
				Transform t = _plate.T;
				t.SetPositionAndRotation(center, camT.rotation);
				t.localScale = new Vector3(width, height, 1f);
			}
		}
	}

	/// <summary>
	/// Both conversions delegate to the host using this plate and camera.
	/// </summary>
	public Vector2 ScreenToPanel(Vector2 screenBottomLeft)
	{
		return _host.ScreenBottomLeftToPanel(_plate, _cam, screenBottomLeft);
	}

	public Vector2 PanelToScreen(Vector2 panelPoint)
	{
		return _host.PanelToScreenBottomLeft(_plate, _cam, panelPoint);
	}

	public void Dispose()
	{
		// Input is disabled before the plate is destroyed, so no input handling reaches a
		// destroyed plate.
		_host.DisableInput();
		if (_plate?.T != null)
		{
			UnityEngine.Object.Destroy(_plate.T.gameObject);
		}
		_host.Dispose();
	}
}
}

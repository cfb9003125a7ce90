/*
 * Builds the editor's parts: three shared materials, per-part color and glow, default shapes per
 * material key, adding and removing parts and the single grip, the selection set and its gizmo,
 * group move and scale, parent links with visibility and child follow, and undo snapshots. Every
 * part is a PartView in _meshes. Parent links are integer ids, and walks over them stop on
 * repeats. Group and cascade edits read a snapshot taken before the drag, so CaptureGroup or
 * CaptureCascade must run first. Most committed edits end with RefreshBom, RebuildJoints and
 * PushHistory.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Build;
using FenleZo.Sim;
using FenleZo.UI;
using FenleZo.UI.Builder3D;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace FenleZo.Render.Builder3D
{
    public sealed partial class Builder3DEditor : IBuilder3DHost, IUIWindow
    {
        /// <summary>
        /// All three materials come from one shader and differ only in property values. DontSave
        /// keeps them out of saved scenes.
        /// </summary>
        void BuildMaterials()
        {
            var sh = Shader.Find("FenleZo/BuilderPart");
            if (sh == null) Debug.LogError("[Builder3D] 셰이더 'FenleZo/BuilderPart' 를 찾지 못했습니다 — BuildFixups.CUSTOM_SHADERS 등록 확인(빌드에서만 스트립되는 함정).");
            _matOpaque = new Material(sh) { name="b3-part", hideFlags=HideFlags.DontSave };
            _matJoint  = new Material(sh) { name="b3-joint", hideFlags=HideFlags.DontSave };
            _matGlass  = new Material(sh) { name="b3-glass", hideFlags=HideFlags.DontSave };
            // Glass uses alpha blending without depth writes, draws both faces, and sits in render
            // queue 3000 so it is drawn after opaque geometry.
            _matGlass.SetFloat("_SrcBlend",(float)BlendMode.SrcAlpha); _matGlass.SetFloat("_DstBlend",(float)BlendMode.OneMinusSrcAlpha); _matGlass.SetFloat("_ZWrite",0); _matGlass.SetFloat("_Cull",(float)CullMode.Off); _matGlass.SetFloat("_Alpha",0.4f); _matGlass.renderQueue=3000;
            _matOpaque.SetFloat(ID_STYLE,1f); _matJoint.SetFloat(ID_STYLE,0.85f); _matGlass.SetFloat(ID_STYLE,0.7f);
        }
        /// <summary>
        /// A null key is looked up as an empty string. A key not found in the table falls back to a
        /// fixed brown hex.
        /// </summary>
        static int MatColor(string key) => Materials.MatByKey.TryGetValue(key ?? "", out var m) ? m.Top : 0xB98A52;
        /// <summary>
        /// Softens a color in HSL: saturation is scaled by 0.62 and lightness is remapped to
        /// 0.5..0.92. For example, l=0 becomes 0.5 and l=1 becomes 0.92. The work is done on the
        /// linear values, not on sRGB.
        /// </summary>
        static int Pastel(int hex) { var c=Parts.HexToLinear(hex); RgbToHsl(c.x,c.y,c.z,out var h,out var s,out var l); HslToRgb(h, s*0.62, 0.5+l*0.42, out var r,out var g,out var b); return Parts.LinearToHex(new double3(r,g,b)); }
        static void RgbToHsl(double r,double g,double b,out double h,out double s,out double l)
        {
            double mx=Math.Max(r,Math.Max(g,b)), mn=Math.Min(r,Math.Min(g,b)); double hh=0,ss=0,ll=(mn+mx)*0.5;
            // Saturation uses a different divisor below and above mid lightness. Pure red (1,0,0)
            // gives mx=1, mn=0, l=0.5, d=1, s=1 and h=0. Gray (mn==mx) keeps h=s=0.
            if (mn!=mx){ double d=mx-mn; ss = ll<=0.5? d/(mx+mn): d/(2-mx-mn);
                // Adding 6 when g<b keeps hue non-negative before it is divided into the 0..1
                // range.
                if (mx==r) hh=(g-b)/d + (g<b?6:0); else if (mx==g) hh=(b-r)/d + 2; else hh=(r-g)/d + 4; hh/=6; }
            h=hh;s=ss;l=ll;
        }
        /// <summary>
        /// t is wrapped once, which is enough because callers shift a 0..1 hue by at most 1/3.
        /// </summary>
        static double Hue2Rgb(double p,double q,double t){ if(t<0)t+=1; if(t>1)t-=1; if(t<1/6.0) return p+(q-p)*6*t; if(t<0.5) return q; if(t<2/3.0) return p+(q-p)*(2/3.0-t)*6; return p; }
        static void HslToRgb(double h,double s,double l,out double r,out double g,out double b)
        {
            if(s==0){ r=g=b=l; return; }
            // For h=0, s=1, l=0.5: q=1 and p=0, so r=1 while g and b come out 0. That is red
            // again, mirroring RgbToHsl.
            double q = l<=0.5? l*(1+s): l+s-l*s, p=2*l-q;
            r=Hue2Rgb(p,q,h+1/3.0); g=Hue2Rgb(p,q,h); b=Hue2Rgb(p,q,h-1/3.0);
        }
        /// <summary>
        /// Alpha is always 1. Transparency for glass comes from the material's _Alpha, not from
        /// this color.
        /// </summary>
        static Color Lin(int hex){ var c=Parts.HexToLinear(hex); return new Color((float)c.x,(float)c.y,(float)c.z,1f); }
        /// <summary>
        /// These keys get a white albedo so the colors baked into their mesh show through.
        /// </summary>
        static bool IsVertexColorMat(string key) => key=="plank" || key=="stone_plate" || key=="cement" || key=="dirt" || key=="timber" || key=="plaster" || key=="brick";
        Material MatFor(string key) => key=="glass" ? _matGlass : _matOpaque;
        /// <summary>
        /// The renderer gets a shared material, and its color and glow are written through the _mpb
        /// property block. Runs after every mesh rebuild and on every selection refresh.
        /// </summary>
        void ApplyPartMaterial(PartView pv, bool selected)
        {
            pv.Mr.sharedMaterial = MatFor(pv.Mat);   // (글자재 클릭 재료표시) 공유 재료를 직접 바꾸지 않고 PropertyBlock으로만 색 전달 — 아래 _mpb.
            bool lamp = pv.Mat=="lamp_block", mount = pv.Mat=="mount";
            // Priority order: mount highlight, then the explicit Col override, then white for
            // vertex-colored meshes (box meshes excepted), then the raw table color for lamp and
            // glass, then the pastel of the table color.
            Color albedo = mount ? Lin(0xFF3DF0)   // grip 컬렉션(코덱스 isMount) — 강조색.
                 : pv.Col.HasValue ? Lin(pv.Col.Value)
                 : IsVertexColorMat(pv.Mat) || (pv.Buf!=null && pv.Buf.HasColor && pv.Kind!="box") ? Color.white
                 : (lamp || pv.Mat=="glass") ? Lin(MatColor(pv.Mat)) : Lin(Pastel(MatColor(pv.Mat)));
            // 램프·그랩은 자발광.
            Color emis = mount ? Lin(0xFF3DF0) : (lamp ? Lin(MatColor("lamp_block")) : Lin(0xFFD36A));
            // Mount and lamp glow even when unselected. Other parts glow only while selected, at
            // 0.16 with the fixed warm color.
            float emisI = mount ? (selected?0.95f:0.55f) : lamp ? (selected?1.2f:0.85f) : (selected?0.16f:0f);
            // The current block is read first so other properties already set on the renderer
            // survive. Only these three values are overwritten.
            pv.Mr.GetPropertyBlock(_mpb);
            _mpb.SetColor(ID_BASE, albedo); _mpb.SetColor(ID_EMIS, emis); _mpb.SetFloat(ID_EMISI, emisI);
            pv.Mr.SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// Built lazily once into a static set. It holds every key after "dirt" in Materials.List
        /// except the five listed, so the list order decides membership. If "dirt" were absent,
        /// FindIndex gives -1 and the scan starts at index 0.
        /// </summary>
        static bool PartOnly(string key) { if (_partOnlySet==null){ int i0=Array.FindIndex(Materials.List, m=>m.Key=="dirt"); var except = new HashSet<string>{"mount","glass","plaster","timber","brick"}; _partOnlySet = new HashSet<string>(); for(int i=i0+1;i<Materials.List.Length;i++) if (!except.Contains(Materials.List[i].Key)) _partOnlySet.Add(Materials.List[i].Key);} return _partOnlySet.Contains(key); }
        /// <summary>
        /// Fixed parts keep their size under shape change and group scaling, and cannot change
        /// material.
        /// </summary>
        static bool IsFixed(PartView pv) => pv.Mat=="mount" || pv.Kind=="wiretube" || PartOnly(pv.Mat);
        /// <summary>
        /// The part-only check comes first, so any key in that set gets the 0.3 box whatever later
        /// branches say. Keys matched by no branch get a 0.35 sphere.
        /// </summary>
        static (string Kind,double3 Size) DefaultShape(string key) => PartOnly(key) ? ("box", new double3(0.3,0.3,0.3))
            : key=="plank" ? ("plank", new double3(1.4,0.18,0.6))
            : key=="stone_plate" ? ("stoneplate", new double3(1.2,0.35,1.2))
            : key=="cement" ? ("brickwall", new double3(1.4,1.0,0.4))
            : key=="dirt" ? ("dirtblock", new double3(1.0,0.5,1.0))
            : key=="iron_plate" ? ("box", new double3(1.0,0.08,1.0))
            : key=="nail" ? ("nail", new double3(0.18,0.72,0.18))
            : key=="wire" ? ("cylinder", new double3(0.10,1.0,0.10))
            : key=="motor" ? ("motor", new double3(0.5,0.5,0.5))
            : key=="engine" ? ("engine", new double3(0.6,0.5,1.2))
            : (key=="propeller" || key=="wheel" || key=="feeder") ? ("cylinder", new double3(0.5,0.15,0.5))
            : key=="lamp_block" ? ("bevelbox", new double3(0.4,0.4,0.4))
            : key=="plaster" ? ("box", new double3(2.0,1.8,0.26))
            : key=="timber" ? ("box", new double3(0.18,1.6,0.18))
            : key=="brick" ? ("box", new double3(2.0,1.1,0.22))
            : key=="glass" ? ("box", new double3(0.8,0.8,0.08))
            : ("sphere", new double3(0.35,0.35,0.35));

        void RebuildPartMesh(PartView pv)
        {
            // A mount ignores Size and uses grip geometry. A part with a Path becomes a tube of
            // radius 0.055 along it. Everything else is built from Kind and Size.
            MeshBuf buf = pv.Mat=="mount" ? PartMesh.BuildGripGeometry() : pv.Path!=null ? PartMesh.BuildWireGeometry(pv.Path,0.055) : PartMesh.BuildSizedPartGeometry(pv.Kind,pv.Size.x,pv.Size.y,pv.Size.z,pv.RoofBulge,pv.Id,pv.Mat);
            // Holed is cleared because the mesh was just rebuilt from scratch.
            buf.EnsureColor(); pv.Bake(buf); pv.Holed = false;
        }

        /// <summary>
        /// With commit=false the caller must itself run selection, BOM, joints and history, which
        /// lets batches record a single undo step.
        /// </summary>
        PartView AddPart(string kind, Vector3? at, double3 size, string matKey, float baseY=0f, bool commit=true)
        {
            int id=NextId(); var pv=new PartView(_modelRoot,"part"+id){ Kind=kind, Mat=matKey, Size=size, Id=id };
            RebuildPartMesh(pv);
            // Without a position, parts spiral out from the orbit target at 2.399 rad per step
            // with radius 0.55+0.22*sqrt(n). n=0 lands on the target, and n=4 lands at radius
            // 0.99. The bottom sits at y=0 either way.
            if (at!=null) pv.Tr.position = new Vector3(at.Value.x, baseY + (float)size.y*0.5f, at.Value.z);
            else { int n=_addCount++; double a=n*2.399, rOrb = n==0?0:0.55+0.22*Math.Sqrt(n); pv.Tr.position = new Vector3(_orbitTarget.x+(float)(Math.Cos(a)*rOrb), (float)size.y*0.5f, _orbitTarget.z+(float)(Math.Sin(a)*rOrb)); }
            _meshes.Add(pv); ApplyPartMaterial(pv,false);
            // The mirror twin is made before the commit block, so the same history snapshot
            // contains it.
            if (_mirror) MakeMirrorTwin(pv);
            if (commit){ Select(pv); RefreshBom(); RebuildJoints(); PushHistory(); }
            return pv;
        }
        void AddMassInternal(string matKey, Vector3? at=null, float baseY=0f)
        { _activeMat = matKey; var (kind,size) = DefaultShape(matKey); AddPart(kind, at, size, matKey, baseY); }
        /// <summary>
        /// Acts only on the primary selection. It is a silent no-op when nothing is selected or the
        /// part is fixed.
        /// </summary>
        void SetSelShapeInternal(string kind){ if (_sel==null || IsFixed(_sel)) return; _sel.Kind=kind; RebuildPartMesh(_sel); ApplyPartMaterial(_sel,true); RefreshBom(); RebuildJoints(); PushHistory(); }
        public bool CanSwapMaterial(string matKey) => !string.IsNullOrEmpty(matKey) && !SWAP_BLOCKED.Contains(matKey) && !PartOnly(matKey);
        /// <summary>
        /// With no GameRoot or no Sim, every non-empty key counts as unlocked.
        /// </summary>
        public bool IsMatUnlocked(string matKey)
        { if (string.IsNullOrEmpty(matKey)) return false; var sim = GameRoot.I!=null? GameRoot.I.Sim : null; if (sim==null) return true; return sim.DiscoveredMats.Contains(matKey); }
        public void SetSelMaterial(string matKey)
        {
            if (!CanSwapMaterial(matKey)) { Flash("이 재료로는 바꿀 수 없어요"); return; }
            SyncSelList(); if (_selList.Count==0){ Flash("매스를 먼저 선택하세요"); return; }
            // Skips fixed parts, parts already using the key, and parts whose current material is
            // itself not swappable. n counts the changes.
            int n=0; for (int i=0;i<_selList.Count;i++){ var pv=_selList[i]; if (IsFixed(pv) || pv.Mat==matKey || !CanSwapMaterial(pv.Mat)) continue; pv.Mat=matKey; RebuildPartMesh(pv); ApplyPartMaterial(pv,true); n++; }
            // Nothing is recorded when no part changed, so a rejected swap leaves no empty undo
            // step.
            if (n==0){ Flash("이 매스는 재료를 바꿀 수 없어요"); return; } _activeMat=matKey; RefreshBom(); RebuildJoints(); PushHistory();
        }
        /// <summary>
        /// Passing null clears the override. Mount parts are skipped, and history is pushed only if
        /// at least one color actually changed.
        /// </summary>
        public void SetSelColor(int? rgbHex){ SyncSelList(); if (_selList.Count==0){ Flash("매스를 먼저 선택하세요"); return; } int n=0; for(int i=0;i<_selList.Count;i++){ var pv=_selList[i]; if (pv.Mat=="mount") continue; if(pv.Col!=rgbHex){ pv.Col=rgbHex; ApplyPartMaterial(pv,true); n++; } } if(n==0) return; PushHistory(); }

        /// <summary>
        /// p is the wanted center. baseY = p.y - s.y/2 makes AddPart put the center back at p.y;
        /// for example, p.y=1.2 and s.y=2.4 give baseY=0.
        /// </summary>
        PartView SpawnPart(string kind, Vector3 p, double3 s, string mat)
        { return AddPart(kind, p, s, mat, baseY:(float)(p.y - s.y*0.5), commit:false); }
        /// <summary>
        /// Adds four 2.4-high plaster walls around a 4 by 3 footprint: two at z±1.5 and two at x±2.
        /// Existing parts are kept. The last wall is selected and the batch becomes one history
        /// step.
        /// </summary>
        public void MakeBuilding(){ _docKind=BlueprintKind.Building; float cx=_orbitTarget.x, cz=_orbitTarget.z;
            SpawnPart("box", new Vector3(cx, 1.20f, cz+1.5f), new double3(4.0,2.4f,0.28f), "plaster");
            SpawnPart("box", new Vector3(cx, 1.20f, cz-1.5f), new double3(4.0,2.4f,0.28f), "plaster");
            SpawnPart("box", new Vector3(cx-2.0f, 1.20f, cz), new double3(0.28f,2.4f,3.0), "plaster");
            var r=SpawnPart("box", new Vector3(cx+2.0f, 1.20f, cz), new double3(0.28f,2.4f,3.0), "plaster");
            Select(r); RefreshBom(); RebuildJoints(); PushHistory(); }
        /// <summary>
        /// At most one mount exists, so an old one is removed first. The new grip always sits at y
        /// 0.6 (given point) or 0.7 (orbit target).
        /// </summary>
        void AddGripInternal(Vector3? at=null){ var old=_meshes.Find(m=>m.Mat=="mount"); if (old!=null) RemovePartView(old);
            var size=new double3(0.24,0.24,0.30); int id=NextId(); var pv=new PartView(_modelRoot,"grip"+id){Kind="box",Mat="mount",Size=size,Id=id};
            RebuildPartMesh(pv); pv.Tr.position = at!=null? new Vector3(at.Value.x,0.6f,at.Value.z) : new Vector3(_orbitTarget.x,0.7f,_orbitTarget.z);
            _meshes.Add(pv); ApplyPartMaterial(pv,false); _docKind=BlueprintKind.Grip; Select(pv); RefreshBom(); PushHistory(); }
        /// <summary>
        /// The grip leaves the selection and the gizmo is refreshed before the part is destroyed.
        /// </summary>
        void RemoveGripInternal(){ var g=_meshes.Find(m=>m.Mat=="mount"); if (g==null) return; if (_selSet.Contains(g)){ _selSet.Remove(g); RefreshSelection(null); } RemovePartView(g); RefreshBom(); PushHistory(); }
        void RemovePartView(PartView pv){ _meshes.Remove(pv); _selSet.Remove(pv); if (_sel==pv) _sel=null; pv.Destroy(); }

        /// <summary>
        /// Additive mode toggles membership. A part toggled off is not passed as primary, so
        /// RefreshSelection falls back to the last listed member. Wire editing ends before any real
        /// selection.
        /// </summary>
        void Select(PartView pv, bool additive=false){ if (_wireEdit!=null && pv!=null) ExitWireEdit(); if (additive && pv!=null){ if(!_selSet.Add(pv)) _selSet.Remove(pv);} else { _selSet.Clear(); if (pv!=null) _selSet.Add(pv);} RefreshSelection(pv!=null && _selSet.Contains(pv)? pv : null); }
        void SelectMany(List<PartView> list, bool add=false){ if(!add) _selSet.Clear(); for(int i=0;i<list.Count;i++) _selSet.Add(list[i]); RefreshSelection(list.Count>0?list[list.Count-1]:null); }
        /// <summary>
        /// _selList follows HashSet enumeration order, which is not insertion order, so the "last"
        /// fallback follows that order.
        /// </summary>
        void SyncSelList(){ _selList.Clear(); foreach(var m in _selSet) _selList.Add(m); }
        void RefreshSelection(PartView primary)
        {
            // Every part is repainted so only current members keep the selection glow.
            for(int i=0;i<_meshes.Count;i++) ApplyPartMaterial(_meshes[i], _selSet.Contains(_meshes[i]));
            SyncSelList(); _sel = primary!=null && _selSet.Contains(primary)? primary : (_selList.Count>0? _selList[_selList.Count-1] : null);
            if (_selList.Count==0){ _gizmo.Detach(); }
            else if (_selList.Count==1){ _gizmo.SetMode(GizmoMode.Object); var s=_selList[0]; _gizmo.Attach(s, new Vector3((float)s.Size.x,(float)s.Size.y,(float)s.Size.z)); }
            else { var b=WorldBoundsOf(_selList); _groupProxy.Position=b.center; _groupProxy.Rotation=Quaternion.identity;
                   // With several parts, the gizmo drives an unrotated proxy at the union bounds
                   // center, with each axis at least 0.5 so small groups stay grabbable.
                   _gizmo.SetMode(GizmoMode.Group); _gizmo.Attach(_groupProxy, new Vector3(Mathf.Max(b.size.x,0.5f),Mathf.Max(b.size.y,0.5f),Mathf.Max(b.size.z,0.5f))); }
            RefreshBom(); _panel?.RefreshHierarchy(); _panel?.RefreshMotor(); _panel?.RefreshStats();
        }
        /// <summary>
        /// Uses renderer world bounds. An empty list gives zero-size bounds at the origin.
        /// </summary>
        static Bounds WorldBoundsOf(List<PartView> list){ if(list.Count==0) return new Bounds(Vector3.zero, Vector3.zero);
            var b=list[0].Mr.bounds; for(int i=1;i<list.Count;i++) b.Encapsulate(list[i].Mr.bounds); return b; }
        /// <summary>
        /// Snapshots pose and size of each member plus the proxy centroid. Group moves and scales
        /// are always computed from this snapshot, so repeated calls during one drag do not
        /// compound.
        /// </summary>
        void CaptureGroup(){ _groupBase = new Dictionary<PartView, GroupBase>(_selSet.Count); _groupCentroid=_groupProxy.Position; _groupSize0=_gizmo.GetSize();
            foreach(var m in _selSet) _groupBase[m]=new GroupBase{ P=m.Tr.position, Q=m.Tr.rotation, S=m.Size }; }
        /// <summary>
        /// The delta is measured from the captured centroid; a proxy moved by (1,0,0) shifts every
        /// member by (1,0,0) from its captured position.
        /// </summary>
        void ApplyGroupMove(){ if (_groupBase==null) return; Vector3 delta = _groupProxy.Position - _groupCentroid;
            foreach(var kv in _groupBase) kv.Key.Tr.position = kv.Value.P + delta; }
        void ApplyGroupScale(float f){ if (_groupBase==null) return;
            foreach(var kv in _groupBase){ var pv=kv.Key; var b=kv.Value;
                // Positions scale about the centroid: a part at x=2 with centroid 0 and f=1.5 ends
                // at x=3. Fixed parts move but keep their size.
                pv.Tr.position = _groupCentroid + (b.P - _groupCentroid)*f;
                if (!IsFixed(pv)){ pv.Size = new double3(b.S.x*f, b.S.y*f, b.S.z*f); RebuildPartMesh(pv); ApplyPartMaterial(pv,true); } }
            RefreshBom(); }
        /// <summary>
        /// First finds the lowest bottom of the group, using each part's most vertical local axis.
        /// Heights and bottoms then scale from that floor while x and z stay at the snapshot.
        /// Example with floor 0 and f=1.5: a part with bottom 2 and height 1 gets bottom 3, height
        /// 1.5 and center 3.75.
        /// </summary>
        void ApplyGroupScaleY(float f){ if (_groupBase==null) return; double minBot=double.PositiveInfinity;
            foreach(var kv in _groupBase){ int ax=VertAxis(kv.Value.Q); minBot = Math.Min(minBot, kv.Value.P.y - Comp(kv.Value.S,ax)/2.0); }
            foreach(var kv in _groupBase){ var pv=kv.Key; var b=kv.Value; int ax=VertAxis(b.Q); bool fixedPart=IsFixed(pv); double v0=Comp(b.S,ax); double v=fixedPart?v0:v0*f; double bot=minBot+(b.P.y-v0/2.0-minBot)*f;
                pv.Tr.position=new Vector3(b.P.x,(float)(bot+v/2.0),b.P.z);
                if(!fixedPart){ var sz=b.S; SetComp(ref sz,ax,v); pv.Size=sz; RebuildPartMesh(pv); ApplyPartMaterial(pv,true);} }
            RefreshBom(); }
        /// <summary>
        /// Index 0 is x and 1 is y; any other index reads or writes z.
        /// </summary>
        static double Comp(in double3 v,int i) => i==0?v.x: i==1?v.y:v.z;
        static void SetComp(ref double3 v,int i,double x){ if(i==0)v.x=x; else if(i==1)v.y=x; else v.z=x; }
        // 입는/세운 방향: 박스 로컬축 중 월드 +Y에 가장 가까운 축(0=X,1=Y,2=Z).
        static int VertAxis(Quaternion q){ int best=1; float bv=-1; for(int i=0;i<3;i++){ Vector3 v=(i==0)? Vector3.right : (i==1? Vector3.up : Vector3.forward); float d=Mathf.Abs((q*v).y); if(d>bv){bv=d;best=i;} } return best; }

        // ---- 그룹(코덱스: parent/childrenOf/isDescendant/demote/groupNest/groupToggleVisibility/applyVisibility) ----
        PartView MeshById(int id){ return _meshes.Find(m=>m.Id==id); }
        /// <summary>
        /// Walks up from id's parent, not id itself, and is true once ofId appears. A repeated id
        /// or a missing parent ends the walk as false.
        /// </summary>
        bool IsDescendant(int? id, int ofId){ PartView cur=id!=null?MeshById(id.Value):null; var seen=new HashSet<int>(); while(cur!=null){ int? p=cur.Parent; if(p==null||seen.Contains(p.Value)) return false; if(p.Value==ofId) return true; seen.Add(p.Value); cur=MeshById(p.Value);} return false; }
        /// <summary>
        /// Depth-first search that scans all parts for each popped id. It returns the shared
        /// _descBuf, which the next call overwrites.
        /// </summary>
        List<PartView> Descendants(PartView pv){ _descBuf.Clear(); var stack=new Stack<int>(); stack.Push(pv.Id); while(stack.Count>0){ int cid=stack.Pop(); for(int i=0;i<_meshes.Count;i++) if(_meshes[i].Parent==cid){ _descBuf.Add(_meshes[i]); stack.Push(_meshes[i].Id); } } return _descBuf; }
        /// <summary>
        /// A negative parentId unparents. Parenting to itself or to one of its own descendants is
        /// refused, which keeps the id graph free of cycles.
        /// </summary>
        public void Nest(int childId, int parentId){ int? pid = parentId<0? (int?)null : parentId; if(pid!=null && childId==pid.Value) return; var child=MeshById(childId); if(child==null) return; if(pid!=null && IsDescendant(pid, childId)) return; child.Parent=pid; _panel?.RefreshHierarchy(); }
        public void ToggleVisibility(int id){ var pv=MeshById(id); if(pv==null) return; pv.Hidden=!pv.Hidden; ApplyVis(); _panel?.RefreshHierarchy(); }
        /// <summary>
        /// A part is active only if it and every ancestor are not hidden; hiding A turns off its
        /// child B and grandchild C. The walk stops at a missing parent or a repeated id.
        /// </summary>
        void ApplyVis(){ for(int i=0;i<_meshes.Count;i++){ var pv=_meshes[i]; bool vis=!pv.Hidden; int? p=pv.Parent; var seen=new HashSet<int>(); while(vis && p!=null && !seen.Contains(p.Value)){ seen.Add(p.Value); var par=MeshById(p.Value); if(par==null) break; if(par.Hidden) vis=false; p=par.Parent; } pv.Go.SetActive(vis); } }
        // 핸들 이동 시 선택 매스의 자식이 월드 오프셋을 유지하며 따라간다.
        void CaptureCascade(){ if(_sel==null){ _cascKids=null; return; } _cascAnchor=_sel.Tr.position; _cascAnchorQ=_sel.Tr.rotation; var ks=Descendants(_sel); _cascKids=new List<CascKid>(ks.Count); for(int i=0;i<ks.Count;i++) _cascKids.Add(new CascKid{ Mesh=ks[i], Pos0=ks[i].Tr.position, Quat0=ks[i].Tr.rotation }); }
        /// <summary>
        /// Needs CaptureCascade at drag start. Moves shift every descendant by the anchor's delta.
        /// Rotation turns their offsets about the anchor and pre-multiplies their rotations. Other
        /// operations leave descendants where they are.
        /// </summary>
        void ApplyCascade(GizmoOp op){ if(_cascKids==null || _cascKids.Count==0 || _sel==null){ _panel?.RefreshXform(); return; }
            if(op==GizmoOp.Move || op==GizmoOp.Lift || op==GizmoOp.MoveAxis || op==GizmoOp.MovePlane){ var d=_sel.Tr.position - _cascAnchor; for(int i=0;i<_cascKids.Count;i++) _cascKids[i].Mesh.Tr.position = _cascKids[i].Pos0 + d; }
            else if(op==GizmoOp.Rotate){ var rot=_sel.Tr.rotation * Quaternion.Inverse(_cascAnchorQ); for(int i=0;i<_cascKids.Count;i++){ var k=_cascKids[i]; k.Mesh.Tr.position = rot*(k.Pos0 - _cascAnchor) + _cascAnchor; k.Mesh.Tr.rotation = rot*k.Quat0; } }
            _panel?.RefreshXform(); }

        /// <summary>
        /// During a motor preview, parts are first reset to their captured base pose so the
        /// snapshot stores rest positions. Each call returns a new list.
        /// </summary>
        public List<Part> ToParts(){ if(_motorPreview) foreach(var kv in _previewBase) kv.Key.Tr.SetPositionAndRotation(kv.Value.P, kv.Value.Q); var ps=new List<Part>(_meshes.Count); for(int i=0;i<_meshes.Count;i++) ps.Add(_meshes[i].ToPart()); return ps; }
        // 재사용 스크래치(할당 0): 슬롯 Part 객체를 매번 새로 만들지 않고 필드만 갱신해 GC 압박 제거. 길이=_meshes.Count.
        List<Part> ScratchParts(){ if(_motorPreview) foreach(var kv in _previewBase) kv.Key.Tr.SetPositionAndRotation(kv.Value.P, kv.Value.Q);
            // Pooled Part objects are reused and the pool only grows. The returned list is
            // overwritten by the next call, so callers must not keep it.
            _scratchParts.Clear();
            for(int i=0;i<_meshes.Count;i++){
                while (_partPool.Count <= i) _partPool.Add(new Part());
                // SyncEuler runs first so EulerRad matches the current rotation.
                var p=_partPool[i]; var pv=_meshes[i]; pv.SyncEuler();
                p.Kind=pv.Kind; p.Mat=pv.Mat; p.Col=pv.Col; p.Id=pv.Id;
                p.P=new double3(pv.Tr.position.x,pv.Tr.position.y,pv.Tr.position.z);
                p.S=pv.Size; p.R=pv.EulerRad; p.Parent=pv.Parent; p.Hidden=pv.Hidden? (bool?)true:null; p.MirrorId=pv.MirrorId;
                p.Path = pv.Path; p.Motor = pv.Motor;
                p.RoofBulge = pv.RoofBulge==0? (double?)null : pv.RoofBulge;
                _scratchParts.Add(p); }
            return _scratchParts; }
        /// <summary>
        /// Wall holes are applied before the snapshot. Any redo entries past _histIdx are dropped:
        /// with 5 entries and index 2, entries 3 and 4 go and the new one lands at index 3. Beyond
        /// 80 entries the oldest is removed.
        /// </summary>
        void PushHistory(){ ApplyWallHoles(); if (_histIdx+1<_history.Count) _history.RemoveRange(_histIdx+1, _history.Count-_histIdx-1); _history.Add(ToParts()); if (_history.Count>80) _history.RemoveAt(0); _histIdx=_history.Count-1; _panel?.RefreshStats(); _panel?.RefreshDocTabs(); }

    }
}

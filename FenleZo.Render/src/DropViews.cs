/*
 * Keeps one pooled GameObject for each simulated drop near the cull center. Sync walks sim.Drops
 * and skips drops that are discarded or outside the cull radius. It gets a view for each new drop,
 * styles it with ApplyLook, and places it from the physics fall pose or from terrain height. Views
 * whose drop was not seen in this call go back to the pool: with a dissolve if the drop is still
 * inside the radius, without one if it is outside. The _seen and _stale buffers are reused on
 * every call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FenleZo.Sim;
namespace FenleZo.Render{ public sealed class DropViews{const float SIZE=0.24f,PHYS_HALF=0.12f;readonly Dictionary<Drop,GameObject>_live=new();readonly ViewPool _pool;readonly HashSet<Drop>_seen=new();readonly List<Drop>_stale=new();Mesh _cubeMesh;
public int DebugLiveViewCount=>_live.Count;public int DebugSyncCallCount{get;private set;}public int DebugLastDropsCount{get;private set;}public int DebugLastSeenCount{get;private set;}public int DebugLastStaleCount{get;private set;}public int DebugSyncSimHash{get;private set;}public int DebugSyncDropsListHash{get;private set;}
/// <summary>
/// The pool factory keeps the first view's cube mesh, so ApplyLook can put it back after a view has
/// shown an art mesh.
/// </summary>
public DropViews(Transform parent){var mat=ViewMaterials.GetShared("drop_cube");_pool=new ViewPool(parent,()=>{var go=ViewPrimitives.Create(PrimitiveType.Cube,"DropView",mat);if(_cubeMesh==null)_cubeMesh=go.GetComponent<MeshFilter>().sharedMesh;return go;});}
static readonly Color DROP_COLOR=new Color(0.95f,0.80f,0.35f);
/// <summary>
/// Returns the vertical offset the caller adds: 0 for an art mesh, PHYS_HALF for the fallback cube.
/// </summary>
float ApplyLook(GameObject go,Drop d){
var a=DropArt.For(d.Item,d.X,d.Y);var mf=go.GetComponent<MeshFilter>();
if(a.Mesh!=null){mf.sharedMesh=a.Mesh;go.transform.localScale=Vector3.one*a.Size;
 // The low 8 bits of the tile hash map to 0..360, so a hash of 128 gives about 180.7°, and the
 // same tile always gets the same yaw.
 float yaw=(PropPalette.TreeHashU(d.X,d.Y,31)&255)/255f*360f;go.transform.rotation=Quaternion.Euler(0f,yaw,0f);
 ViewMaterials.SetColor(go.GetComponent<Renderer>(),a.Color);return 0f;
}
mf.sharedMesh=_cubeMesh;go.transform.localScale=Vector3.one*SIZE;go.transform.rotation=Quaternion.identity;
ViewMaterials.SetColor(go.GetComponent<Renderer>(),DROP_COLOR);return PHYS_HALF;}
public void Sync(FenleZo.Sim.Sim sim,int seed,Vector2 cullCenterTile,float viewR)
{DebugSyncCallCount++;DebugSyncSimHash=System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(sim);
var cullR2=ViewCulling.CullR2(viewR);_seen.Clear();var drops=sim.Drops;
DebugSyncDropsListHash=System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(drops);
DebugLastDropsCount=drops.Count;
for(int i=0;i<drops.Count;i++){var d=drops[i];if(d.Discarded)continue;
float cdx=d.X-cullCenterTile.x,cdy=d.Y-cullCenterTile.y;if(cdx*cdx+cdy*cdy>cullR2)continue;
_seen.Add(d);if(!_live.TryGetValue(d,out var go)){go=_pool.Acquire();_live[d]=go;}
float yOff=ApplyLook(go,d);
// A cube (yOff 0.12) keeps the physics pose height, while an art mesh (yOff 0) is lowered by 0.12.
if(PhysWorld.I!=null&&PhysWorld.I.Fall.TryGetPose(d,out var fp,out var fq)){fp.y-=(PHYS_HALF-yOff);go.transform.SetPositionAndRotation(fp,fq);}
else{var h=FenleZo.World.WorldGen.RenderHeightAt(seed,d.X,d.Y);var p=RenderConst.TileToWorld(d.X,d.Y,(float)h);p.y+=yOff+Mathf.Max(0f,d.Z);go.transform.position=p;}}
DebugLastSeenCount=_seen.Count;_stale.Clear();
// Stale keys are collected first because _live cannot be changed while it is being enumerated.
foreach(var kv in _live){if(!_seen.Contains(kv.Key))_stale.Add(kv.Key);}
DebugLastStaleCount=_stale.Count;
for(int i=0;i<_stale.Count;i++){var d=_stale[i];
// An unseen drop still inside the radius was discarded or left the sim rather than scrolled out of
// view, so it dissolves instead of vanishing.
if(d.X-cullCenterTile.x is var sx&&d.Y-cullCenterTile.y is var sy&&sx*sx+sy*sy<=cullR2){
 var go0=_live[d];DissolveFx.ReleaseWithDissolve(_pool,go0,DissolveStyle.Drop);}
else _pool.Release(_live[d]);_live.Remove(d);}}
}}

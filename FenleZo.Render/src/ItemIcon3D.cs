using System;
using System.Collections.Generic;
using UnityEngine;
using FenleZo.Build;
using FenleZo.UI;

namespace FenleZo.Render{
/// 아이템 한 계열의 3D 아이콘. 전용 카메라가 고정 무대의 모델을 찍어 RenderTexture 를 낸다 —
/// ItemIconCatalog.Render3D 가 이 문을 호출한다(Ensure()가 건다). 키 기반 캐시(LRU).
[DefaultExecutionOrder(120)]
public sealed class ItemIcon3D:MonoBehaviour{
 const int SIZE=128,MAX_CACHE=64;
 const int PER_FRAME=1;
 const string PREVIEW_LAYER_NAME="RFCharPreview";
 static readonly Vector3 STAGE=new Vector3(0f,-5000f,0f);
 public static ItemIcon3D I{get;private set;}
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]static void Bootstrap(){Ensure();}
 public static ItemIcon3D Ensure(){
  if(I!=null)return I;var ex=FindAnyObjectByType<ItemIcon3D>();
  if(ex!=null){I=ex;return I;}
  var go=new GameObject("ItemIcon3D");DontDestroyOnLoad(go);I=go.AddComponent<ItemIcon3D>();return I;
 }
 Camera _cam;Light _key,_fill;
 MeshFilter _mf;MeshRenderer _mr;Mesh _mesh;Material _mat;
 sealed class Baked{public RenderTexture Rt;public int Frame;}
 readonly Dictionary<string,Baked>_cache=new(32);
 readonly List<string>_queue=new(16);
 readonly HashSet<string>_queued=new();
 readonly HashSet<string>_empty=new();   // 빈 그림을 반환한 키 — 다시 두들기지 않고 폴백 유지
 int _epoch=int.MinValue;

 public int CachedCount=>_cache.Count;
 public int EmptyCount=>_empty.Count;

 void Awake(){
  // A second instance destroys only its component and leaves the singleton in charge.
  if(I!=null&&I!=this){Destroy(this);return;}
  I=this;ItemIconCatalog.Render3D=Request;
 }
 void OnDestroy(){
  // Clears the catalog hook only if it still points here, leaving any other instance's hook alone.
  if(ItemIconCatalog.Render3D==(Func<string,Texture>)Request)ItemIconCatalog.Render3D=null;
  ClearCache();
  if(_mesh!=null)Destroy(_mesh);
  if(_mat!=null)Destroy(_mat);
  if(I==this)I=null;
 }

 /// 키의 아이콘. 캐시에 있으면 RT(즉시), 없으면 null(폴백) + 큐 — 다음 프레임에 쪼개 굽는다.
 public Texture Request(string key){
  if(string.IsNullOrEmpty(key)||!Supports(key))return null;
  int ep=SkinRegistry.SkinEpoch();
  // A new skin epoch drops every baked texture, the pending queue and the remembered empty keys,
  // since skins may have changed what a key draws.
  if(ep!=_epoch){_epoch=ep;ClearCache();_empty.Clear();}   // 스킨 시대 변경 — 옛 RT·'빈 그림' 기억 폐기
  if(_empty.Contains(key))return null;                        // 한 번 빈 그림이었던 키 — 큐에 다시 넣지 않는다
  // A cache hit refreshes the frame stamp that TrimCache uses to pick the least recently used
  // entry.
  if(_cache.TryGetValue(key,out var b)){b.Frame=Time.frameCount;return b.Rt;}
  // The queued set keeps a key from being queued twice while it waits to bake.
  if(_queued.Add(key))_queue.Add(key);
  return null;
 }

 /// 3D 베이크가 맞는 키인가. 청사진(bp_)·장비(equipment_) 머리말은 허용하고,
 /// 그 밖의 키는 SkinRegistry 에 스킨이 있어야 받는다.
 public static bool Supports(string key){
  if(string.IsNullOrEmpty(key))return false;
  if(key.StartsWith("bp_",StringComparison.Ordinal))return true;
  if(key.StartsWith("equipment_",StringComparison.Ordinal))return true;
  return SkinRegistry.GetPersonalItemSkin(key)!=null||SkinRegistry.GetItemSkin(key)!=null;
 }

 // ── 베이크 ──
 void LateUpdate(){
  // PER_FRAME caps bakes per frame; keys leave the front of the queue in request order.
  for(int n=0;n<PER_FRAME&&_queue.Count>0;n++){
   var key=_queue[0];_queue.RemoveAt(0);_queued.Remove(key);Bake(key);
  }
 }
 void Bake(string key){
  var buf=PlayerWeaponView.BuildWeaponGeo(key);
  if(buf==null||buf.VertCount==0){_empty.Add(key);return;}   // 굽기 실패는 기억해 둔다 — 다음 Request 가 큐에 또 넣지 않게
  EnsureStage();
  // One shared mesh is rebuilt for every bake; the earlier picture survives only in its
  // RenderTexture.
  _mesh=buf.ToMesh(_mesh,true,true);
  _mf.sharedMesh=_mesh;
  var b=_mesh.bounds;
  if(b.size.sqrMagnitude<1e-6f){_empty.Add(key);return;}
  // Moving the mesh by its bounds centre puts the model's middle exactly on STAGE, where the
  // camera aims.
  _mr.transform.position=STAGE-b.center;
  var cam=_cam.transform;
  // 부피 전체를 덮도록 직교 틀 산정 — 카메라 자세에 대한 8모서리의 전개폭
  var r=cam.right;var u=cam.up;var f=cam.forward;
  var ext=b.extents;
  float h=0f,v=0f,fr=0f;
  // Projects the eight bounding-box corners onto the camera axes. Their largest reach sets the
  // half-width, half-height and depth of the ortho frame.
  for(int sx=-1;sx<=1;sx+=2)for(int sy=-1;sy<=1;sy+=2)for(int sz=-1;sz<=1;sz+=2){
   var corner=new Vector3(ext.x*sx,ext.y*sy,ext.z*sz);
   h=Mathf.Max(h,Mathf.Abs(Vector3.Dot(corner,r)));
   v=Mathf.Max(v,Mathf.Abs(Vector3.Dot(corner,u)));
   fr=Mathf.Max(fr,Mathf.Abs(Vector3.Dot(corner,f)));
  }
  _cam.aspect=1f;
  // The square frame takes the larger of width and height plus 6 percent margin, so a box reaching
  // 1.0 gets size 1.06.
  _cam.orthographicSize=Mathf.Max(v,h)*1.06f;
  // near는 낮고, far는 깊이에 비례해 가장 깊은 가장자리까지 닿게 늘린다.
  cam.position=STAGE-f*(fr+1f);
  _cam.nearClipPlane=0.01f;
  _cam.farClipPlane=fr*2f+4f;
  var rt=TakeRt();
  _cam.targetTexture=rt;
  _cam.Render();
  _cam.targetTexture=null;
  _cache[key]=new Baked{Rt=rt,Frame=Time.frameCount};
  TrimCache();
 }

 /// 작은 RGBA RT — 안티앨리어싱은 Unity 가 리졸브로 해 준다.
 RenderTexture TakeRt(){
  var rt=new RenderTexture(SIZE,SIZE,24,RenderTextureFormat.ARGB32){name="RF_ItemIconRT",antiAliasing=4};
  rt.filterMode=FilterMode.Bilinear;
  rt.Create();
  return rt;
 }
 void TrimCache(){
  // Evicts the entry with the oldest frame stamp until at most MAX_CACHE remain; its RenderTexture
  // is released and destroyed.
  while(_cache.Count>MAX_CACHE){
   string oldest=null;int frame=int.MaxValue;
   foreach(var kv in _cache)if(kv.Value.Frame<frame){frame=kv.Value.Frame;oldest=kv.Key;}
   if(oldest==null)break;
   Release(_cache[oldest]);_cache.Remove(oldest);
  }
 }
 void ClearCache(){
  foreach(var kv in _cache)Release(kv.Value);
  // The queue is emptied with the cache, so keys cleared at an epoch change bake again only once
  // requested anew.
  _cache.Clear();_queue.Clear();_queued.Clear();
 }
 static void Release(Baked b){if(b?.Rt==null)return;b.Rt.Release();Destroy(b.Rt);}

 // ── 무대 (lazy, DontSave — 씬 파일에 남지 않는다) ──
 void EnsureStage(){
  if(_cam!=null)return;
  int stageLayer=LayerMask.NameToLayer(PREVIEW_LAYER_NAME);
  // Without the preview layer the mask covers every layer, so the stage camera could also see
  // scene objects near STAGE.
  int mask=(stageLayer>=0)?(1<<stageLayer):-1;
  var camGo=new GameObject("~ItemIconCam"){hideFlags=HideFlags.DontSave};
  camGo.transform.SetParent(transform,false);
  if(stageLayer>=0)camGo.layer=stageLayer;
  _cam=camGo.AddComponent<Camera>();
  _cam.orthographic=true;
  _cam.clearFlags=CameraClearFlags.SolidColor;
  _cam.backgroundColor=new Color(0,0,0,0);   // 알파 0
  _cam.cullingMask=mask;
  _cam.enabled=false;   // 프레임마다 자동 렌더 금지 — 쪼개 굽기에서 명시 호출한다
  camGo.transform.rotation=Quaternion.Euler(22f,-34f,0f);
  var keyGo=new GameObject("~ItemIconKey"){hideFlags=HideFlags.DontSave};
  keyGo.transform.SetParent(camGo.transform,false);
  if(stageLayer>=0)keyGo.layer=stageLayer;
  _key=keyGo.AddComponent<Light>();
  _key.type=LightType.Directional;
  _key.color=new Color(1f,0.96f,0.9f);
  _key.intensity=1.9f;
  _key.shadows=LightShadows.None;
  _key.cullingMask=mask;
  keyGo.transform.localRotation=Quaternion.Euler(24f,22f,0f);
  var fillGo=new GameObject("~ItemIconFill"){hideFlags=HideFlags.DontSave};
  fillGo.transform.SetParent(camGo.transform,false);
  if(stageLayer>=0)fillGo.layer=stageLayer;
  _fill=fillGo.AddComponent<Light>();
  _fill.type=LightType.Directional;
  _fill.color=new Color(0.72f,0.8f,0.95f);
  _fill.intensity=0.7f;
  _fill.shadows=LightShadows.None;
  _fill.cullingMask=mask;
  fillGo.transform.localRotation=Quaternion.Euler(10f,-150f,0f);
  // 메시
  var meshGo=new GameObject("~ItemIconMesh"){hideFlags=HideFlags.DontSave};
  meshGo.transform.SetParent(transform,false);
  if(stageLayer>=0)meshGo.layer=stageLayer;
  _mf=meshGo.AddComponent<MeshFilter>();
  _mr=meshGo.AddComponent<MeshRenderer>();
  _mr.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
  _mr.receiveShadows=false;
  var sh=Shader.Find("FenleZo/BuilderPart");
  if(sh==null){Debug.LogError("[ItemIcon3D] 셰이더 'FenleZo/BuilderPart' 를 못 찾았다 — BuildFixups.CUSTOM_SHADERS 확인");sh=ViewMaterials.UrpLit;}
  _mat=new Material(sh){name="rf-item-icon",hideFlags=HideFlags.DontSave};
  _mr.sharedMaterial=_mat;
 }
}
}

/*
 * Creates a persistent singleton after scene load that owns the player, ride, node, monster,
 * animal and drop view sets, each parented to its transform. Each LateUpdate, once GameRoot is
 * ready, it finds the cull center and a radius from camera zoom, then syncs every set. Rides and
 * players get no culling arguments, and drops get no interpolation alpha.
 */
using UnityEngine;
using FenleZo.Sim;
namespace FenleZo.Render{
public sealed class EntityViews : MonoBehaviour{
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
 static void Bootstrap(){var go=new GameObject("EntityViews (FenleZo M1)");DontDestroyOnLoad(go);go.AddComponent<EntityViews>();}
 public static EntityViews I{get;private set;}
 PlayerViews _players;RideView _rides;NodeViews _nodes;MonsterViews _monsters;AnimalViews _animals;DropViews _drops;
 void Awake(){I=this;var t=transform;_players=new PlayerViews(t);_rides=new RideView(t);_nodes=new NodeViews(t);_monsters=new MonsterViews(t);_animals=new AnimalViews(t);_drops=new DropViews(t);}
 void OnDestroy(){if(I==this)I=null;}
 public GameObject RigGo(Monster m)=>_monsters?.RigGo(m);
 public GameObject RigGo(Animal a)=>_animals?.RigGo(a);
 /// <summary>
 /// Returns -1 (or 0 for the hashes) before Awake has created the drop views.
 /// </summary>
 public int DebugDropLiveCount=>_drops?.DebugLiveViewCount??-1;
 public int DebugDropSyncCallCount=>_drops?.DebugSyncCallCount??-1;
 public int DebugDropLastDropsCount=>_drops?.DebugLastDropsCount??-1;
 public int DebugDropLastSeenCount=>_drops?.DebugLastSeenCount??-1;
 public int DebugDropLastStaleCount=>_drops?.DebugLastStaleCount??-1;
 public int DebugDropSyncSimHash=>_drops?.DebugSyncSimHash??0;
 public int DebugDropSyncDropsListHash=>_drops?.DebugSyncDropsListHash??0;
 void LateUpdate(){var gr=GameRoot.I;if(gr==null||!gr.Ready)return;
 var s=gr.Sim;float a=gr.Alpha;int seed=gr.WorldSeed;
 // Zoom falls back to 1 when no follow camera exists.
 var zoom=FollowCamera.I!=null?FollowCamera.I.Zoom:1f;
 float viewR=ViewCulling.ViewR(zoom);
 var center=ViewCulling.CullCenterTile(gr);
 _rides.Sync(s,a,seed);_players.Sync(s,a,seed);_nodes.Sync(s,a,seed,center,viewR);
 _monsters.Sync(s,a,seed,center,viewR);_animals.Sync(s,a,seed,center,viewR);
 _drops.Sync(s,seed,center,viewR);}}
}

/*
 * Keeps a single persistent landmark tree for the tutorial and puts world text on it. An instance
 * is created before the first scene loads and survives scene changes. Each LateUpdate waits until
 * GameRoot is ready and then follows the stored node id. If that node is gone or burnt, it picks a
 * new tree in front of the player, or plants one when none fits. Carve labels the tree's tile,
 * Clear removes the label, and IsLandmark exposes the chosen id to other code.
 */
#nullable enable
using FenleZo.Audio;
using FenleZo.Core;
using FenleZo.Sim;
using FenleZo.UI;
using UnityEngine;

namespace FenleZo.Render;


[DefaultExecutionOrder(210)]
public sealed class TutorialTree : MonoBehaviour
{
    public const string MARKER_ID = "tutorial-tree";
    public const float  SCALE     = 2.2f;
    public const float  TEXT_ELEV = 1.2f;
    public const float  TEXT_RADIUS = 0.9f;
    const float PICK_RADIUS     = 12f;
    const float LANDMARK_OFF_DEG = -28f;   // 앞 중앙에서 벗어난 각(도)
    /// <summary>랜드마크로 고른 노드 id(-1 = 없음).</summary>
    static int _landmarkId = -1;
    /// <summary>
    /// Awake sets this value and OnDestroy clears it, so only one live instance is ever exposed.
    /// </summary>
    public static TutorialTree? I { get; private set; }
    /// <summary>
    /// This returns false while no landmark is picked, because the id is then -1.
    /// </summary>
    public static bool IsLandmark(int nodeId) { return _landmarkId >= 0 && nodeId == _landmarkId; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Bootstrap()
    {
        // The guard against an existing instance stops Bootstrap from creating a second object.
        if (I != null) return;
        var go = new GameObject("RF_TutorialTree");
        DontDestroyOnLoad(go);
        go.AddComponent<TutorialTree>();
    }

    void Awake()
    {
        // A duplicate removes only its component and leaves the first instance in place.
        if (I != null && I != this) { Destroy(this); return; }
        I = this;
    }

    /// <summary>
    /// The static id is reset here, so a new instance starts without a stale landmark.
    /// </summary>
    void OnDestroy() { if (I == this) { I = null; _landmarkId = -1; } }

    public bool Ready => _has;
    public Vector2 Tile => new(_gx, _gy);

    float _gx;
    float _gy;
    bool _has;

    void LateUpdate()
    {
        var root = GameRoot.I;
        // While the simulation is not ready, the stored id is kept, so the same tree is found
        // again once the simulation is ready.
        if (root == null || !root.Ready || root.Sim == null) { _has = false; return; }
        var sim = root.Sim;

        if (_landmarkId >= 0 && TryFindNode(sim, _landmarkId, out float x, out float y))
        {
            _gx = x; _gy = y; _has = true; return;
        }

        // The id is cleared before Pick, so if Pick fails, for example with no player, the search
        // runs again next frame.
        _landmarkId = -1;
        _has = false;
        Pick(sim);
    }

    // 플레이어 앞 ~55° 원뿔 안, 3~12타일 거리의 나무 중 점수가 가장 낮은 것 — 없으면 하나 심는다.
    void Pick(FenleZo.Sim.Sim sim)
    {
        var p = sim.Player;
        var nodes = sim.Nodes;
        if (p == null || nodes == null) return;

        float best = float.MaxValue;
        int pick = -1;
        float bx = 0, by = 0;
        for (int i = 0; i < nodes.Count; i++)
        {
            var n = nodes[i];
            if (n.Type != ResourceNodeType.Tree || n.Charred || n.Burning != null) continue;
            float dx = n.X - p.X, dy = n.Y - p.Y;
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            // Only trees between 3 and 12 tiles from the player count.
            if (d < 3f || d > PICK_RADIUS) continue;
            float a = Mathf.Atan2(dy, dx);
            // DeltaAngle gives a signed gap from -180 to 180 between the facing and the bearing to
            // the tree, both converted to degrees.
            float da = Mathf.DeltaAngle(p.Facing * Mathf.Rad2Deg, a * Mathf.Rad2Deg);
            if (Mathf.Abs(da) > 55f) continue;
            // A tree at -28° and 5 tiles scores 5. A tree straight ahead at 4 tiles scores 28 ×
            // 0.6 + 4 = 20.8, so the off-centre tree wins.
            float score = Mathf.Abs(da - LANDMARK_OFF_DEG) * 0.6f + d;  // 오프셋 각 + 거리
            if (score < best) { best = score; pick = n.Id; bx = n.X; by = n.Y; }
        }

        if (pick < 0)
        {
            // When no tree fits, the planted tree goes 6 tiles out along the same -28° offset.
            float ang = p.Facing + LANDMARK_OFF_DEG * Mathf.Deg2Rad;
            float tx = p.X + Mathf.Cos(ang) * 6f, ty = p.Y + Mathf.Sin(ang) * 6f;
            pick = sim.PlantLandmarkTree(tx, ty);
            if (pick >= 0) { bx = tx; by = ty; Debug.Log($"[TutorialTree] 앞쪽에 나무가 없어 **심었다** — 타일({tx:0.0},{ty:0.0})"); }
        }
        // A negative id from PlantLandmarkTree leaves _has false, and the next LateUpdate tries
        // again.
        if (pick < 0) return;

        _landmarkId = pick; _gx = bx; _gy = by; _has = true;
        float dist = Mathf.Sqrt((bx - p.X) * (bx - p.X) + (by - p.Y) * (by - p.Y));
        Debug.Log($"[TutorialTree] 랜드마크 나무 선정 — id {pick} 타일({bx:0.0},{by:0.0}) " +
            $"플레이어에서 {dist:0.0}타일 · 배율 {SCALE}");
    }

    static bool TryFindNode(FenleZo.Sim.Sim sim, int id, out float x, out float y)
    {
        x = y = 0;
        var nodes = sim.Nodes;
        if (nodes == null) return false;
        for (int i = 0; i < nodes.Count; i++)
        {
            var n = nodes[i];
            if (n.Id != id) continue;
            // A charred or burning landmark counts as missing, so LateUpdate replaces it.
            if (n.Charred || n.Burning != null) return false;   // 타버린 나무는 제외
            x = n.X; y = n.Y; return true;
        }
        return false;
    }

    public void Carve(string title, string sub)
    {
        // Before a landmark exists this does nothing, so callers have to carve again once Ready is
        // true.
        if (!Ready) return;
        WorldUi.Label(MARKER_ID, _gx, _gy, TEXT_ELEV, title, null, -1f, sub, 0f, TEXT_RADIUS);
    }

    /// <summary>
    /// Only the label is removed; the landmark choice is kept.
    /// </summary>
    public void Clear() { WorldMarkers.Clear(MARKER_ID); }
}

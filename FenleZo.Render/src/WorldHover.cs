/*
 * Each frame, finds the one thing under the mouse cursor and writes it into the sim's four Hover
 * fields. It also turns a left or right click that was not a drag into a player target, choosing
 * among live monsters. Update handles the click first. It then clears the hover if placement is
 * on, the pointer is over UI, the 3D editor is open, any mouse button is held, the cursor is
 * off-screen, there is no camera, or the tall-tile pick misses. Hover and click share one column
 * list, which is rebuilt at most once every 4 frames.
 */
using System.Collections.Generic;
using FenleZo.Render.Builder3D;
using UnityEngine;
using UnityEngine.InputSystem;
using FenleZo.Sim;
using Core = FenleZo.Core;
using WorldGen = FenleZo.World.WorldGen;

namespace FenleZo.Render
{
    // ──────────────────────────────────────────────────────────────────────
    // 마우스 호버 타일 → 그 타일의 대상 1개 → Sim.Hover* 채움(렌더 하이라이트 + UI 패널이 읽음).
    // 우선순위: 몬스터 → 동물 → 자원 → 건물(울타리·도로 제외) → 거점.
    // 클릭(LMB/RMB, 드래그 아님): 커서 타일 근방의 살아있는 몬스터를 플레이어 타겟으로,
    // 없으면 화면상 가장 가까운 몬스터.
    // ──────────────────────────────────────────────────────────────────────
    [DefaultExecutionOrder(245)]
    public sealed class WorldHover : MonoBehaviour
    {
        /// <summary>
        /// Compared as a squared distance, so 1.3 becomes 1.69. A live monster offset (1, 1) from
        /// the cursor tile has d2 = 2 and is not picked.
        /// </summary>
        public const float CLICK_TARGET_R = 1.3f;  // 클릭 타겟 반경(타일)
        /// <summary>
        /// Squared to 4900 before use. A monster's body point must project within 70 pixels of the
        /// cursor.
        /// </summary>
        public const float SCREEN_PICK_PX = 70f;   // 화면 폴백 반경(px)

        public static WorldHover I { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap() { Ensure(); }

        /// <summary>
        /// Returns the cached instance, or adopts one already in the scene, or adds a new component
        /// to the follow camera's GameObject. Bootstrap calls this once after the scene loads.
        /// </summary>
        public static WorldHover Ensure()
        {
            if (I != null) return I;
            var found = FindAnyObjectByType<WorldHover>();
            if (found != null) { I = found; return I; }
            I = FollowCamera.Ensure().gameObject.AddComponent<WorldHover>();
            return I;
        }

        void Awake()
        {
            // Only the duplicate component is destroyed; its GameObject is left in place.
            if (I != null && I != this) { Destroy(this); return; }
            I = this;
        }
        /// <summary>
        /// The check keeps a destroyed duplicate from clearing the reference to the live instance.
        /// </summary>
        void OnDestroy() { if (I == this) I = null; }

        void Update()
        {
            var root = GameRoot.I;
            if (root == null || !root.Ready || root.Sim == null) return;
            var s = root.Sim;
            var mouse = Mouse.current;
            if (mouse == null) { ClearHover(s); return; }

            // Runs before the hover early-outs below. It applies its own UI, placement and editor
            // checks, so a click can still set a target on frames where the hover is cleared.
            HandleClickTarget(root, s, mouse);

            if (s.Placing || PlacementMode.PointerOverUi || Builder3DEditor.IsOpen) { ClearHover(s); return; }
            // 버튼을 누르고 있는 동안(카메라 드래그 등)은 호버 없음
            if (mouse.leftButton.isPressed || mouse.rightButton.isPressed || mouse.middleButton.isPressed)
            {
                ClearHover(s);
                return;
            }

            Vector2 sp = mouse.position.ReadValue();
            // A position outside 0..Screen.width or 0..Screen.height means the cursor has left the
            // game view.
            if (sp.x < 0f || sp.y < 0f || sp.x >= Screen.width || sp.y >= Screen.height) { ClearHover(s); return; }

            var fc = FollowCamera.I;
            // Hover falls back to Camera.main. The click path instead requires the follow camera.
            Camera cam = fc != null ? fc.Cam : Camera.main;
            if (cam == null) { ClearHover(s); return; }

            RebuildColumnsIfStale(s);
            // There is no ScreenToTile fallback here, unlike in HandleClickTarget; a miss simply
            // clears the hover.
            if (!PlacementPick.PickTallTile(cam, sp, _cols, root.WorldSeed, CamDeclutter.Underground, out var pc))
            {
                ClearHover(s);
                return;
            }
            // The picked position is rounded to a whole tile, so a pick at (3.6, 7.2) resolves
            // tile (4, 7).
            Resolve(s, Core.MathJs.RoundI(pc.X), Core.MathJs.RoundI(pc.Y));
        }

        // 열 캐시 — 4프레임마다 다시 모은다.
        private void RebuildColumnsIfStale(Sim.Sim s)
        {
            // On the first call (_colFrame is -1) the columns are always collected. If they were
            // collected at frame 100, frames 101–103 reuse them and frame 104 rebuilds them.
            if (_colFrame >= 0 && Time.frameCount - _colFrame < 4) return;
            _colFrame = Time.frameCount;
            PlacementPick.CollectColumns(s, _cols);
        }

        /// <summary>
        /// Checks categories in priority order, and the first match wins. An entity matches when
        /// its rounded position equals the tile.
        /// </summary>
        private void Resolve(Sim.Sim s, int itx, int ity)
        {
            var monsters = s.Monsters;
            for (int i = 0; i < monsters.Count; i++)
            {
                var m = monsters[i];
                // Dead monsters are skipped, so the tile falls through to animals and the later
                // categories.
                if (m.Hp <= 0f) continue;
                if (Core.MathJs.RoundI(m.X) == itx && Core.MathJs.RoundI(m.Y) == ity)
                {
                    Set(s, null, m, null, null);
                    return;
                }
            }
            var animals = s.Animals;
            for (int i = 0; i < animals.Count; i++)
            {
                var a = animals[i];
                if (Core.MathJs.RoundI(a.X) == itx && Core.MathJs.RoundI(a.Y) == ity)
                {
                    Set(s, null, null, a, null);
                    return;
                }
            }
            var nodes = s.Nodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                var n = nodes[i];
                if (Core.MathJs.RoundI(n.X) == itx && Core.MathJs.RoundI(n.Y) == ity)
                {
                    Set(s, n, null, null, null);
                    return;
                }
            }
            var bs = s.Base;
            if (bs != null)
            {
                var buildings = bs.Buildings;
                for (int i = 0; i < buildings.Count; i++)
                {
                    var bd = buildings[i];
                    // Fences, doors and road buildings are never hovered. A building whose def is
                    // null is not treated as a road.
                    if (IsFenceType(bd.Type)) continue;
                    var def = BaseDefs.Def(bd.Type);
                    if (def != null && def.Road) continue;
                    if (Core.MathJs.RoundI(bd.Gx) == itx && Core.MathJs.RoundI(bd.Gy) == ity)
                    {
                        // Fills the single reused _bld instead of allocating. Any reader that
                        // keeps the HoverBuilding reference sees its fields change on the next
                        // match.
                        _bld.Gx = bd.Gx;
                        _bld.Gy = bd.Gy;
                        _bld.Type = bd.Type;
                        _bld.Name = bd.Name;
                        Set(s, null, null, null, _bld);
                        return;
                    }
                }
                var bases = bs.Bases;
                for (int i = 0; i < bases.Count; i++)
                {
                    var b = bases[i];
                    if (Core.MathJs.RoundI(b.X) == itx && Core.MathJs.RoundI(b.Y) == ity)
                    {
                        _bld.Gx = b.X;
                        _bld.Gy = b.Y;
                        // A base is reported as a campfire-type building, with a default name when
                        // its own name is empty.
                        _bld.Type = "campfire";
                        _bld.Name = string.IsNullOrEmpty(b.Name) ? "거점" : b.Name;
                        Set(s, null, null, null, _bld);
                        return;
                    }
                }
            }
            // Nothing on the tile matched, so all hover fields are cleared.
            ClearHover(s);
        }

        /// <summary>
        /// Writes all four fields together, so at most one of them is non-null afterwards.
        /// </summary>
        private static void Set(Sim.Sim s, ResourceNode n, Monster m, Animal a, HoverBuilding b)
        {
            s.HoverNode = n;
            s.HoverMonster = m;
            s.HoverAnimal = a;
            s.HoverBuilding = b;
        }

        private static void ClearHover(Sim.Sim s)
        {
            if (s == null) return;
            // Returns without writing if every field is already null.
            if (s.HoverNode == null && s.HoverMonster == null && s.HoverAnimal == null && s.HoverBuilding == null)
                return;
            s.HoverNode = null;
            s.HoverMonster = null;
            s.HoverAnimal = null;
            s.HoverBuilding = null;
        }

        private static bool IsFenceType(string t)
        {
            return t == "fence_wood" || t == "fence_stone" || t == "fence_copper" || t == "fence_iron" ||
                   t == "door";
        }

        // LMB/RMB 클릭(드래그 아님) — 살아있는 몬스터를 플레이어 타겟으로 지정.
        private void HandleClickTarget(GameRoot root, Sim.Sim s, Mouse mouse)
        {
            // A release counts as a click only if the input layer did not mark it as a drag.
            bool lmb = mouse.leftButton.wasReleasedThisFrame && !PlayerInput.LmbReleasedAsDrag;
            bool rmb = mouse.rightButton.wasReleasedThisFrame && !PlayerInput.RmbReleasedAsDrag;
            if (!lmb && !rmb) return;
            if (PlacementMode.PointerOverUi) return;
            if (s.Placing) return;
            if (Builder3DEditor.IsOpen) return;
            var fc = FollowCamera.I;
            if (fc == null || fc.Cam == null) return;
            if (fc.FreeMode) return;

            Vector2 sp = mouse.position.ReadValue();
            RebuildColumnsIfStale(s);
            float tx, ty;
            // Tries the tall-tile pick first. On a miss, ScreenToTile projects the cursor using
            // the camera's center as a reference.
            if (PlacementPick.PickTallTile(fc.Cam, sp, _cols, root.WorldSeed, CamDeclutter.Underground,
                out var pc))
            {
                tx = pc.X; ty = pc.Y;
            }
            else
            {
                Vector2 g = PlacementPick.ScreenToTile(fc.Cam, sp, root.WorldSeed, CamDeclutter.Underground,
                    fc.CenterX, fc.CenterZ);
                tx = g.x; ty = g.y;
            }

            // 타일 기준 가장 가까운 몬스터
            Monster best = null;
            // Starts at the radius squared and compares with <=, so among monsters at an equal
            // distance the later one in the list wins.
            float bestD2 = CLICK_TARGET_R * CLICK_TARGET_R;
            var monsters = s.Monsters;
            for (int i = 0; i < monsters.Count; i++)
            {
                var m = monsters[i];
                if (m.Hp <= 0f) continue;
                float ddx = m.X - tx;
                float ddy = m.Y - ty;
                float d2 = ddx * ddx + ddy * ddy;
                if (d2 <= bestD2)
                {
                    bestD2 = d2;
                    best = m;
                }
            }
            // 없으면 화면 기준 폴백
            if (best == null) best = PickMonsterOnScreen(fc.Cam, sp, s, root.WorldSeed);
            // If no monster is found, the current player target is left unchanged.
            if (best == null) return;
            s.SetPlayerTarget(best.Id);
        }

        private static Monster PickMonsterOnScreen(Camera cam, Vector2 cursor, Sim.Sim s, int seed)
        {
            Monster best = null;
            float bestD2 = SCREEN_PICK_PX * SCREEN_PICK_PX;
            var monsters = s.Monsters;
            for (int i = 0; i < monsters.Count; i++)
            {
                var m = monsters[i];
                if (m.Hp <= 0f) continue;
                // Uses the render height for the world seed, so the projected point sits on the
                // terrain as drawn.
                float h = (float)WorldGen.RenderHeightAt(seed, m.X, m.Y);
                Vector3 wp = RenderConst.TileToWorld(m.X, m.Y, h);
                // Lifts the point by 0.9 × Scale, or by 0.9 when Scale is not positive. A scale-2
                // monster is aimed at 1.8 above the ground.
                wp.y += 0.9f * (m.Scale > 0f ? m.Scale : 1f); // 몸통 높이
                Vector3 scr = cam.WorldToScreenPoint(wp);
                // When z <= 0 the monster is behind the camera, and its projected x and y cannot
                // be used.
                if (scr.z <= 0f) continue; // 카메라 뒤
                float ddx = scr.x - cursor.x;
                float ddy = scr.y - cursor.y;
                float d2 = ddx * ddx + ddy * ddy;
                if (d2 <= bestD2)
                {
                    bestD2 = d2;
                    best = m;
                }
            }
            return best;
        }

        private readonly List<PlacementPick.Column> _cols = new List<PlacementPick.Column>(256);
        private int _colFrame = -1;
        /// <summary>
        /// The only HoverBuilding this component ever hands to the sim.
        /// </summary>
        private readonly HoverBuilding _bld = new HoverBuilding();
    }

    // 상호작용 대상 — 종류·프롬프트 문구·위치와 관련 객체 참조.
    public struct InteractTarget
    {
        public InteractKind Kind;
        public string Label, Name, Icon;
        public float Gx, Gy;
        public int  Id;
        public Sim.Building    Bd;
        public Sim.RivalShelter Rival;
        public Sim.PenMarker   Pen;
        public Sim.Base        BaseRef;

        /// <summary>
        /// True only when the kind is neither None nor Hostile and the label is not empty.
        /// </summary>
        public bool HasPrompt =>
            Kind != InteractKind.None && Kind != InteractKind.Hostile &&
            !string.IsNullOrEmpty(Label);
    }
}

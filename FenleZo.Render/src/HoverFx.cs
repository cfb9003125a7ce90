/*
 * Each LateUpdate turns the simulation's current hover targets into visual feedback. A monster or
 * animal under the cursor gets a QuickOutline component switched on at its rig GameObject, and a
 * hovered resource node or building is passed as tile coordinates to the PropsRoot and
 * BuildingsRoot singletons. Only one outline is on at a time: _active and _activeGo remember it,
 * so a new target first switches the old one off through Clear. The component creates itself after
 * the first scene load and keeps a single registered instance in I.
 */
using QuickOutline;
using FenleZo.Core;
using FenleZo.Sim;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// 마우스 호버 피드백(QuickOutline). 호버 대상 몬스터/동물 Rig에 Outline을 켜고
    /// 호버가 바뀌면 이전 Rig의 Outline을 끈다. 자원 노드/건물은 인스턴스 렌더러에 호버 타일을 넘긴다.
    /// </summary>
    [DefaultExecutionOrder(260)]
    public sealed class HoverFx : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and reset in OnDestroy only while it still points at this component.
        /// </summary>
        public static HoverFx I { get; private set; }

        /// <summary>
        /// The Outline currently switched on, or null; _activeGo is its GameObject, compared with
        /// the new target each frame so an unchanged hover does no work.
        /// </summary>
        private QuickOutline.Outline _active;
        private GameObject _activeGo;

        private static readonly Color OUTLINE_COLOR = new Color(1f, 0.831f, 0.474f, 1f); // #ffd479
        private const float OUTLINE_WIDTH = 4.5f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (I != null) return;
            var go = new GameObject("~HoverFx");
            DontDestroyOnLoad(go);
            go.AddComponent<HoverFx>();
        }

        private void Awake()
        {
            // A duplicate destroys its whole GameObject, so only the first instance stays
            // registered.
            if (I != null && I != this) { Destroy(gameObject); return; }
            I = this;
        }

        private void OnDestroy()
        {
            if (I == this) I = null;
        }

        private void LateUpdate()
        {
            GameRoot gr = GameRoot.I;
            // Without a ready simulation any leftover outline is turned off; the instanced hover
            // flags keep their last values.
            if (gr == null || !gr.Ready || gr.Sim == null)
            {
                Clear();
                return;
            }

            Sim.Sim sim = gr.Sim;

            // ── 몬스터 / 동물 — 본체 Rig에 Outline ──
            ApplyOutline(sim);

            // ── 자원 노드 / 건물 — 인스턴스 렌더 호버 표시(PropsRoot/BuildingsRoot) ──
            ApplyInstancedHover(sim);
        }

        private void ApplyOutline(Sim.Sim sim)
        {
            EntityViews ev = EntityViews.I;
            GameObject target = null;
            if (ev != null)
            {
                // Monster hover wins over animal hover when both are set; if EntityViews is absent
                // or RigGo gives null, target stays null and the old outline is cleared below.
                if (sim.HoverMonster != null)
                    target = ev.RigGo(sim.HoverMonster);
                else if (sim.HoverAnimal != null)
                    target = ev.RigGo(sim.HoverAnimal);
            }

            // Same target as last frame, both null included: nothing to change.
            if (target == _activeGo) return;

            Clear();
            if (target == null) return;

            // An Outline already on the rig is reused as it is; mode, color and width are set only
            // when this code adds the component.
            QuickOutline.Outline o = target.GetComponent<QuickOutline.Outline>();
            if (o == null)
            {
                o = target.AddComponent<QuickOutline.Outline>();
                o.OutlineMode = QuickOutline.Outline.Mode.OutlineVisible; // 보이는 부분만 테두리
                o.OutlineColor = OUTLINE_COLOR;
                o.OutlineWidth = OUTLINE_WIDTH;
            }
            o.enabled = true;
            _active = o;
            _activeGo = target;
        }

        private void Clear()
        {
            // Disables rather than destroys, so the component stays on the rig for the next hover.
            if (_active != null) _active.enabled = false;
            _active = null;
            _activeGo = null;
        }

        private static void ApplyInstancedHover(Sim.Sim sim)
        {
            PropsRoot pr = PropsRoot.I;
            if (pr != null)
            {
                ResourceNode hn = sim.HoverNode;
                // Tile coordinates are written only when a node is hovered, so they keep old
                // values while HoverValid is false; node positions go through MathJs.RoundI to
                // become integer tiles.
                pr.HoverValid = hn != null;
                if (hn != null)
                {
                    pr.HoverTileX = MathJs.RoundI(hn.X);
                    pr.HoverTileY = MathJs.RoundI(hn.Y);
                }
            }

            BuildingsRoot br = BuildingsRoot.I;
            if (br != null)
            {
                HoverBuilding hb = sim.HoverBuilding;
                br.HoverValid = hb != null;
                if (hb != null)
                {
                    // Building grid coordinates are copied as they are, with no rounding.
                    br.HoverGx = hb.Gx;
                    br.HoverGy = hb.Gy;
                }
            }
        }
    }
}

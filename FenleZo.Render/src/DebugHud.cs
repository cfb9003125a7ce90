/*
 * Shows a toggleable on-screen debug panel with smoothed frame rate, world position, biome, time
 * of day, streaming and entity counts, and a breakdown of why grass is thinned at the player's
 * tile. Update smooths FPS on every frame and, while the panel is visible, rebuilds the text on a
 * timer instead of every frame. Rebuild reads GameRoot and the simulation and writes one string
 * into _text. OnGUI only draws that cached string, so drawing does no world queries. The panel
 * only reads game state and never writes it back; its one action is a button that opens or closes
 * the builder.
 */
using System.Text;
using FenleZo.Core;
using FenleZo.World;
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>
    /// F1 개발용 디버그 HUD.
    ///
    /// 왜 만든다: 청크 스트리밍/격리/지형 블렌딩을 실행기에서 눈으로 검증하려면
    /// 플레이어 타일·청크·바이옴이 한눈에 보여야 한다. 스크린샷만 보고는 "여기 진짜 경계냐,
    /// 밋밋해 보일 뿐이냐"를 구분할 수 없다. 그리고 비세이브 불변식 때문에 디버그 표시는
    /// 게임 규칙에 영향을 줘서는 안 된다 — UI 객체일 뿐이고 읽기만 한다.
    ///
    /// 표시: FPS, seed, tick, 타일·청크 좌표, 바이옴, 표고 h, 시각, 로드된 청크 수,
    /// 노드·몬스터·동물·드랍 수, HP.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DebugHud : MonoBehaviour
    {
        [SerializeField, Tooltip("시작 시 표시 여부. 런타임에는 F1로 토글.")]
        private bool _visible = true;

        /// <summary>
        /// Update clamps this to at least 0.05 s, so setting it to zero still leaves a short gap
        /// between rebuilds.
        /// </summary>
        [SerializeField, Tooltip("텍스트 갱신 주기(초). 매 프레임 문자열을 만들면 그 자체가 부하다.")]
        private float _refreshInterval = 0.25f;

        /// <summary>
        /// Reused for every rebuild so the text is built without allocating a new builder each
        /// time.
        /// </summary>
        private readonly StringBuilder _sb = new StringBuilder(320);
        /// <summary>
        /// The last finished text. OnGUI draws nothing while it is empty, which hides the panel
        /// until the first rebuild.
        /// </summary>
        private string _text = "";
        private float _refreshT;

        /// <summary>
        /// Exponential moving averages. A value of zero or below means no sample yet, and the next
        /// frame seeds it directly.
        /// </summary>
        private float _fpsSmooth;
        private float _frameMs;

        private GUIStyle _style;
        private GUIStyle _shadow;

        // ---------------- 갱신 ----------------

        private void Update()
        {
            // FPS는 UI 표시용 비세이브 데이터 — float 사용이 허용된다. unscaled를 쓰는 이유:
            // 일시정지(Time.timeScale=0) 중에도 HUD가 계속 살아 있어야 디버깅이 가능하다.
            float dtMs = Time.unscaledDeltaTime * 1000f;
            // The floor on the frame time keeps a zero delta from dividing by zero.
            float instFps = 1000f / Mathf.Max(0.0001f, dtMs);
            // Each frame moves the average 10% toward the new sample; for example, a smoothed 60
            // fps followed by a 30 fps frame gives 60*0.9 + 30*0.1 = 57.
            _fpsSmooth = _fpsSmooth <= 0f ? instFps : _fpsSmooth * 0.9f + instFps * 0.1f;
            _frameMs = _frameMs <= 0f ? dtMs : _frameMs * 0.9f + dtMs * 0.1f;

            // The toggle is checked before the visibility test, so F1 still works while the panel
            // is hidden.
            if (ToggleKeyPressed()) _visible = !_visible;
            if (!_visible) return;

            // The countdown only runs while the panel is visible, so after F1 shows it again the
            // old text stays up until the remaining time runs out.
            _refreshT -= Time.unscaledDeltaTime;
            if (_refreshT <= 0f)
            {
                _refreshT = Mathf.Max(0.05f, _refreshInterval);
                Rebuild();
            }
        }

        /// <summary>토글 키(F1)가 이번 프레임에 눌렸는지.</summary>
        private static bool ToggleKeyPressed()
        {
            return Input.GetKeyDown(KeyCode.F1);
        }

        private void Rebuild()
        {
            // Returns null until a GameRoot exists in the scene, so the panel shows a hint instead
            // of failing.
            GameRoot root = GameRoot.I;
            StringBuilder sb = _sb;
            sb.Clear();
            sb.Append("FPS ").Append(Mathf.RoundToInt(_fpsSmooth));
            sb.Append("  ").Append(_frameMs.ToString("F1")).Append("ms\n");

            if (root == null)
            {
                sb.Append("GameRoot 없음 (SceneWireup 실행 필요)");
                _text = sb.ToString();
                return;
            }
            // Before boot finishes only the seed is shown, because the simulation and player data
            // are not ready yet.
            if (!root.Ready)
            {
                sb.Append("부팅 중… seed=").Append(root.WorldSeed);
                _text = sb.ToString();
                return;
            }

            Sim.Sim sim = root.Sim;
            int seed = root.WorldSeed;
            float px = root.PlayerTileX;
            float py = root.PlayerTileY;

            // 표시만 한다 — 비세이브 불변식. 결과를 게임 규칙에 되돌려놓지 않는다.
            int tx = Mathf.FloorToInt(px);
            // Flooring keeps negative positions in the right tile: x = -0.3 gives tile -1, whereas
            // a cast to int would give 0.
            int ty = Mathf.FloorToInt(py);
            // The chunk comes from the float position, not from the floored tile.
            Int2 chunk = Coords.WorldToChunk(px, py);
            BiomeType biome = WorldGen.BiomeAt(seed, tx, ty);
            double h = WorldGen.RenderHeightAt(seed, px, py);

            sb.Append("seed ").Append(seed)
              .Append("  tick ").Append(root.TickCount).Append('\n');
            sb.Append("tile (").Append(tx).Append(", ").Append(ty).Append(")")
              .Append("  chunk (").Append(chunk.X).Append(", ").Append(chunk.Y).Append(")\n");
            sb.Append("biome ").Append(BiomeDefs.Get(biome).Name)
              .Append("  h ").Append(h.ToString("F2")).Append('\n');
            sb.Append("time ").Append(sim.Time.Hour.ToString("F1")).Append("시")
              .Append("  day ").Append(sim.Time.DayCount)
              .Append("  ").Append(TimeOfDayPhaseKo(sim)).Append('\n');

            ChunkStreamer streamer = root.Streamer;
            // A missing streamer shows 0 chunks. The pending count is only added when it is above
            // zero.
            sb.Append("chunks ").Append(streamer != null ? streamer.LoadedCount : 0);
            if (streamer != null && streamer.PendingCount > 0)
                sb.Append(" (+").Append(streamer.PendingCount).Append(" 대기)");
            sb.Append('\n');

            sb.Append("node ").Append(sim.Nodes.Count)
              .Append("  mon ").Append(sim.Monsters.Count)
              .Append("  ani ").Append(sim.Animals.Count)
              .Append("  drop ").Append(sim.Drops.Count).Append('\n');

            sb.Append("hp ")
              .Append(Mathf.RoundToInt(sim.LocalPlayer.Hp)).Append('/')
              .Append(Mathf.RoundToInt(sim.LocalPlayer.MaxHp))
              .Append("  alpha ").Append(root.Alpha.ToString("F2")).Append('\n');

            // ---- 짧은 풀(잔디) 원인 분석 ----
            AppendGrassProbe(sb, root, sim);

            _text = sb.ToString();
        }

        private static string TimeOfDayPhaseKo(Sim.Sim sim)
        {
            return Sim.PhaseKo.ToKorean(sim.Time.CurrentPhase);
        }

        /// <summary>짧은 풀 원인을 수치로 드러낸다. 어느 계수가 얼마나 깎았는지 본다.</summary>
        private static void AppendGrassProbe(StringBuilder sb, GameRoot root, Sim.Sim sim)
        {
            // Reads the player position again on its own, so the probe does not depend on the
            // values computed in Rebuild.
            float px = root.PlayerTileX;
            float py = root.PlayerTileY;
            int seed = root.WorldSeed;

            float h0 = (float)WorldGen.RenderHeightAt(seed, px, py);
            // Central differences half a tile on each side of the player give a slope across one
            // full tile on each axis.
            float hx0 = (float)WorldGen.RenderHeightAt(seed, px - 0.5f, py);
            float hx1 = (float)WorldGen.RenderHeightAt(seed, px + 0.5f, py);
            float hz0 = (float)WorldGen.RenderHeightAt(seed, px, py - 0.5f);
            float hz1 = (float)WorldGen.RenderHeightAt(seed, px, py + 0.5f);

            // Builds a surface normal from the two height differences scaled by HEIGHT_UNIT, with
            // Y fixed at 1 before normalizing.
            var up = new Vector3(-(hx1 - hx0) * RenderConst.HEIGHT_UNIT,
                                  1f,
                                  -(hz1 - hz0) * RenderConst.HEIGHT_UNIT).normalized;
            // The clamp keeps rounding error from sending Acos outside its domain. For example, a
            // scaled x difference of 1 gives up = (-0.707, 0.707, 0), so the tilt is 45°.
            float tilt = Mathf.Acos(Mathf.Clamp(up.y, -1f, 1f)) * Mathf.Rad2Deg;

            double mouth = WorldGen.CaveMouthDepthAt(seed, px, py);
            Vector3 wp = RenderConst.TileToWorld(px, py, (float)h0);
            // The clearing factor is read at world x/z from TileToWorld, while the farm factor
            // uses floored tile coordinates.
            float clearing = ClearingMap.GrassFactor(wp.x, wp.z);
            float farm = ClearingMap.FarmGrassFactor(Mathf.FloorToInt(px), Mathf.FloorToInt(py));

            // The first check that matches sets the label, so the order decides which cause is
            // reported; for example, underwater wins over a steep slope.
            string dominant = "없음";
            if (h0 < 3f) dominant = "물속(전부 제거)";
            else if (mouth > 2.5) dominant = "동굴입구 함몰(전부 제거)";
            else if (tilt > 45f) dominant = "경사 45°초과(전부 제거)";
            else if (farm <= 0.001f) dominant = "농지(전부 제거)";
            else if (clearing <= 0.02f) dominant = "정리구역(전부 제거)";
            else if (clearing < 0.98f || farm < 0.98f || tilt > 8f)
                dominant = "부분 감쇄";

            // This is the last line of the text, so it gets no trailing newline.
            sb.Append("잔디 원인: ").Append(dominant)
              .Append("  경사 ").Append(tilt.ToString("F1")).Append('°')
              .Append("  동굴 ").Append(mouth.ToString("F2"))
              .Append("  정리 ").Append(clearing.ToString("F2"))
              .Append("  농지 ").Append(farm.ToString("F2"))
              .Append("  바이옴 ").Append(WorldGen.BiomeAt(seed, px, py));
        }

        // ---------------- OnGUI ----------------

        private void OnGUI()
        {
            if (!_visible || string.IsNullOrEmpty(_text)) return;

            // The styles are created here on first draw because GUI.skin can only be read inside
            // OnGUI.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 13,
                    alignment = TextAnchor.UpperLeft,
                    richText = false,
                    wordWrap = false,
                };
                _style.normal.textColor = new Color(0.92f, 0.96f, 0.9f, 1f);
                _shadow = new GUIStyle(_style);
                _shadow.normal.textColor = new Color(0f, 0f, 0f, 0.75f);
            }

            // 좌상단에 그림자를 깔아 표시 — 어떤 바이옴 위에서도 읽혀야 한다.
            var rect = new Rect(10f, 8f, 460f, 220f);
            // The black copy is drawn first, one pixel down and right, so the main text lands on
            // top of it as a drop shadow.
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), _text, _shadow);
            GUI.Label(rect, _text, _style);

            DrawDevButtons(rect);
        }

        /// <summary>개발용 버튼 — 디버그 HUD(F1) 안, 텍스트 아래에 노출한다.</summary>
        private void DrawDevButtons(Rect textRect)
        {
            // 제작대 빌더: 필드(실행기)에서 제작대를 클릭하지 않아도 에셋/씬을 검수·조립할 수 있게
            // 작은 디버그 버튼으로 제공한다. 실제 로직은 Builder3DLauncher에 위임(HUD는 트리거만).
            var btn = new Rect(textRect.x, textRect.yMax + 4f, 200f, 26f);

            // The label and the click action both use this value, read before the click is
            // handled. A click therefore does the opposite of what the button showed.
            bool open = Builder3DLauncher.IsOpen;
            string label = open ? "제작대 빌더 닫기" : "제작대 3D 빌더 열기";
            if (GUI.Button(btn, label))
            {
                if (open) Builder3DLauncher.CloseBuilder();
                else
                {
                    // A failed open only writes a warning; the button shows the open label again
                    // on the next frame.
                    if (!Builder3DLauncher.OpenBuilder())
                        Debug.LogWarning("[DebugHud] 빌더를 열지 못했다");
                }
            }
        }
    }
}

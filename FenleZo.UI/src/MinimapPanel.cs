/*
 * Draws a circular minimap HUD centred on the player, with a clock label and a clickable info box
 * below it, all inside a UI Toolkit element tree that Build creates once. Each Tick stores the
 * player's position and facing. It rewrites labels only when their shown values change. It
 * rebuilds the biome background and fog textures only when the player's rounded tile changes, or
 * for fog also the base version. Dots and pins are vector-drawn in repaint callbacks that read the
 * sim and pose saved by the last Tick, so Build must run before Tick. Dispose destroys the two
 * textures that Build created.
 */
using System;
using System.Collections.Generic;
using FenleZo.Core;
using FenleZo.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenleZo.UI
{
    // 미니맵 HUD: 바이옴 배경 · 탐험 안개 · 자원/몬스터 점 · 거점/동굴/일꾼/상인 핀 · 시계(해/달).
    public sealed class MinimapPanel : UIPanel
    {
        /// <summary>
        /// SIZE is the square texture side in pixels, and PAD insets it inside the FULL map (38 +
        /// 180 + 38 = 256). C is the texture centre, where the player is drawn. SCALE is pixels per
        /// world tile, so the 88 px visible radius covers about 46.9 tiles. BG_STEP groups
        /// background pixels into 3x3 blocks that share one biome sample.
        /// </summary>
        private const int SIZE = 180;
        private const int PAD = 38;
        private const int FULL = 256;
        private const float RANGE = 48f;
        private const int BG_STEP = 3;
        private const float C = 90f;
        private const float SCALE = 1.875f;

        // 원 안 판정 반지름(88px)의 제곱.
        private const float CIRCLE_R2 = 88f * 88f;

        /// <summary>
        /// The four layers are stacked in this order: background, dots, fog, pins. Later children
        /// paint over earlier ones, so the fog covers resource and monster dots but not pins.
        /// </summary>
        private VisualElement _bgEl;
        private VisualElement _dotsEl;
        private VisualElement _fogEl;
        private VisualElement _pinsEl;
        private Label _clockIc;
        private Label _clockTxt;
        private Label _infoMain;
        private Label _infoWeather;
        private Label _infoDay;
        private Label _infoBase;

        /// <summary>
        /// Each texture has a CPU pixel buffer of SIZE*SIZE entries; the buffer is filled in full
        /// and then uploaded with SetPixels32.
        /// </summary>
        private Texture2D _bgTex;
        private Texture2D _fogTex;
        private Color32[] _bgBuf;
        private Color32[] _fogBuf;

        /// <summary>
        /// These are cache keys for the texture rebuilds. The Init flags force the first build even
        /// when the player starts on tile (0, 0), which equals the zero defaults.
        /// </summary>
        private int _lastFogX;
        private int _lastFogY;
        private int _lastFogVer;
        private bool _fogKeyInit;
        private int _lastBgX;
        private int _lastBgY;
        private bool _bgKeyInit;

        /// <summary>
        /// These hold the sim and player pose from the last Tick that had a player, and the repaint
        /// callbacks read them instead of the live character. _clockT counts those ticks and drives
        /// the sun-ray animation.
        /// </summary>
        private Sim.Sim _sim;
        private float _px;
        private float _py;
        private float _facing;
        private int _clockT;

        /// <summary>
        /// These label cache keys start at -1, so the first Tick rewrites the labels unless the
        /// live values equal these sentinels.
        /// </summary>
        private int _lastHh = -1;
        private int _lastMm = -1;
        private Phase _lastPhase = unchecked((Phase)(-1));
        private BiomeType _lastBiome = (BiomeType)(-1);
        private Phase _lastInfoPhase = unchecked((Phase)(-1));
        private int _lastDay = -1;
        private int _lastTier = -1;

        /// <summary>
        /// Explored is a set of FogKey values for explored tiles, supplied from outside; while it
        /// is null the fog layer is hidden. OnInfoClick fires when the info box is pressed.
        /// </summary>
        public HashSet<long> Explored;
        public Action OnInfoClick;

        public override int Z => Theme.Z_MINIMAP;

        /// <summary>
        /// Packs a tile pair into one long by shifting each coordinate into 0..65535, with x as the
        /// high part. For (0, 0) the key is 32768 * 65536 + 32768 = 2147516416. Keys are distinct
        /// only while both coordinates lie in -32768..32767.
        /// </summary>
        public static long FogKey(int tx, int ty)
        {
            return (tx + 32768L) * 65536L + (ty + 32768L);
        }

        /// <summary>
        /// Builds the subtree once and stores it in Root. The wrap and the map ignore picking, so
        /// the info box is the only part that takes pointer input.
        /// </summary>
        public override void Build(VisualElement parent)
        {
            var wrap = new VisualElement { name = "minimap-wrap" };
            wrap.style.position = Position.Absolute;
            wrap.style.top = 6f;
            wrap.style.right = 6f;
            wrap.style.alignItems = Align.Center;
            wrap.pickingMode = PickingMode.Ignore;

            var map = new VisualElement();
            map.style.width = FULL;
            map.style.height = FULL;
            map.pickingMode = PickingMode.Ignore;
            wrap.Add(map);

            _bgTex = MakeTex();
            _fogTex = MakeTex();
            _bgBuf = new Color32[SIZE * SIZE];
            _fogBuf = new Color32[SIZE * SIZE];

            // The three texture-sized layers sit at PAD inside the map, so their local coordinates
            // match texture pixels. The pins layer spans the full map, so its drawing adds PAD to
            // every position.
            _bgEl = Layer(map, PAD, PAD, SIZE, SIZE);
            _bgEl.style.backgroundImage = new StyleBackground(_bgTex);
            _bgEl.style.opacity = 0.82f;

            _dotsEl = Layer(map, PAD, PAD, SIZE, SIZE);
            _dotsEl.generateVisualContent += DrawDots;

            _fogEl = Layer(map, PAD, PAD, SIZE, SIZE);
            _fogEl.style.backgroundImage = new StyleBackground(_fogTex);

            _pinsEl = Layer(map, 0f, 0f, FULL, FULL);
            _pinsEl.generateVisualContent += DrawPins;

            var clock = new VisualElement { name = "minimap-clock" };
            clock.style.flexDirection = FlexDirection.Row;
            clock.style.alignItems = Align.Center;
            clock.style.marginTop = 6f;
            Theme.Solid(clock, Theme.InfoBg, 0f);
            Theme.Padding(clock, 4f, 13f);
            _clockIc = Widgets.Text("", 15, Theme.Text, false);
            clock.Add(_clockIc);
            _clockTxt = Widgets.Text("12:00", 14, Theme.Text, true);
            _clockTxt.style.marginLeft = 6f;
            clock.Add(_clockTxt);
            wrap.Add(clock);

            var info = new VisualElement { name = "minimap-info" };
            info.style.width = SIZE;
            info.style.marginTop = 6f;
            info.style.alignItems = Align.Center;
            Theme.Solid(info, Theme.Rgba(14, 16, 20, 0.7f), 8f);
            Theme.Border(info, Theme.Frame, 1f);
            Theme.Padding(info, 6f, 8f);
            info.pickingMode = PickingMode.Position;

            _infoMain = Widgets.Text("", 12, Theme.Text2, true);
            _infoWeather = Widgets.Text("", 12, Theme.Rgb(10274047), true);
            _infoDay = Widgets.Text("", 12, Theme.Accent, true);
            _infoBase = Widgets.Text("", 12, Theme.Gold, true);
            info.Add(_infoMain);
            info.Add(_infoWeather);
            info.Add(_infoDay);
            info.Add(_infoBase);

            // A press calls OnInfoClick if it is set, then stops propagation so ancestor elements
            // don't also receive it.
            info.RegisterCallback<PointerDownEvent>(e =>
            {
                OnInfoClick?.Invoke();
                e.StopPropagation();
            });

            var hint = new VisualElement();
            hint.style.flexDirection = FlexDirection.Row;
            hint.style.alignItems = Align.Center;
            hint.style.marginTop = 3f;
            hint.pickingMode = PickingMode.Ignore;
            hint.Add(Widgets.KeyCap(UiHints.FreeCursorKey));
            Label hintText = Widgets.Text("+클릭 · 거점 관리", 10, Theme.Muted, false);
            hintText.style.marginLeft = 5f;
            hintText.pickingMode = PickingMode.Ignore;
            hint.Add(hintText);
            info.Add(hint);

            // When Tip.I is null, no tooltip is attached.
            Tip.I?.Attach(info, UiHints.ClickHintText("거점 관리 / 업그레이드"));
            wrap.Add(info);

            Root = wrap;
            parent.Add(wrap);
        }

        /// <summary>
        /// Creates an absolutely placed, non-pickable child at (l, t) with size (w, h) and appends
        /// it, so layers stack in call order.
        /// </summary>
        private static VisualElement Layer(VisualElement parent, float l, float t, float w, float h)
        {
            var layer = new VisualElement();
            layer.style.position = Position.Absolute;
            layer.style.left = l;
            layer.style.top = t;
            layer.style.width = w;
            layer.style.height = h;
            layer.pickingMode = PickingMode.Ignore;
            parent.Add(layer);
            return layer;
        }

        /// <summary>
        /// Point filtering keeps the blocky per-pixel look when the texture is scaled.
        /// HideAndDontSave keeps the texture out of scene saving and unloading, which is why
        /// Dispose destroys it explicitly.
        /// </summary>
        private static Texture2D MakeTex()
        {
            var tex = new Texture2D(SIZE, SIZE, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            return tex;
        }

        /// <summary>
        /// Only the two textures are released here.
        /// </summary>
        public override void Dispose()
        {
            if (_bgTex != null)
                UnityEngine.Object.Destroy(_bgTex);
            if (_fogTex != null)
                UnityEngine.Object.Destroy(_fogTex);
        }

        /// <summary>
        /// With no player, only _sim is updated, and the earlier pose and textures stay as they
        /// were. Otherwise the labels are refreshed first, then both textures, and last the vector
        /// layers are marked for repaint so they draw with the new pose.
        /// </summary>
        public override void Tick(Sim.Sim sim, float dt)
        {
            _sim = sim;
            Character player = sim.Player;
            if (player == null)
                return;

            _px = player.X;
            _py = player.Y;
            _facing = player.Facing;
            _clockT++;

            UpdateClock(sim);
            UpdateInfo(sim);
            BuildBg(SimBridge.WorldSeed, player.X, player.Y);
            BuildFog(sim);
            _dotsEl.MarkDirtyRepaint();
            _pinsEl.MarkDirtyRepaint();
        }

        /// <summary>
        /// Returns one of four icon strings by comparing the Korean phase name; any name other than
        /// the three tested gets the last string.
        /// </summary>
        private static string PhaseIcon(string phaseName)
        {
            return phaseName == "밤" ? "" : phaseName == "낮" ? "" : phaseName == "새벽" ? "" : "";
        }

        /// <summary>
        /// Maps ClockFrac to a 24-hour time shifted by 12 hours: 0 reads 12:00, 0.5 reads 00:00,
        /// and 0.75 gives (12 + 18) % 24 = 6, shown as 06:00. The labels change only when the
        /// phase, hour or minute differs from the cached values.
        /// </summary>
        private void UpdateClock(Sim.Sim sim)
        {
            TimeOfDay time = sim.Time;
            float hours = (12f + time.ClockFrac * 24f) % 24f;
            int hh = Mathf.FloorToInt(hours);
            int mm = Mathf.FloorToInt((hours - hh) * 60f);
            if (time.CurrentPhase == _lastPhase && hh == _lastHh && mm == _lastMm)
                return;

            _lastPhase = time.CurrentPhase;
            _lastHh = hh;
            _lastMm = mm;

            string phaseName = PhaseKo.ToKorean(time.CurrentPhase);
            _clockIc.text = PhaseIcon(phaseName);
            _clockTxt.text = hh.ToString("00") + ":" + mm.ToString("00");
        }

        /// <summary>
        /// Rewrites the info text only when the biome at the player's rounded tile, the phase, the
        /// day count or the base tier changes. A MaxTier of 0 is shown as tier 1, and the weather
        /// line is always cleared and hidden.
        /// </summary>
        private void UpdateInfo(Sim.Sim sim)
        {
            TimeOfDay time = sim.Time;
            Character player = sim.Player;
            BiomeType biome = SimDefs.CachedBiomeAt(SimBridge.WorldSeed, MathJs.RoundI(player.X), MathJs.RoundI(player.Y));
            int tier = sim.Base.MaxTier != 0 ? sim.Base.MaxTier : 1;
            if (biome == _lastBiome && time.CurrentPhase == _lastInfoPhase && time.DayCount == _lastDay && tier == _lastTier)
                return;

            _lastBiome = biome;
            _lastInfoPhase = time.CurrentPhase;
            _lastDay = time.DayCount;
            _lastTier = tier;

            string biomeName = BiomeDefs.Get(biome).Name;
            string phaseName = PhaseKo.ToKorean(time.CurrentPhase);
            _infoMain.text = biomeName + " · " + PhaseIcon(phaseName) + " " + phaseName;
            _infoWeather.text = "";
            _infoWeather.style.display = DisplayStyle.None;
            _infoDay.text = "생존 " + time.DayCount + "일차";
            _infoBase.text = "거점 티어 " + tier;
        }

        /// <summary>
        /// Regenerates the background only when the rounded player tile changes. It samples the
        /// biome once per 3x3 block, at the block's top-left pixel. Pixel 0 maps to worldX + (0 -
        /// 90) / 1.875 = worldX - 48, and pixel 177 maps to about worldX + 46.4, both rounded. Each
        /// block's colour is the mean of the biome's dark and light shades.
        /// </summary>
        private void BuildBg(int seed, float worldX, float worldY)
        {
            int tileX = MathJs.RoundI(worldX);
            int tileY = MathJs.RoundI(worldY);
            if (tileX == _lastBgX && tileY == _lastBgY && _bgKeyInit)
                return;

            _lastBgX = tileX;
            _lastBgY = tileY;
            _bgKeyInit = true;

            for (int by = 0; by < SIZE; by += BG_STEP)
            {
                for (int bx = 0; bx < SIZE; bx += BG_STEP)
                {
                    int wx = MathJs.RoundI(worldX + (bx - C) / SCALE);
                    int wy = MathJs.RoundI(worldY + (by - C) / SCALE);
                    BiomeType type = SimDefs.CachedBiomeAt(seed, wx, wy);
                    BiomeDef def = BiomeDefs.Get(type);
                    byte r = (byte)((def.DarkR + def.LightR) / 2);
                    byte g = (byte)((def.DarkG + def.LightG) / 2);
                    byte b = (byte)((def.DarkB + def.LightB) / 2);
                    // Water is fully opaque and other biomes use alpha 220, both further scaled by
                    // the layer's 0.82 opacity.
                    byte alpha = type == BiomeType.Water ? (byte)255 : (byte)220;

                    int endX = Mathf.Min(bx + BG_STEP, SIZE);
                    int endY = Mathf.Min(by + BG_STEP, SIZE);
                    for (int py = by; py < endY; py++)
                    {
                        float dy = py - C;
                        for (int px = bx; px < endX; px++)
                        {
                            // Pixels outside the 88 px circle get alpha 0, which clips the square
                            // texture to a disc.
                            byte a = (px - C) * (px - C) + dy * dy <= CIRCLE_R2 ? alpha : (byte)0;
                            _bgBuf[Idx(px, py)] = new Color32(r, g, b, a);
                        }
                    }
                }
            }

            // Apply uploads the buffer without mipmaps; the element shows the new image only after
            // both calls.
            _bgTex.SetPixels32(_bgBuf);
            _bgTex.Apply(false);
        }

        /// <summary>
        /// While Explored is null the fog layer is hidden. Otherwise the fog is redrawn only when
        /// the rounded tile or sim.Base.Version changes, so a territory change that bumps the
        /// version also refreshes it. Unlike the background, fog is computed per pixel, not per
        /// block.
        /// </summary>
        private void BuildFog(Sim.Sim sim)
        {
            if (Explored == null)
            {
                if (_fogEl.style.display.value != DisplayStyle.None)
                    _fogEl.style.display = DisplayStyle.None;
                return;
            }

            // Display is set on every Tick, so the layer reappears as soon as Explored is
            // assigned.
            _fogEl.style.display = DisplayStyle.Flex;

            Character player = sim.Player;
            int tileX = MathJs.RoundI(player.X);
            int tileY = MathJs.RoundI(player.Y);
            int version = sim.Base.Version;
            if (tileX == _lastFogX && tileY == _lastFogY && version == _lastFogVer && _fogKeyInit)
                return;

            _lastFogX = tileX;
            _lastFogY = tileY;
            _lastFogVer = version;
            _fogKeyInit = true;

            // The sight radius in tiles never falls below 7 and is compared squared, so no square
            // root is needed.
            float sight = Mathf.Max(7f, player.Sight);
            float sight2 = sight * sight;

            for (int py = 0; py < SIZE; py++)
            {
                float dy = py - C;
                for (int px = 0; px < SIZE; px++)
                {
                    float dx = px - C;
                    int idx = Idx(px, py);
                    if (dx * dx + dy * dy > CIRCLE_R2)
                    {
                        _fogBuf[idx] = new Color32(0, 0, 0, 0);
                        continue;
                    }

                    // Each pixel maps to its nearest tile, and distance is measured from that tile
                    // to the unrounded player position.
                    int wx = MathJs.RoundI(player.X + dx / SCALE);
                    int wy = MathJs.RoundI(player.Y + dy / SCALE);
                    float ox = wx - player.X;
                    float oy = wy - player.Y;
                    // Tiles within sight or inside territory stay clear. Other tiles get a dark
                    // tint: lighter (alpha 78) when the tile's key is in Explored, heavier (150)
                    // when it is not.
                    if (ox * ox + oy * oy <= sight2 || sim.Base.InTerritory(wx, wy))
                    {
                        _fogBuf[idx] = new Color32(0, 0, 0, 0);
                    }
                    else
                    {
                        bool seen = Explored.Contains(FogKey(wx, wy));
                        _fogBuf[idx] = new Color32(10, 13, 16, seen ? (byte)78 : (byte)150);
                    }
                }
            }

            _fogTex.SetPixels32(_fogBuf);
            _fogTex.Apply(false);
        }

        /// <summary>
        /// Converts top-down UI pixel coordinates to a buffer index for SetPixels32, which fills
        /// rows from the bottom; (x, 0) lands in row 179, at index 179 * 180 + x.
        /// </summary>
        private static int Idx(int x, int y)
        {
            return (SIZE - 1 - y) * SIZE + x;
        }

        /// <summary>
        /// Tests a point, given in texture-local pixels, against the 88 px display circle around C.
        /// </summary>
        private static bool InCircle(float mx, float my)
        {
            float dx = mx - C;
            float dy = my - C;
            return dx * dx + dy * dy <= CIRCLE_R2;
        }

        /// <summary>
        /// Runs inside the dots layer, whose origin is the texture corner, so positions need no PAD
        /// offset. Resource nodes are 1.2 px dots, with trees in one colour and every other type in
        /// another. Monsters are 2 px dots coloured by Aggro. Nothing is drawn before the first
        /// Tick.
        /// </summary>
        private void DrawDots(MeshGenerationContext mgc)
        {
            if (_sim == null)
                return;

            Painter2D p2 = mgc.painter2D;

            List<ResourceNode> nodes = _sim.Nodes;
            for (int i = 0; i < nodes.Count; i++)
            {
                ResourceNode node = nodes[i];
                Dot(p2, node.X, node.Y, node.Type == ResourceNodeType.Tree ? Theme.Rgb(3046706) : Theme.Rgb(8159627), 1.2f);
            }

            List<Monster> monsters = _sim.Monsters;
            for (int i = 0; i < monsters.Count; i++)
            {
                Monster monster = monsters[i];
                Dot(p2, monster.X, monster.Y, monster.Aggro ? Theme.Rgb(16732240) : Theme.Rgb(13666890), 2f);
            }
        }

        /// <summary>
        /// Converts world coordinates to layer pixels relative to the stored, unrounded player
        /// position, so dots move smoothly while the background snaps per tile. Points outside the
        /// circle are skipped, not clamped to the edge.
        /// </summary>
        private void Dot(Painter2D p2, float wx, float wy, Color col, float r)
        {
            float mx = C + (wx - _px) * SCALE;
            float my = C + (wy - _py) * SCALE;
            if (!InCircle(mx, my))
                return;

            p2.fillColor = col;
            p2.BeginPath();
            p2.Arc(new Vector2(mx, my), r, 0f, 360f, ArcDirection.Clockwise);
            p2.Fill(FillRule.NonZero);
        }

        /// <summary>
        /// Draws on the full-size pins layer, so each texture-space position gets PAD added through
        /// ox and oy. Bases, discovered caves, workers and the trader appear as markers inside the
        /// circle and as edge arrows outside it. Then the player, the border ring and the sun or
        /// moon are drawn on top, in that order.
        /// </summary>
        private void DrawPins(MeshGenerationContext mgc)
        {
            if (_sim == null)
                return;

            Painter2D p2 = mgc.painter2D;
            float ox = PAD;
            float oy = PAD;

            Base mainBase = _sim.Base.MainBase;
            List<Base> bases = _sim.Base.Bases;
            for (int i = 0; i < bases.Count; i++)
            {
                Base baseItem = bases[i];
                bool isMain = baseItem == mainBase;
                float mx = C + (baseItem.X - _px) * SCALE;
                float my = C + (baseItem.Y - _py) * SCALE;
                // A base with a null Tier is drawn as tier 1.
                if (InCircle(mx, my))
                    DrawBasePin(p2, ox + mx, oy + my, isMain, baseItem.Tier ?? 1);
                else
                    DrawEdgeArrow(p2, mx, my, ox, oy, isMain ? Theme.Orange : Theme.Gold);
            }

            List<Int2> caves = _sim.DiscoveredCaves;
            for (int i = 0; i < caves.Count; i++)
            {
                float mx = C + (caves[i].X - _px) * SCALE;
                float my = C + (caves[i].Y - _py) * SCALE;
                if (InCircle(mx, my))
                {
                    p2.fillColor = Theme.Rgb(2761504);
                    p2.strokeColor = Theme.Rgb(14269843);
                    p2.lineWidth = 1.4f;
                    p2.BeginPath();
                    // With y pointing down, an arc from 180 to 360 degrees spans the upper half,
                    // so ClosePath makes a dome.
                    p2.Arc(new Vector2(ox + mx, oy + my), 3.4f, 180f, 360f, ArcDirection.Clockwise);
                    p2.ClosePath();
                    p2.Fill(FillRule.NonZero);
                    p2.Stroke();
                }
                else
                {
                    DrawEdgeArrow(p2, mx, my, ox, oy, Theme.Rgb(14269843));
                }
            }

            List<WorkerNpc> workers = _sim.Workers;
            for (int i = 0; i < workers.Count; i++)
            {
                WorkerNpc worker = workers[i];
                float mx = C + (worker.X - _px) * SCALE;
                float my = C + (worker.Y - _py) * SCALE;
                // Fleeing workers use a distinct colour for both the marker and the edge arrow.
                Color col = worker.State == WorkerState.Fleeing ? Theme.Rgb(16747098) : Theme.Rgb(9097471);
                if (InCircle(mx, my))
                {
                    p2.fillColor = col;
                    p2.strokeColor = new Color(1f, 1f, 1f, 0.8f);
                    p2.lineWidth = 1f;
                    p2.BeginPath();
                    p2.Arc(new Vector2(ox + mx, oy + my), 2.6f, 0f, 360f, ArcDirection.Clockwise);
                    p2.Fill(FillRule.NonZero);
                    p2.Stroke();
                }
                else
                {
                    DrawEdgeArrow(p2, mx, my, ox, oy, col);
                }
            }

            Trader trader = _sim.Trader;
            if (trader != null)
            {
                float mx = C + (trader.X - _px) * SCALE;
                float my = C + (trader.Y - _py) * SCALE;
                if (InCircle(mx, my))
                    DrawTraderMarker(p2, ox + mx, oy + my, trader.OnWater);
                else
                    DrawEdgeArrow(p2, mx, my, ox, oy, Theme.Rgb(8191978));
            }

            // 플레이어 점 + 바라보는 방향
            var center = new Vector2(ox + C, oy + C);
            // The player dot sits at the texture centre, and an 8 px line points toward _facing,
            // which Cos and Sin read as radians.
            p2.fillColor = Theme.Accent;
            p2.BeginPath();
            p2.Arc(center, 3.5f, 0f, 360f, ArcDirection.Clockwise);
            p2.Fill(FillRule.NonZero);

            p2.strokeColor = Theme.Accent;
            p2.lineWidth = 2f;
            p2.BeginPath();
            p2.MoveTo(center);
            p2.LineTo(new Vector2(ox + C + Mathf.Cos(_facing) * 8f, oy + C + Mathf.Sin(_facing) * 8f));
            p2.Stroke();

            // 테두리
            p2.strokeColor = Theme.Frame;
            p2.lineWidth = 2f;
            p2.BeginPath();
            // The ring radius matches the 88 px clip radius that InCircle uses.
            p2.Arc(center, 88f, 0f, 360f, ArcDirection.Clockwise);
            p2.Stroke();

            // The clock marker moves along this same ring.
            DrawClock(p2, ox, oy);
        }

        /// <summary>
        /// The main base radius grows 0.5 px per tier above 1, capped at +1.5: tier 1 gives 4.5,
        /// tier 3 gives 5.5 and tier 5 gives 6. Other bases stay at 3.5. A pole rises from the top
        /// of the circle, and a triangular flag points right from its tip.
        /// </summary>
        private void DrawBasePin(Painter2D p2, float mx, float my, bool isMain, int tier)
        {
            Color col = isMain ? Theme.Orange : Theme.Gold;
            float radius = isMain ? 4.5f + Mathf.Min(tier - 1, 3) * 0.5f : 3.5f;

            p2.fillColor = col;
            p2.strokeColor = isMain ? Color.white : new Color(1f, 1f, 1f, 0.7f);
            p2.lineWidth = isMain ? 1.5f : 1f;
            p2.BeginPath();
            p2.Arc(new Vector2(mx, my), radius, 0f, 360f, ArcDirection.Clockwise);
            p2.Fill(FillRule.NonZero);
            p2.Stroke();

            // 깃대
            float pole = isMain ? 10f : 7f;
            p2.strokeColor = col;
            p2.BeginPath();
            p2.MoveTo(new Vector2(mx, my - radius));
            p2.LineTo(new Vector2(mx, my - radius - pole));
            p2.Stroke();

            // 깃발
            float flagW = isMain ? 5f : 3.5f;
            float flagH = isMain ? 4f : 3f;
            float top = my - radius - pole;
            p2.fillColor = col;
            p2.BeginPath();
            p2.MoveTo(new Vector2(mx, top));
            p2.LineTo(new Vector2(mx + flagW, top + flagH / 2f));
            p2.LineTo(new Vector2(mx, top + flagH));
            p2.ClosePath();
            p2.Fill(FillRule.NonZero);
        }

        /// <summary>
        /// The direction is taken from the target's texture position relative to C, and the arrow
        /// sits 82 px out, just inside the 88 px ring. P rotates local coordinates by that angle
        /// and adds the anchor, so the tip at local (5, 0) points outward. Fill alpha is always
        /// 0.9, whatever col's alpha is.
        /// </summary>
        private void DrawEdgeArrow(Painter2D p2, float mx, float my, float ox, float oy, Color col)
        {
            float angle = Mathf.Atan2(my - C, mx - C);
            float dist = 82f;
            float ex = ox + C + Mathf.Cos(angle) * dist;
            float ey = oy + C + Mathf.Sin(angle) * dist;
            float ca = Mathf.Cos(angle);
            float sa = Mathf.Sin(angle);

            Vector2 P(float lx, float ly)
            {
                return new Vector2(ex + lx * ca - ly * sa, ey + lx * sa + ly * ca);
            }

            p2.fillColor = new Color(col.r, col.g, col.b, 0.9f);
            p2.BeginPath();
            p2.MoveTo(P(5f, 0f));
            p2.LineTo(P(-5f, -3f));
            p2.LineTo(P(-5f, 3f));
            p2.ClosePath();
            p2.Fill(FillRule.NonZero);
        }

        /// <summary>
        /// Draws a diamond whose width is 0.65 of its height, coloured by whether the trader is on
        /// water.
        /// </summary>
        private void DrawTraderMarker(Painter2D p2, float mx, float my, bool onWater)
        {
            float half = 4.5f;
            float halfW = half * 0.65f;

            p2.fillColor = onWater ? Theme.Rgb(8191978) : Theme.Orange;
            p2.strokeColor = new Color(1f, 1f, 1f, 0.8f);
            p2.lineWidth = 1f;
            p2.BeginPath();
            p2.MoveTo(new Vector2(mx, my - half));
            p2.LineTo(new Vector2(mx + halfW, my));
            p2.LineTo(new Vector2(mx, my + half));
            p2.LineTo(new Vector2(mx - halfW, my));
            p2.ClosePath();
            p2.Fill(FillRule.NonZero);
            p2.Stroke();
        }

        /// <summary>
        /// Places the sun or moon on the 88 px ring. An angle of -π/2 puts ClockFrac 0 (12:00 on
        /// the label) at the top, and the marker moves clockwise, so 0.5 (00:00) is at the bottom.
        /// light rescales Ambient so that 0.15 maps to 0 and 1 maps to 1, clamped to that range.
        /// </summary>
        private void DrawClock(Painter2D p2, float ox, float oy)
        {
            TimeOfDay time = _sim.Time;
            float angle = -Mathf.PI / 2f + time.ClockFrac * Mathf.PI * 2f;
            float ring = 88f;
            float cx = ox + C + Mathf.Cos(angle) * ring;
            float cy = oy + C + Mathf.Sin(angle) * ring;
            bool night = time.CurrentPhase == Phase.Night;
            float light = Mathf.Clamp01((time.Ambient - 0.15f) / 0.85f);

            float r, g, b, glowAlpha, glowRadius;
            if (night)
            {
                r = 221f;
                g = 228f;
                b = 255f;
                glowAlpha = 0.45f;
                glowRadius = 11f * 1.15f;
            }
            else
            {
                // The daytime colour warms from (255, 90, 60) at light 0 to (255, 230, 128) at
                // light 1, and the glow alpha and radius grow with light as well.
                r = 255f;
                g = Mathf.Round(C + 140f * light);
                b = Mathf.Round(60f + 68f * light);
                glowAlpha = 0.3f + 0.45f * light;
                glowRadius = (9f + 4f * light) * 1.15f;
            }

            var body = new Color(r / 255f, g / 255f, b / 255f, 1f);

            // 밝은 낮에는 햇살 두 겹
            if (!night && light > 0.45f)
            {
                // The rays fade in as light goes from 0.45 to 1.0, and the two bursts turn in
                // opposite directions, by 0.02 and 0.034 radians per tick.
                float strength = Mathf.Min(1f, (light - 0.45f) / 0.55f);
                float t = _clockT;
                Burst(p2, cx, cy, 9, glowRadius * 0.82f, glowRadius * 0.48f, t * 0.02f,
                    new Color(1f, 224f / 255f, 120f / 255f, 0.22f * strength), 0.12f, t);
                Burst(p2, cx, cy, 7, glowRadius * 0.66f, glowRadius * 0.38f, -t * 0.034f,
                    new Color(1f, 246f / 255f, 190f / 255f, 0.36f * strength), 0.15f, t);
            }

            // Three glow discs are drawn largest first, at 1, 2/3 and 1/3 of glowRadius. Their
            // alphas rise toward the centre (0.02, glowAlpha/3 + 0.02, 2·glowAlpha/3 + 0.02), and
            // because they overlap, the centre is brightest.
            for (int step = 3; step >= 1; step--)
            {
                float frac = step / 3f;
                p2.fillColor = new Color(body.r, body.g, body.b, glowAlpha * (1f - frac) + 0.02f);
                p2.BeginPath();
                p2.Arc(new Vector2(cx, cy), glowRadius * frac, 0f, 360f, ArcDirection.Clockwise);
                p2.Fill(FillRule.NonZero);
            }

            float bodyRadius = (night ? 4.5f : 4f + 1f * light) * 1.15f;
            p2.fillColor = body;
            p2.BeginPath();
            p2.Arc(new Vector2(cx, cy), bodyRadius, 0f, 360f, ArcDirection.Clockwise);
            p2.Fill(FillRule.NonZero);

            // 초승달 그림자
            if (night)
            {
                // A nearly opaque dark disc, offset up and left over the moon body, leaves a
                // crescent.
                p2.fillColor = new Color(20f / 255f, 28f / 255f, 22f / 255f, 0.96f);
                p2.BeginPath();
                p2.Arc(new Vector2(cx - 2.8f * 1.15f, cy - 1.4f * 1.15f), 4.2f * 1.15f, 0f, 360f, ArcDirection.Clockwise);
                p2.Fill(FillRule.NonZero);
            }
        }

        /// <summary>
        /// Builds a star polygon of 2 * spikes vertices that alternate between rOut and rIn,
        /// rotated by rot. Each vertex radius is scaled by 1 + jamp * sin(T2 * 0.13 + i * 1.9), so
        /// passing in the tick count makes the outline shimmer from frame to frame.
        /// </summary>
        private static void Burst(Painter2D p2, float ix, float iy, int spikes, float rOut, float rIn, float rot, Color col, float jamp, float T2)
        {
            p2.fillColor = col;
            p2.BeginPath();
            int points = spikes * 2;
            for (int i = 0; i < points; i++)
            {
                bool outer = i % 2 == 0;
                float angle = (float)i / points * Mathf.PI * 2f + rot;
                float jitter = 1f + jamp * Mathf.Sin(T2 * 0.13f + i * 1.9f);
                float radius = (outer ? rOut : rIn) * jitter;
                var pt = new Vector2(ix + Mathf.Cos(angle) * radius, iy + Mathf.Sin(angle) * radius);
                if (i == 0)
                    p2.MoveTo(pt);
                else
                    p2.LineTo(pt);
            }
            p2.ClosePath();
            p2.Fill(FillRule.NonZero);
        }
    }
}

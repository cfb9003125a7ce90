using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using FenleZo.Core;
using FenleZo.Net.Save;
using FenleZo.Render;
using FenleZo.Render.Builder3D;
using FenleZo.Render.Weather;
using FenleZo.Sim;
using FenleZo.UI.Menus;
using FenleZo.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using static FenleZo.Tests.Drive;

namespace FenleZo.Tests
{
    // GameRoot, the roots it wires and the player loop are statics, so these run alone.
    [CollectionDefinition("RenderWorld", DisableParallelization = true)]
    public sealed class RenderWorldCollection { }

    /// <summary>
    /// Loads the game scene the way the player host does (10_Game holds one GameObject with
    /// GameRoot; Render's own RuntimeInitializeOnLoad hooks run around the load) with a new world
    /// handed over from the menu, then runs frames.
    /// </summary>
    [Collection("RenderWorld")]
    public sealed class RenderWorldTests : IDisposable
    {
        readonly string _data = Path.Combine(Path.GetTempPath(), "fz-render-" + Guid.NewGuid().ToString("N"));
        readonly string _oldData = Environment.GetEnvironmentVariable("FENLEZO_DATA");
        readonly HashSet<GameObject> _had = Roots();

        public RenderWorldTests()
        {
            Environment.SetEnvironmentVariable("FENLEZO_DATA", _data);
            SceneManager.RegisterBuildScene("00_Boot");
            SceneManager.RegisterBuildScene("10_Game", s => new GameObject("GameRoot").AddComponent<GameRoot>());
        }

        public void Dispose()
        {
            Keyboard.current.SetKey(Key.W, false);
            Keyboard.current.SetKey(Key.Space, false);
            // Back to an empty scene: GameRoot and the scene's roots go with 10_Game, the hooks' roots after it.
            SceneManager.RegisterBuildScene("99_Empty");
            SceneManager.LoadScene("99_Empty");
            PlayerLoop.RunFrame();
            DestroyNew(_had);
            GameRoot.SimPaused = false;
            MenuHandoff.Clear();
            Settings.Init(null);
            Environment.SetEnvironmentVariable("FENLEZO_DATA", _oldData);
            try { Directory.Delete(_data, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        static void RunHooks(RuntimeInitializeLoadType type)
        {
            foreach (MethodInfo m in typeof(GameRoot).Assembly.GetTypes()
                         .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
            {
                var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (a == null || a.loadType != type || m.GetParameters().Length != 0 || m.ContainsGenericParameters) continue;
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Console.WriteLine("[test] hook " + m.DeclaringType.Name + "." + m.Name + ": " + e.InnerException?.Message); }
            }
        }

        /// <summary>A new world handed over by the menu, then 10_Game loaded; returns once GameRoot is Ready.</summary>
        static GameRoot StartNewWorld(int seed)
        {
            MenuHandoff.Set(new MenuEntry
            {
                Save = new FenleZo.Net.SaveDto { WorldSeed = seed }.EnsureShape(),
                Nickname = "Tester",
                FreshWorld = true,
            });
            if (TerrainRoot.I == null)
            {
                // As the host boots: the scene is begun first, so what BeforeSceneLoad makes
                // (~TerrainRoot) lives in it and goes with it, not on into the next world.
                Scene first = SceneManager.BeginLoad("10_Game");
                RunHooks(RuntimeInitializeLoadType.BeforeSceneLoad);
                SceneManager.FinishLoad(first);
            }
            else SceneManager.LoadScene("10_Game");
            PlayerLoop.RunFrame();
            RunHooks(RuntimeInitializeLoadType.AfterSceneLoad);
            RunFrames(() => GameRoot.I != null && GameRoot.I.Ready, "GameRoot ready");
            return GameRoot.I;
        }

        static void RunFrames(Func<bool> done, string what, int maxFrames = 600)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (done()) return;
                PlayerLoop.RunFrame();
            }
            Assert.True(done(), "timed out waiting for " + what);
        }

        [Fact]
        public void NewWorld_GameScene_ReachesReady_LoadsChunksAroundThePlayer_AndTicks()
        {
            GameRoot gr = StartNewWorld(4242);
            Assert.Equal(4242, gr.WorldSeed);
            Assert.True(gr.Sim.Base != null);
            var p = gr.Sim.LocalPlayer;
            // A new game starts on livable ground near the base site.
            Assert.True(GameRoot.IsLivableBiome(WorldGen.BiomeAt(4242, p.X + 5f, p.Y + 2f)));

            // Prime loaded the 5×5 chunks around the player before Ready.
            ChunkStreamer cs = gr.Streamer;
            Int2 pc = Coords.WorldToChunk(p.X, p.Y);
            Assert.Equal(25, cs.LoadedCount);
            for (int dy = -2; dy <= 2; dy++)
                for (int dx = -2; dx <= 2; dx++)
                    Assert.True(cs.IsLoaded(pc.X + dx, pc.Y + dy));

            // The terrain lane builds meshes for them, the player's chunk first.
            RunFrames(() => TerrainRoot.I != null && TerrainRoot.I.ActiveChunks >= 9, "terrain chunks", 400);
            Transform under = TerrainRoot.I.transform.Find("Chunks/chunk_" + pc.X + "_" + pc.Y);
            Assert.NotNull(under);
            Mesh m = under.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(129 * 129, m.vertexCount);
            // Vertices sit on half tiles, chunk-local, at the world's render height (8 layers = 1 unit).
            Int2 o = Coords.ChunkOriginTile(pc.X, pc.Y);
            Vector3 mid = m.vertices[64 * 129 + 64];
            Assert.Equal(32f, mid.x, 4);
            Assert.Equal(32f, mid.z, 4);
            Assert.Equal((float)WorldGen.RenderHeightAt(4242, o.X + 32, o.Y + 32) * 0.125f, mid.y, 4);
            // Triangles face up (clockwise seen from above, Unity's front face).
            int[] tris = m.triangles;
            Assert.True(tris.Length > 0);
            Vector3 a = m.vertices[tris[0]], b = m.vertices[tris[1]], c = m.vertices[tris[2]];
            Assert.True(Vector3.Cross(b - a, c - a).y > 0f);

            // 60 frames of 1/60 s are one second: 30 ticks at the Sim's rate.
            long t0 = gr.TickCount;
            Frames(60);
            long ticks = gr.TickCount - t0;
            Assert.InRange(ticks, 29, 31);
            Assert.InRange(gr.Alpha, 0f, 1f);
        }

        // In this game the Sim drives the player by itself; WASD pans the observing camera away
        // from it (PlayerInput: "WASD pans the camera instead of moving the character") and Space
        // brings it back.
        [Fact]
        public void HeldKey_ThroughTheKeyboard_PansTheCameraOffThePlayer_SpaceRecenters()
        {
            GameRoot gr = StartNewWorld(777);
            Frames(10);
            FollowCamera cam = FollowCamera.I;
            Assert.NotNull(cam);
            cam.RecenterOnPlayer();
            Assert.Equal(Vector2.zero, cam.ObserveOffset);

            Keyboard.current.SetKey(Key.W, true);
            Frames(30);
            Keyboard.current.SetKey(Key.W, false);
            Frames(1);
            Vector2 off = cam.ObserveOffset;
            Assert.True(off.magnitude > 1f, "camera panned " + off.magnitude);
            // No move input reaches the Sim from the keys.
            Assert.Equal(0f, gr.Sim.LocalPlayer.InMX);
            Assert.Equal(0f, gr.Sim.LocalPlayer.InMY);

            // Released, the pan stays where it was left.
            Frames(10);
            Assert.Equal(off, cam.ObserveOffset);

            Keyboard.current.SetKey(Key.Space, true);
            Frames(1);
            Keyboard.current.SetKey(Key.Space, false);
            Frames(1);
            Assert.Equal(Vector2.zero, cam.ObserveOffset);
        }

        // PlayerInput reads the wheel through its "<Mouse>/scroll/y" action: a notch a zoom step.
        [Fact]
        public void MouseWheel_ZoomsTheFollowCamera()
        {
            StartNewWorld(778);
            Frames(10);
            FollowCamera cam = FollowCamera.I;
            float z0 = cam.Zoom;
            Mouse.current.AddScroll(new Vector2(0f, -120f));
            Frames(1);
            Assert.True(cam.Zoom < z0, "zoom " + z0 + " -> " + cam.Zoom);
            Mouse.current.AddScroll(new Vector2(0f, 120f));
            Frames(1);
            Assert.Equal(z0, cam.Zoom, 3);
        }

        [Fact]
        public void Paused_NoTicksAdvance()
        {
            GameRoot gr = StartNewWorld(31);
            GameRoot.SimPaused = true;
            long t0 = gr.TickCount;
            Frames(30);
            Assert.Equal(t0, gr.TickCount);
            GameRoot.SimPaused = false;
            Frames(30);
            Assert.True(gr.TickCount > t0);
        }

        // The Sim's weather reaches the render side: WeatherRoot (its own AfterSceneLoad hook)
        // hands the rain to the world shaders and sets the rain's fog, and lets both go when it clears.
        [Fact]
        public void Rain_InTheSim_ReachesTheShadersAndTheFog()
        {
            GameRoot gr = StartNewWorld(4243);
            gr.Sim.Weather = new WeatherState { Kind = WeatherKind.Clear };
            Frames(2);
            float clearFog = RenderSettings.fogEndDistance;
            gr.Sim.Weather = new WeatherState { Kind = WeatherKind.Rain, Intensity = 0.8f, Remaining = 1f };
            Frames(2 * 60);   // the rain sets in over 7 s
            Assert.Equal(WeatherKind.Rain, gr.Sim.Weather.Kind);
            Assert.InRange(Shader.GetGlobalFloat(Shader.PropertyToID(WeatherRoot.PROP_RAIN_INTENSITY)), 0.01f, 0.8f);
            Assert.Equal(185f - 0.8f * 35f, RenderSettings.fogEndDistance, 3);

            gr.Sim.Weather = new WeatherState { Kind = WeatherKind.Clear };
            Frames(2);
            Assert.Equal(0f, Shader.GetGlobalFloat(Shader.PropertyToID(WeatherRoot.PROP_RAIN_INTENSITY)));
            Assert.Equal(clearFog, RenderSettings.fogEndDistance);
        }

        [Fact]
        public void ChunkStreamer_DropsChunksOnlyPastTheHysteresis()
        {
            GameRoot gr = StartNewWorld(99);
            ChunkStreamer cs = gr.Streamer;
            var p = gr.Sim.LocalPlayer;
            Int2 c0 = Coords.WorldToChunk(p.X, p.Y);
            // One chunk east: the west column (distance 3) stays, the new east column loads.
            cs.SetCenter((c0.X + 1) * 64 + 10, p.Y);
            cs.Pump(int.MaxValue);
            Assert.True(cs.IsLoaded(c0.X - 2, c0.Y));
            Assert.True(cs.IsLoaded(c0.X + 3, c0.Y));
            Assert.Equal(30, cs.LoadedCount);
            // Two more east: the old west columns are past radius 3 and go.
            cs.SetCenter((c0.X + 3) * 64 + 10, p.Y);
            cs.Pump(int.MaxValue);
            Assert.False(cs.IsLoaded(c0.X - 2, c0.Y));
            Assert.False(cs.IsLoaded(c0.X - 1, c0.Y));
            Assert.True(cs.IsLoaded(c0.X, c0.Y));
            Assert.True(cs.IsLoaded(c0.X + 5, c0.Y));
        }

        // More fire sites than the blob batch holds: those past the full batch draw nothing, but
        // still sort by their own camera distance, so the lights go to the nearest sites.
        [Fact]
        public void FireFx_FullBatch_LightsGoToTheNearestSites()
        {
            FireFx fx = FireFx.EnsureExists();
            // Distances are from the main camera, else from the origin.
            Vector3 cp = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            for (int i = 0; i < 200; i++) FireFx.Emit(i + 1, cp + new Vector3(i * 0.25f, 0f, 5f), 0.5f, 1f);
            Frames(1);
            Light[] lit = fx.GetComponentsInChildren<Light>().Where(l => l.enabled).ToArray();
            Assert.Equal(FireFx.MAX_LIGHTS, lit.Length);
            // The six nearest sites sit at x 0 to 1.25 from the camera.
            Assert.All(lit, l => Assert.True(l.transform.position.x - cp.x < 1.3f, "light at " + l.transform.position));
        }

        // A hemisphere's rim row is no pole, so each of its cells keeps both triangles; only the
        // top pole row drops one per cell.
        [Fact]
        public void PrimGeo_Hemisphere_KeepsBothTrianglesAtTheRim()
        {
            MeshBuf g = PrimGeo.Sphere(1.0, 14, 5, 0, Math.PI * 2, 0, Math.PI / 2);
            Assert.Equal(14 * 5 * 2 - 14, g.TriCount);
        }

        // An outline drawn clockwise extrudes to the same solid as the counter-clockwise one:
        // its walls face the way its caps do.
        [Fact]
        public void PrimGeo_Extrude_ClockwiseOutline_FacesLikeCounterClockwise()
        {
            var ccw = new List<Vector2> { new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f) };
            var cw = new List<Vector2>(ccw);
            cw.Reverse();
            Assert.Equal(SignedVolume(PrimGeo.Extrude(ccw, null, 1.0)), SignedVolume(PrimGeo.Extrude(cw, null, 1.0)), 4);
        }

        static float SignedVolume(MeshBuf g)
        {
            float v = 0f;
            for (int i = 0; i + 2 < g.I.Count; i += 3)
                v += Vector3.Dot(g.V[g.I[i]], Vector3.Cross(g.V[g.I[i + 1]], g.V[g.I[i + 2]])) / 6f;
            return v;
        }
    }
}

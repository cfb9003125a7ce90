// Stand-in for the Unity player: loads the game's assemblies, runs their start-up methods and first scene, then frames driven by stdin.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UnityPlayer
{
    public static class Program
    {
        /// <summary>The scenes of the build, in build order (no scene files ship; 10_Game holds GameRoot).</summary>
        public static readonly string[] BuildScenes = { "00_Boot", "01_MainMenu", "10_Game" };
        public const string FirstScene = "00_Boot";
        public const string GameScene = "10_Game";
        public const string GameRootType = "FenleZo.Render.GameRoot";
        public const string MenuBootType = "FenleZo.UI.Menus.MenuBoot";
        const int FramesAtEnd = 10;

        public static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            Console.SetOut(stdout);

            PlayerLoop.InstallMainThreadContext();
            List<Assembly> game = LoadGameAssemblies(AppContext.BaseDirectory);
            Console.WriteLine("[Player] assemblies: " + (game.Count == 0 ? "(none)" : string.Join(", ", game.Select(a => a.GetName().Name))));

            RegisterScenes(game);
            PolyActorsArt.Install();
            Boot(game);

            var host = new Commands(Console.Out);
            host.Frames(1); // Start and the first Update run before any command
            string line;
            while (!Application.QuitRequested && (line = Console.In.ReadLine()) != null)
            {
                if (!host.Run(line)) break;
            }
            // Unlike a Unity player, which runs until the game quits, this one quits once stdin
            // ends, after ten more frames unless the game already asked to quit.
            if (!Application.QuitRequested) host.Frames(FramesAtEnd);
            Application.Quit();
            try { PlayerLoop.Shutdown(); }
            catch (Exception e) { Debug.LogException(e); }
            Console.WriteLine("[Player] exit after frame " + Time.frameCount);
            Console.Out.Flush();
            // Background work (sockets, timers) must not keep the process alive after quit.
            Environment.Exit(0);
            return 0;
        }

        /// <summary>FenleZo.*.dll and Beldato.*.dll beside the player, referenced parts first.</summary>
        public static List<Assembly> LoadGameAssemblies(string dir)
        {
            // Unlike the Unity player, which loads every managed assembly of the build, this stub
            // loads only files matching these two name patterns, and a file that fails to load is
            // reported and skipped.
            var loaded = new List<Assembly>();
            // The test project's own FenleZo.Tests.dll may sit beside the player too; it is no part.
            var files = Directory.GetFiles(dir, "FenleZo.*.dll").Concat(Directory.GetFiles(dir, "Beldato.*.dll"))
                .Where(f => !Path.GetFileNameWithoutExtension(f).EndsWith(".Tests", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal);
            foreach (string f in files)
            {
                try { loaded.Add(Assembly.LoadFrom(f)); }
                catch (Exception e) { Console.WriteLine("[Player] cannot load " + Path.GetFileName(f) + ": " + e.Message); }
            }
            // Referenced assemblies come first, so a part's start-up runs after the parts it uses.
            var names = new HashSet<string>(loaded.Select(a => a.GetName().Name));
            var ordered = new List<Assembly>();
            var visiting = new HashSet<Assembly>();
            void Visit(Assembly a)
            {
                if (ordered.Contains(a) || !visiting.Add(a)) return;
                foreach (AssemblyName r in a.GetReferencedAssemblies().OrderBy(n => n.Name, StringComparer.Ordinal))
                {
                    Assembly dep = loaded.FirstOrDefault(x => x.GetName().Name == r.Name);
                    if (dep != null) Visit(dep);
                }
                ordered.Add(a);
            }
            foreach (Assembly a in loaded) Visit(a);
            return ordered;
        }

        static IEnumerable<Type> TypesOf(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>Every [RuntimeInitializeOnLoadMethod] of a load type, in assembly then declaration order.</summary>
        public static List<MethodInfo> InitMethods(IEnumerable<Assembly> game, RuntimeInitializeLoadType loadType)
        {
            // Unity guarantees no order among the methods of one load type. This stub fixes one:
            // assembly order, then each type's metadata order, then each method's.
            var list = new List<MethodInfo>();
            const BindingFlags all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (Assembly a in game)
                foreach (Type t in TypesOf(a).OrderBy(t => t.MetadataToken))
                {
                    MethodInfo[] ms;
                    try { ms = t.GetMethods(all); } catch { continue; }
                    foreach (MethodInfo m in ms.OrderBy(m => m.MetadataToken))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr != null && attr.loadType == loadType && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
                            list.Add(m);
                    }
                }
            return list;
        }

        static void CallInit(IEnumerable<Assembly> game, RuntimeInitializeLoadType loadType)
        {
            foreach (MethodInfo m in InitMethods(game, loadType))
            {
                try
                {
                    if (Delegate.CreateDelegate(typeof(Action), m, false) is Action a) a();
                    else m.Invoke(null, null);
                }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>
        /// The build's scenes: 00_Boot, 01_MainMenu, 10_Game, and any other names MenuBoot gives
        /// (MenuScenes, GameSceneName) when the menus are in the build. The game scene holds one
        /// GameObject "GameRoot" with FenleZo.Render.GameRoot.
        /// </summary>
        static void RegisterScenes(List<Assembly> game)
        {
            Type gameRoot = game.Select(a => a.GetType(GameRootType, false)).FirstOrDefault(t => t != null);
            Type menuBoot = game.Select(a => a.GetType(MenuBootType, false)).FirstOrDefault(t => t != null);
            string gameScene = menuBoot?.GetField("GameSceneName", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) as string;
            if (string.IsNullOrEmpty(gameScene)) gameScene = GameScene;
            var names = new List<string>(BuildScenes);
            if (menuBoot?.GetField("MenuScenes", BindingFlags.Static | BindingFlags.Public)?.GetValue(null) is string[] menus)
                names.AddRange(menus.Where(m => !string.IsNullOrEmpty(m)));
            names.Add(gameScene);
            foreach (string s in names.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (string.Equals(s, gameScene, StringComparison.OrdinalIgnoreCase))
                    SceneManager.RegisterBuildScene(s, scene =>
                    {
                        var go = new GameObject("GameRoot");
                        if (gameRoot != null) go.AddComponent(gameRoot);
                        else Debug.LogWarning("[Player] " + GameRootType + " is not in the build; " + s + " holds an empty GameRoot.");
                    });
                else SceneManager.RegisterBuildScene(s);
            }
        }

        /// <summary>Unity's start-up order: the load types, then the first scene, then AfterSceneLoad.</summary>
        static void Boot(List<Assembly> game)
        {
            CallInit(game, RuntimeInitializeLoadType.SubsystemRegistration);
            CallInit(game, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            CallInit(game, RuntimeInitializeLoadType.BeforeSplashScreen);
            Scene first = SceneManager.BeginLoad(FirstScene);
            CallInit(game, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.FinishLoad(first);
            CallInit(game, RuntimeInitializeLoadType.AfterSceneLoad);
        }
    }
}

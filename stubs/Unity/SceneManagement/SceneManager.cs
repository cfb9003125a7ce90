// Stand-in for Unity's SceneManager (named scenes the host registers; loads happen at the start of the next frame and fire sceneLoaded).
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        sealed class SceneInfo
        {
            public string Name;
            public bool Loaded;
        }

        sealed class PendingLoad
        {
            public string Name;
            public LoadSceneMode Mode;
            public AsyncOperation Op;
        }

        // Scenes in the build, in build order, with what each holds (no scene files ship).
        static readonly List<string> s_BuildScenes = new List<string>();
        static readonly Dictionary<string, Action<Scene>> s_Contents = new Dictionary<string, Action<Scene>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<int, SceneInfo> s_Scenes = new Dictionary<int, SceneInfo>();
        static readonly List<int> s_LoadedOrder = new List<int>();
        static readonly List<PendingLoad> s_Pending = new List<PendingLoad>();
        static int s_NextHandle = 1;
        static Scene s_Active;
        static Scene s_DontDestroy;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager()
        {
            Application.SceneExists = n => BuildIndexOf(n) >= 0;
        }

        /// <summary>Not a Unity API: the host names a scene of the build and what it holds (run when it
        /// loads); with no contents the scene is empty.</summary>
        public static void RegisterBuildScene(string name, Action<Scene> contents = null)
        {
            if (BuildIndexOf(name) < 0) s_BuildScenes.Add(name);
            if (contents != null) s_Contents[name] = contents;
            else s_Contents.Remove(name);
        }

        internal static Scene DontDestroyOnLoadScene
        {
            get
            {
                if (s_DontDestroy.m_Handle == 0)
                {
                    s_DontDestroy = new Scene(s_NextHandle++);
                    s_Scenes[s_DontDestroy.m_Handle] = new SceneInfo { Name = "DontDestroyOnLoad", Loaded = true };
                }
                return s_DontDestroy;
            }
        }

        internal static string NameOf(int handle) { return s_Scenes.TryGetValue(handle, out SceneInfo i) ? i.Name : null; }

        static int BuildIndexOf(string name)
        {
            for (int i = 0; i < s_BuildScenes.Count; i++)
                if (string.Equals(s_BuildScenes[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        public static Scene GetActiveScene() { return s_Active; }

        // ---------- loading ----------

        /// <summary>Loads at the start of the next frame, as Unity does.</summary>
        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
        public static void LoadScene(string sceneName, LoadSceneMode mode) { Queue(sceneName, mode); }

        static AsyncOperation Queue(string name, LoadSceneMode mode)
        {
            if (BuildIndexOf(name) < 0)
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var p = new PendingLoad { Name = s_BuildScenes[BuildIndexOf(name)], Mode = mode, Op = new AsyncOperation() };
            s_Pending.Add(p);
            return p.Op;
        }

        /// <summary>Called by the player loop at the start of a frame.</summary>
        internal static void ProcessPendingLoads()
        {
            while (s_Pending.Count > 0)
            {
                PendingLoad p = s_Pending[0];
                s_Pending.RemoveAt(0);
                Scene s = Begin(p.Name, p.Mode);
                Finish(s, p.Mode);
                p.Op.SetDone();
            }
        }

        /// <summary>
        /// Not a Unity API: first half of a load, for the host's start-up. Unloads the old scenes
        /// (Single) and makes the new one active with nothing in it yet, so BeforeSceneLoad
        /// methods already see its name.
        /// </summary>
        public static Scene BeginLoad(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            return Begin(sceneName, mode);
        }

        /// <summary>Not a Unity API: second half: builds the scene's contents and fires sceneLoaded.</summary>
        public static void FinishLoad(Scene scene, LoadSceneMode mode = LoadSceneMode.Single) { Finish(scene, mode); }

        static Scene Begin(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (int h in s_LoadedOrder.ToArray()) Unload(new Scene(h));
            var s = new Scene(s_NextHandle++);
            s_Scenes[s.m_Handle] = new SceneInfo { Name = name, Loaded = true };
            s_LoadedOrder.Add(s.m_Handle);
            if (mode == LoadSceneMode.Single || s_Active.m_Handle == 0)
            {
                Scene old = s_Active;
                s_Active = s;
                activeSceneChanged?.Invoke(old, s);
            }
            return s;
        }

        static void Finish(Scene s, LoadSceneMode mode)
        {
            Scene prevActive = s_Active;
            if (s_Contents.TryGetValue(s.name, out Action<Scene> build))
            {
                // Objects a scene file holds are created in that scene.
                s_Active = s;
                try { build(s); }
                catch (Exception e) { Debug.LogException(e); }
                if (mode == LoadSceneMode.Additive) s_Active = prevActive;
            }
            sceneLoaded?.Invoke(s, mode);
        }

        static void Unload(Scene s)
        {
            if (!s_Scenes.TryGetValue(s.m_Handle, out SceneInfo info) || !info.Loaded) return;
            PlayerLoop.DestroyScene(s);
            info.Loaded = false;
            s_LoadedOrder.Remove(s.m_Handle);
            if (s_Active == s) s_Active = default(Scene);
            sceneUnloaded?.Invoke(s);
        }
    }
}

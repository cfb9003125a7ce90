// Stand-in for Unity's Scene (a handle to a loaded scene: name, build index, root objects).
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public int handle => m_Handle;
        public string name => SceneManager.NameOf(m_Handle);
        public string path => m_Handle == 0 ? string.Empty : "Assets/Scenes/" + name + ".unity";
        public int buildIndex => SceneManager.BuildIndexOf(m_Handle);
        public bool isLoaded => SceneManager.IsLoaded(m_Handle);
        public bool IsValid() { return m_Handle != 0; }
        public int rootCount => PlayerLoop.RootsOf(this).Length;
        public GameObject[] GetRootGameObjects() { return PlayerLoop.RootsOf(this); }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(PlayerLoop.RootsOf(this)); }

        public static bool operator ==(Scene a, Scene b) { return a.m_Handle == b.m_Handle; }
        public static bool operator !=(Scene a, Scene b) { return a.m_Handle != b.m_Handle; }
        public override bool Equals(object other) { return other is Scene s && s.m_Handle == m_Handle; }
        public override int GetHashCode() { return m_Handle; }
    }

    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }
}

// Stand-in for Unity's Scene (a handle to a loaded scene, and its name).
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        public string name => SceneManager.NameOf(m_Handle);

        public static bool operator ==(Scene a, Scene b) { return a.m_Handle == b.m_Handle; }
        public static bool operator !=(Scene a, Scene b) { return a.m_Handle != b.m_Handle; }
        public override bool Equals(object other) { return other is Scene s && s.m_Handle == m_Handle; }
        public override int GetHashCode() { return m_Handle; }
    }

    public enum LoadSceneMode { Single = 0, Additive = 1 }
}

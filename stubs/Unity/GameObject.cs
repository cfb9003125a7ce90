// Stand-in for Unity's GameObject (components, active state, layer/tag, scene membership; no drawing).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_ActiveInHierarchy; // last state the messages were sent for
        internal Scene m_Scene;
        Transform m_Transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, null) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            m_Transform = (Transform)Component.Create(typeof(Transform), this);
            m_Components.Add(m_Transform);
            m_Scene = SceneManager.GetActiveScene();
            m_ActiveInHierarchy = true;
            PlayerLoop.Register(this);
            if (components != null)
                foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => m_Transform;

        /// <summary>
        /// Any int is kept here, while Unity accepts only layers 0 to 31 and reports an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, and CompareTag is plain string equality; Unity throws when
        /// a tag that is not defined is set, and reports an error when CompareTag is given one.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) { return this.tag == tag; }

        public Scene scene => m_Transform.root.gameObject.m_Scene;

        internal void MoveToScene(Scene s) { m_Scene = s; }

        // ---------- active state ----------

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.gameObject.m_ActiveSelf) return false;
                return !m_Destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            PlayerLoop.RefreshActive(this);
        }

        // ---------- components ----------

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return null;
            if (Attribute.IsDefined(componentType, typeof(DisallowMultipleComponent), true))
            {
                foreach (Component c in m_Components)
                    if (componentType.IsInstanceOfType(c) || c.GetType().IsAssignableFrom(componentType))
                    {
                        Debug.LogWarning("Can't add component '" + componentType.Name + "' to " + name + " because it disallows multiple components of the same type.");
                        return null;
                    }
            }
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (rc.m_Type0 != null && GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            Component comp = Component.Create(componentType, this);
            m_Components.Add(comp);
            PlayerLoop.OnComponentAdded(comp);
            return comp;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (T t in EnumerateInChildren<T>(m_Transform, includeInactive)) return t;
            return default(T);
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return new List<T>(EnumerateInChildren<T>(m_Transform, includeInactive)).ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(EnumerateInChildren<T>(m_Transform, includeInactive));
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        static IEnumerable<T> EnumerateInChildren<T>(Transform t, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) yield break;
            foreach (Component c in t.gameObject.m_Components.ToArray())
                if (!c.m_Destroyed && c is T x) yield return x;
            foreach (Transform child in t.m_Children.ToArray())
                foreach (T x in EnumerateInChildren<T>(child, includeInactive)) yield return x;
        }

        // ---------- lookup ----------

        /// <summary>Finds an active GameObject by name, or by a path "a/b/c" from a root.</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            foreach (GameObject go in PlayerLoop.AllGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (name.IndexOf('/') < 0)
                {
                    if (go.name == name) return go;
                }
                else if (go.transform.parent == null)
                {
                    string path = name.TrimStart('/');
                    int slash = path.IndexOf('/');
                    if (path.Substring(0, slash) != go.name) continue;
                    Transform t = go.transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
            }
            return null;
        }

        /// <summary>A GameObject with the shape's shared mesh and a renderer (no collider: there is no physics here).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = PrimitiveMeshes.Get(type);
            go.AddComponent<MeshRenderer>();
            return go;
        }

        internal override void DestroyInternal()
        {
            base.DestroyInternal();
            PlayerLoop.Unregister(this);
        }
    }
}

// Stand-in for Unity's Object (names, instance ids, destroyed objects equal null, Destroy/Instantiate/Find).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        static int s_nextId;
        internal readonly int m_InstanceId = --s_nextId;
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;
        string m_Name = string.Empty;

        public string name { get { return GetName(); } set { SetName(value); } }
        internal virtual string GetName() { return m_Name; }
        internal virtual void SetName(string value) { m_Name = value ?? string.Empty; }

        public HideFlags hideFlags { get; set; }

        public override int GetHashCode() { return m_InstanceId; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && !IsAlive(this); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        internal static bool IsAlive(Object o) { return !ReferenceEquals(o, null) && !o.m_Destroyed; }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !IsAlive(x), yNull = !IsAlive(y);
            if (xNull && yNull) return true;
            if (xNull || yNull) return false;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static implicit operator bool(Object exists) { return IsAlive(exists); }

        // ---------- destruction ----------

        /// <summary>Destroys the object at the end of the frame (or after t seconds).</summary>
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            PlayerLoop.QueueDestroy(obj, t);
        }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            // The allowDestroyingAssets flag is ignored here, so any live object is destroyed at
            // once; Unity instead refuses to destroy an asset unless that flag is true.
            if (!IsAlive(obj)) return;
            PlayerLoop.DestroyNow(obj);
        }

        public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }

        /// <summary>Called once when the object is destroyed (components and GameObjects override it).</summary>
        internal virtual void DestroyInternal() { m_Destroyed = true; }

        /// <summary>Moves the object's root GameObject into the DontDestroyOnLoad scene.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go == null && target is Component c) go = c.gameObject;
            if (go == null) return;
            // A child object moves its whole root hierarchy in this stub, whereas Unity acts only
            // on root GameObjects (or components on them) and logs a warning for any other object.
            go.transform.root.gameObject.MoveToScene(SceneManagement.SceneManager.DontDestroyOnLoadScene);
        }

        // ---------- instantiate ----------

        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiate((Object)original, parent, false); }

        public static Object Instantiate(Object original) { return Clone(original, null, false, null, null); }
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) { return Clone(original, parent, instantiateInWorldSpace, null, null); }

        static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Object copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject clone = GameObjectCloner.Clone(srcGo, parent, worldStays, pos, rot);
            if (original is GameObject) return clone;
            int index = srcGo.m_Components.IndexOf((Component)original);
            return clone.m_Components[index];
        }

        /// <summary>Shallow copy for assets (materials, meshes...); types with owned state may override.</summary>
        internal virtual Object CloneObject()
        {
            var copy = (Object)MemberwiseClone();
            typeof(Object).GetField(nameof(m_InstanceId), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(copy, --s_nextId);
            return copy;
        }

        // ---------- find ----------

        public static T FindAnyObjectByType<T>() where T : Object { return (T)FindAnyObjectByType(typeof(T), FindObjectsInactive.Exclude); }
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object { return (T)FindAnyObjectByType(typeof(T), findObjectsInactive); }
        public static Object FindAnyObjectByType(Type type, FindObjectsInactive findObjectsInactive)
        {
            foreach (Object o in PlayerLoop.FindObjects(type, findObjectsInactive == FindObjectsInactive.Include)) return o;
            return null;
        }

        public static T FindFirstObjectByType<T>() where T : Object { return FindAnyObjectByType<T>(); }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object { return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode); }
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in PlayerLoop.FindObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) list.Add((T)o);
            return list.ToArray();
        }
    }

    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public enum FindObjectsSortMode { None = 0 }
}

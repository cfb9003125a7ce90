// Stand-in for Unity's Instantiate of GameObjects (copies the hierarchy and its serialized fields, then wakes the copy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class GameObjectCloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static GameObject Clone(GameObject src, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(src, map, src.name + "(Clone)");
            foreach (KeyValuePair<Object, Object> kv in map)
                if (kv.Key is Component from && !(from is Transform)) CopyFields(from, (Component)kv.Value, map);

            Transform t = root.transform;
            if (parent != null)
            {
                t.SetParent(parent, false);
                if (worldStays && !pos.HasValue)
                {
                    t.position = src.transform.position;
                    t.rotation = src.transform.rotation;
                }
            }
            if (pos.HasValue) t.position = pos.Value;
            if (rot.HasValue) t.rotation = rot.Value;

            // Wake the copy only now, so every Awake sees a finished hierarchy.
            root.m_ActiveSelf = src.m_ActiveSelf;
            PlayerLoop.RefreshActive(root);
            return root;
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, string name)
        {
            var go = new GameObject(name);
            go.m_ActiveSelf = false; // kept asleep while the copy is built
            go.m_ActiveInHierarchy = false;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            map[src] = go;
            Transform st = src.transform, dt = go.transform;
            map[st] = dt;
            dt.localPosition = st.localPosition;
            dt.localRotation = st.localRotation;
            dt.localScale = st.localScale;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component copy = Component.Create(c.GetType(), go);
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                go.m_Components.Add(copy);
                map[c] = copy;
                PlayerLoop.OnComponentAdded(copy); // inactive: no messages yet
            }
            foreach (Transform child in st.m_Children)
            {
                GameObject cc = CloneTree(child.gameObject, map, child.name);
                cc.transform.SetParent(dt, false);
                cc.m_ActiveSelf = child.gameObject.m_ActiveSelf;
            }
            return go;
        }

        /// <summary>Copies what Unity would serialize: engine-side state, and the script's public or [SerializeField] fields.</summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (f.IsInitOnly || f.IsLiteral) continue;
                    if (!engine)
                    {
                        if ((f.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                        if (!f.IsPublic && !Attribute.IsDefined(f, typeof(SerializeField))) continue;
                        if (!UnitySerializes(f.FieldType)) continue;
                    }
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (value is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
            {
                var copy = (Array)arr.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            // Unity's serializer also copies other arrays and lists, and [Serializable] classes, remapping what they hold.
            if (value is Array values)
            {
                var copy = (Array)values.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList items && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in items) copy.Add(Remap(item, map));
                return copy;
            }
            // A null [Serializable] class field stays null in the copy, whereas Unity's serializer
            // fills such a field with a new instance.
            if (value != null && IsSerializableClass(value.GetType()))
            {
                object copy = Activator.CreateInstance(value.GetType(), true);
                for (Type t = value.GetType(); t != null && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(Fields))
                    {
                        if (f.IsInitOnly || f.IsLiteral || Attribute.IsDefined(f, typeof(NonSerializedAttribute))) continue;
                        if (!f.IsPublic && !Attribute.IsDefined(f, typeof(SerializeField))) continue;
                        if (!UnitySerializes(f.FieldType)) continue;
                        f.SetValue(copy, Remap(f.GetValue(value), map));
                    }
                return copy;
            }
            return value;
        }

        /// <summary>Unity serializes no dictionaries, sets or delegates: such fields keep what the constructor made.</summary>
        static bool UnitySerializes(Type type)
        {
            if (typeof(Delegate).IsAssignableFrom(type) || type.IsInterface) return false;
            return !type.IsGenericType || type.GetGenericTypeDefinition() == typeof(List<>);
        }

        static bool IsSerializableClass(Type type)
        {
            // Structs fail IsClass, so SetValue copies a [Serializable] struct whole: its
            // non-serialized fields come along and any Object references inside it keep pointing
            // at the source. Unity copies only the serialized fields and remaps those references
            // into the clone.
            return type.IsClass && !type.IsGenericType && type != typeof(string) && !typeof(Object).IsAssignableFrom(type)
                && type.Assembly != typeof(object).Assembly && type.IsDefined(typeof(SerializableAttribute), false);
        }
    }
}

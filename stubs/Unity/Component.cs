// Stand-in for Unity's Component (belongs to one GameObject; forwards name/GetComponent to it).
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;

        internal override string GetName() { return m_GameObject != null ? m_GameObject.name : base.GetName(); }
        internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.name = value; else base.SetName(value); }

        /// <summary>
        /// Makes a component already attached to go before its constructor (and field
        /// initialisers) run, so they may use gameObject/transform as Unity allows after creation.
        /// </summary>
        internal static Component Create(Type type, GameObject go)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
                throw new ArgumentException("AddComponent: " + type + " is not a concrete Component type.");
            var c = (Component)RuntimeHelpers.GetUninitializedObject(type);
            c.m_GameObject = go;
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor == null) throw new MissingMethodException(type + " has no parameterless constructor.");
            try { ctor.Invoke(c, null); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            c.m_GameObject = go;
            return c;
        }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>(bool includeInactive) { return m_GameObject.GetComponentInParent<T>(includeInactive); }

        internal override void DestroyInternal()
        {
            base.DestroyInternal();
            m_GameObject?.m_Components.Remove(this);
        }
    }
}

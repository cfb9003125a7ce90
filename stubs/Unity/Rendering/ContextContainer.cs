// Stand-in for Unity's ContextContainer (per-frame data by type: Get<T> makes one on first ask and keeps it).
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class ContextContainer : IDisposable
    {
        private readonly Dictionary<Type, object> items = new Dictionary<Type, object>();

        public T Get<T>() where T : class, new()
        {
            if (!items.TryGetValue(typeof(T), out var o)) items[typeof(T)] = o = new T();
            return (T)o;
        }

        public void Dispose() { items.Clear(); }
    }
}

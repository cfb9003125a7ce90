// Stand-in for Unity's Resources (no assets ship, so every load finds nothing).
using System;

namespace UnityEngine
{
    public static class Resources
    {
        public static Object Load(string path) { return null; }
        public static Object Load(string path, Type systemTypeInstance) { return null; }
        public static T Load<T>(string path) where T : Object { return null; }

        public static Object[] LoadAll(string path) { return new Object[0]; }
        public static T[] LoadAll<T>(string path) where T : Object { return new T[0]; }

        /// <summary>Done at once, with no asset.</summary>
        public static ResourceRequest LoadAsync<T>(string path) where T : Object { return LoadAsync(path, typeof(T)); }
        public static ResourceRequest LoadAsync(string path) { return LoadAsync(path, typeof(Object)); }

        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var r = new ResourceRequest();
            r.SetDone();
            return r;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            op.SetDone();
            return op;
        }

        public static void UnloadAsset(Object assetToUnload) { }
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset => null;
    }
}

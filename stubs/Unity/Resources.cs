// Stand-in for Unity's Resources: loads what the host or a test put at a path (no asset files ship).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>();

        /// <summary>Not a Unity API: puts an asset where a Resources folder would hold it (null removes it).</summary>
        public static void Add(string path, Object asset) { lock (s_Assets) { if (asset == null) s_Assets.Remove(path); else s_Assets[path] = asset; } }

        static Object Find(string path, Type type)
        {
            Object a;
            lock (s_Assets) s_Assets.TryGetValue(path ?? "", out a);
            return a != null && (type == null || type.IsInstanceOfType(a)) ? a : null;
        }

        public static T Load<T>(string path) where T : Object { return Find(path, typeof(T)) as T; }

        /// <summary>Every asset of the type in the folder and its subfolders ("" is the whole Resources folder), in path order.</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            string folder = (path ?? "").Trim('/');
            var found = new List<KeyValuePair<string, Object>>();
            lock (s_Assets)
                foreach (var kv in s_Assets)
                    if ((folder.Length == 0 || kv.Key == folder || kv.Key.StartsWith(folder + "/", StringComparison.Ordinal))
                        && kv.Value is T) found.Add(kv);
            found.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            return found.ConvertAll(kv => (T)kv.Value).ToArray();
        }

        /// <summary>Done at once, with the asset Add put at the path, if any.</summary>
        public static ResourceRequest LoadAsync<T>(string path) where T : Object { return LoadAsync(path, typeof(T)); }

        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var r = new ResourceRequest { asset = Find(path, type) };
            r.SetDone();
            return r;
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }
}

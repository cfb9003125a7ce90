// Stand-in for Unity's PlayerPrefs (key/value store kept in PlayerPrefs.json under Application.persistentDataPath).
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private class Store
        {
            public Dictionary<string, int> Ints = new Dictionary<string, int>();
            public Dictionary<string, string> Strings = new Dictionary<string, string>();
        }

        /// <summary>
        /// This lock lets calls from any thread run one at a time, unlike Unity, whose PlayerPrefs
        /// calls can only be made from the main thread.
        /// </summary>
        private static readonly object s_lock = new object();
        private static Store s_store;
        private static string s_file;

        private static Store Data
        {
            get
            {
                // Reloads when the data folder changes (FENLEZO_DATA set later).
                string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
                if (s_store == null || s_file != file)
                {
                    s_file = file;
                    s_store = null;
                    if (File.Exists(file))
                    {
                        try { s_store = JsonConvert.DeserializeObject<Store>(File.ReadAllText(file)); }
                        catch (JsonException) { s_store = null; }
                    }
                    if (s_store == null) s_store = new Store();
                }
                return s_store;
            }
        }

        public static void SetInt(string key, int value)
        {
            lock (s_lock) { DeleteKeyLocked(key); Data.Ints[key] = value; }
        }
        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (s_lock) { return Data.Ints.TryGetValue(key, out int v) ? v : defaultValue; }
        }
        public static void SetString(string key, string value)
        {
            lock (s_lock) { DeleteKeyLocked(key); Data.Strings[key] = value ?? ""; }
        }
        public static string GetString(string key, string defaultValue = "")
        {
            lock (s_lock) { return Data.Strings.TryGetValue(key, out string v) ? v : defaultValue; }
        }
        public static bool HasKey(string key)
        {
            lock (s_lock) { Store d = Data; return d.Ints.ContainsKey(key) || d.Strings.ContainsKey(key); }
        }
        public static void DeleteKey(string key)
        {
            lock (s_lock) { DeleteKeyLocked(key); }
        }

        /// <summary>Writes every key to the file.</summary>
        public static void Save()
        {
            lock (s_lock)
            {
                Store d = Data;
                File.WriteAllText(s_file, JsonConvert.SerializeObject(d, Formatting.Indented));
            }
        }

        private static void DeleteKeyLocked(string key)
        {
            Store d = Data;
            d.Ints.Remove(key); d.Strings.Remove(key);
        }
    }
}

/*
 * Top-level save payload wrapping the character, kill and death counts, inventory and world data,
 * plus server timestamps, format version and session id.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using FenleZo.Build;

namespace FenleZo.Net
{
    /// <summary>세이브 최상위 DTO: 캐릭터 + 전적 + 인벤토리 + 월드 상태.</summary>
    public sealed class SaveDto
    {
        public CharacterSave Character;
        public int Kills, Deaths;
        public Dictionary<string, int> Inventory;

        // 월드 상태
        public int WorldSeed;
        public int Days;
        public List<int> Explored;
        public List<Blueprint> Blueprints;

        /// <summary>서버 updatedAt (ms).</summary>
        public long? UpdatedAt;

        /// <summary>save.savedAt (ms).</summary>
        public long? SavedAtMs;

        /// <summary>세이브 포맷 버전 (__v).</summary>
        [JsonProperty("__v")]
        public int? Version;

        public string SessionId;

        /// <summary>
        /// Replaces only the four collection-like fields with empty instances when null, and
        /// returns the same object for chaining. Every other field keeps its value, so SessionId or
        /// UpdatedAt may still be null.
        /// </summary>
        public SaveDto EnsureShape()
        {
            if (Character == null) Character = new CharacterSave();
            if (Inventory == null) Inventory = new Dictionary<string, int>();
            if (Explored == null) Explored = new List<int>();
            if (Blueprints == null) Blueprints = new List<Blueprint>();
            return this;
        }
    }
}

/*
 * Plain serializable record describing an update package; it holds only public lowercase fields
 * and no logic.
 */
using System;

namespace FenleZo.Net
{
    /// <summary>Serialization payload for /api/version and Info/version.json.</summary>
    [Serializable]
    public class UpdateManifest
    {
        public string version;
        public string file;
        public string url;
        public string sha256;
        public long   size;
        public string root;
        public string notes;
    }
}

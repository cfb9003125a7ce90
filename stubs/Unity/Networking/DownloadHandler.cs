// Stand-in for Unity's DownloadHandler family (where UnityWebRequest puts the response body: memory or a file).
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    /// <summary>
    /// UnityWebRequest feeds the body in from its worker thread through the internal hooks below;
    /// the game reads text or data after the request is done.
    /// </summary>
    public class DownloadHandler : IDisposable
    {
        public string text => GetText();

        protected virtual string GetText() => null;

        internal virtual void Begin(long? contentLength) { }
        internal virtual void Receive(byte[] buffer, int count) { }
        internal virtual void Complete() { }
        internal virtual void Aborted() { }

        public virtual void Dispose() { }
    }

    /// <summary>Keeps the body in memory; text decodes it as UTF-8.</summary>
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream _buf = new MemoryStream();
        readonly object _lock = new object();

        protected override string GetText()
        {
            lock (_lock)
            {
                byte[] b = _buf.ToArray();
                // A UTF-8 byte order mark is skipped, as Unity does.
                int skip = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(b, skip, b.Length - skip);
            }
        }

        internal override void Receive(byte[] buffer, int count) { lock (_lock) _buf.Write(buffer, 0, count); }
    }

    /// <summary>Writes the body straight to a file (the folder must exist).</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string _path;
        readonly object _lock = new object();
        FileStream _fs;

        /// <summary>When set, an aborted or timed-out download deletes the partial file.</summary>
        public bool removeFileOnAbort { get; set; }

        public DownloadHandlerFile(string path) { _path = path; }

        internal override void Begin(long? contentLength)
        {
            lock (_lock) { _fs = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.Read); }
        }

        internal override void Receive(byte[] buffer, int count)
        {
            lock (_lock) _fs?.Write(buffer, 0, count);
        }

        internal override void Complete() { Close(); }

        internal override void Aborted()
        {
            Close();
            if (removeFileOnAbort)
                try { if (File.Exists(_path)) File.Delete(_path); } catch { }
        }

        void Close()
        {
            lock (_lock) { _fs?.Dispose(); _fs = null; }
        }

        public override void Dispose() { Close(); }
    }
}

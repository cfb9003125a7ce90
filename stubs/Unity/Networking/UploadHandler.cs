// Stand-in for Unity's UploadHandler family (the request body UnityWebRequest sends, with its content type).
using System;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] Payload;

        /// <summary>Sent as the Content-Type of the body; a Content-Type set by SetRequestHeader wins.</summary>
        public string contentType { get; set; }

        public byte[] data => Payload;

        public virtual void Dispose() { }
    }

    /// <summary>Sends the given bytes as they are.</summary>
    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { Payload = data ?? Array.Empty<byte>(); }
    }
}

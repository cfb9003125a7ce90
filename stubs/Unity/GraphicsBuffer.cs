// Stand-in for Unity's GraphicsBuffer (a byte store of count x stride that keeps what SetData writes; no GPU).
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target
        {
            Structured = 16
        }

        private byte[] data;

        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0) throw new ArgumentException("GraphicsBuffer count must be positive.", nameof(count));
            // Any positive stride passes here, but Unity also requires the stride to be a multiple
            // of 4 and at most 2048 bytes.
            if (stride <= 0) throw new ArgumentException("GraphicsBuffer stride must be positive.", nameof(stride));
            this.target = target;
            this.count = count;
            this.stride = stride;
            data = new byte[count * stride];
        }

        public Target target { get; }
        public int count { get; }
        public int stride { get; }

        public void Release() { data = null; }
        public void Dispose() { Release(); }

        public void SetData<T>(T[] data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct
        {
            var src = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, managedBufferStartIndex, count));
            if (count == 0) return;
            CheckRange(graphicsBufferStartIndex * (src.Length / count), src.Length);
            src.CopyTo(new Span<byte>(this.data, graphicsBufferStartIndex * (src.Length / count), src.Length));
        }

        private void CheckRange(int byteStart, int byteCount)
        {
            if (this.data == null) throw new ObjectDisposedException("GraphicsBuffer");
            if (byteStart < 0 || byteStart + byteCount > this.data.Length) throw new ArgumentException("SetData: the data does not fit in the buffer.");
        }
    }
}

// Stand-in for Unity's GraphicsBuffer (a byte store of count x stride that keeps what SetData writes; no GPU).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target
        {
            Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32,
            Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512
        }

        private byte[] data;

        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0) throw new ArgumentException("GraphicsBuffer count must be positive.", nameof(count));
            if (stride <= 0) throw new ArgumentException("GraphicsBuffer stride must be positive.", nameof(stride));
            this.target = target;
            this.count = count;
            this.stride = stride;
            data = new byte[count * stride];
        }

        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public string name { get; set; }

        public bool IsValid() { return data != null; }
        public void Release() { data = null; }
        public void Dispose() { Release(); }

        public void SetData(Array data) { SetData(data, 0, 0, data.Length); }

        /// <summary>Copies count elements, starting at managedBufferStartIndex, to element graphicsBufferStartIndex.</summary>
        public void SetData(Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count)
        {
            var h = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                int elem = Marshal.SizeOf(data.GetType().GetElementType());
                CheckRange(graphicsBufferStartIndex * elem, count * elem);
                Marshal.Copy(h.AddrOfPinnedObject() + managedBufferStartIndex * elem, this.data, graphicsBufferStartIndex * elem, count * elem);
            }
            finally { h.Free(); }
        }

        public void SetData<T>(T[] data) where T : struct { SetData(data, 0, 0, data.Length); }

        public void SetData<T>(T[] data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct
        {
            var src = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, managedBufferStartIndex, count));
            if (count == 0) return;
            CheckRange(graphicsBufferStartIndex * (src.Length / count), src.Length);
            src.CopyTo(new Span<byte>(this.data, graphicsBufferStartIndex * (src.Length / count), src.Length));
        }

        public void SetData<T>(List<T> data) where T : struct { SetData(data.ToArray()); }
        public void SetData<T>(List<T> data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct { SetData(data.ToArray(), managedBufferStartIndex, graphicsBufferStartIndex, count); }
        public void SetData<T>(NativeArray<T> data) where T : struct { SetData(data.ToArray()); }
        public void SetData<T>(NativeArray<T> data, int nativeBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct { SetData(data.ToArray(), nativeBufferStartIndex, graphicsBufferStartIndex, count); }

        public void GetData<T>(T[] data) where T : struct { GetData(data, 0, 0, data.Length); }

        public void GetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
        {
            if (this.data == null) throw new ObjectDisposedException("GraphicsBuffer");
            var dst = MemoryMarshal.AsBytes(new Span<T>(data, managedBufferStartIndex, count));
            if (count == 0) return;
            new ReadOnlySpan<byte>(this.data, computeBufferStartIndex * (dst.Length / count), dst.Length).CopyTo(dst);
        }

        private void CheckRange(int byteStart, int byteCount)
        {
            if (this.data == null) throw new ObjectDisposedException("GraphicsBuffer");
            if (byteStart < 0 || byteStart + byteCount > this.data.Length) throw new ArgumentException("SetData: the data does not fit in the buffer.");
        }
    }
}

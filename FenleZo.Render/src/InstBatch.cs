/*
 * Collects up to a fixed number of per-draw records of type T into an array, then copies them to a
 * structured GraphicsBuffer that is bound into a MaterialPropertyBlock. A frame calls Begin, then
 * Add for each record, then Upload; Release frees the GPU buffer.
 */
using UnityEngine;

namespace FenleZo.Render
{
    /// <summary>Shared per-draw record buffer: records are collected into a fixed array
    /// and uploaded with one <c>GraphicsBuffer.SetData</c>, drawn by callers.</summary>
    public sealed class InstBatch<T> where T : struct
    {
        public readonly T[] Data;
        /// <summary>
        /// Number of valid records at the front of Data. Begin resets it to zero and each accepted
        /// Add raises it by one.
        /// </summary>
        public int Count;
        private readonly int _stride;
        private readonly int _bufId;
        private GraphicsBuffer _buf;
        private MaterialPropertyBlock _mpb;

        /// <summary>
        /// Stays null until the first Upload that has at least one record.
        /// </summary>
        public MaterialPropertyBlock Props { get { return _mpb; } }
        public int Capacity { get { return Data.Length; } }

        public InstBatch(int capacity, int stride, string bufferProperty)
        {
            Data = new T[capacity];
            _stride = stride;
            _bufId = Shader.PropertyToID(bufferProperty);
        }

        public void Begin() { Count = 0; }

        /// <summary>Append a record; returns false when full (the record is dropped).</summary>
        public bool Add(in T v)
        {
            if (Count >= Data.Length) return false;
            Data[Count++] = v;
            return true;
        }

        public void Upload()
        {
            if (Count == 0) return;
            // The buffer is made once, sized to the full capacity, so any later Count up to
            // Capacity reuses it. After Release, the next Upload makes a new buffer and rebinds it
            // into the same block.
            if (_buf == null)
            {
                _buf = new GraphicsBuffer(GraphicsBuffer.Target.Structured, Data.Length, _stride);
                if (_mpb == null) _mpb = new MaterialPropertyBlock();
                _mpb.SetBuffer(_bufId, _buf);
            }
            // Only the first Count records are copied; entries past Count are ignored.
            _buf.SetData(Data, 0, 0, Count);
        }

        public void Release()
        {
            _buf?.Release();
            _buf = null;
            Count = 0;
        }
    }
}

// Stand-in for Unity's NativeArray<T>, Allocator and NativeArrayOptions (Unity.Collections: a managed array; Dispose drops it).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Persistent = 4 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal T[] m_Array;
        internal int m_Offset;
        internal int m_Length;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            // The allocator and options are ignored, so every array here is a zero-filled managed
            // array; with UninitializedMemory, Unity leaves the contents undefined instead.
            m_Array = new T[length];
            m_Offset = 0;
            m_Length = length;
        }

        /// <summary>Wraps an existing array without copying (writes reach it).</summary>
        internal NativeArray(T[] array, int offset, int length)
        {
            m_Array = array;
            m_Offset = offset;
            m_Length = length;
        }

        public bool IsCreated => m_Array != null;

        public T this[int index]
        {
            get { Check(index); return m_Array[m_Offset + index]; }
            set { Check(index); m_Array[m_Offset + index] = value; }
        }

        private void Check(int index)
        {
            if (m_Array == null) throw new ObjectDisposedException("NativeArray");
            if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException("Index " + index + " is out of range of '" + m_Length + "' Length.");
        }

        public void Dispose() { m_Array = null; m_Length = 0; }

        public Span<T> AsSpan() { return new Span<T>(m_Array, m_Offset, m_Length); }

        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < m_Length; i++) yield return m_Array[m_Offset + i]; }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public bool Equals(NativeArray<T> other) { return m_Array == other.m_Array && m_Offset == other.m_Offset && m_Length == other.m_Length; }
        public override bool Equals(object obj) { return obj is NativeArray<T> o && Equals(o); }
        public override int GetHashCode() { return HashCode.Combine(m_Array, m_Offset, m_Length); }
    }
}

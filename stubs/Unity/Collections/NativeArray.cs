// Stand-in for Unity's NativeArray<T>, Allocator and NativeArrayOptions (Unity.Collections: a managed array; Dispose drops it).
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Jobs;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal T[] m_Array;
        internal int m_Offset;
        internal int m_Length;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            m_Array = new T[length];
            m_Offset = 0;
            m_Length = length;
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            m_Array = (T[])array.Clone();
            m_Offset = 0;
            m_Length = array.Length;
        }

        /// <summary>Wraps an existing array without copying (writes reach it).</summary>
        internal NativeArray(T[] array, int offset, int length)
        {
            m_Array = array;
            m_Offset = offset;
            m_Length = length;
        }

        public bool IsCreated => m_Array != null;
        public int Length => m_Length;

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
        public JobHandle Dispose(JobHandle inputDeps) { Dispose(); return default(JobHandle); }

        public Span<T> AsSpan() { return new Span<T>(m_Array, m_Offset, m_Length); }

        public void CopyFrom(T[] array) { Array.Copy(array, 0, m_Array, m_Offset, m_Length); }
        public void CopyFrom(NativeArray<T> array) { Array.Copy(array.m_Array, array.m_Offset, m_Array, m_Offset, m_Length); }
        public void CopyTo(T[] array) { Array.Copy(m_Array, m_Offset, array, 0, m_Length); }
        public void CopyTo(NativeArray<T> array) { Array.Copy(m_Array, m_Offset, array.m_Array, array.m_Offset, m_Length); }
        public T[] ToArray() { var a = new T[m_Length]; CopyTo(a); return a; }

        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > m_Length) throw new ArgumentOutOfRangeException(nameof(start));
            return new NativeArray<T>(m_Array, m_Offset + start, length);
        }

        public static void Copy(NativeArray<T> src, NativeArray<T> dst) { Array.Copy(src.m_Array, src.m_Offset, dst.m_Array, dst.m_Offset, src.m_Length); }
        public static void Copy(T[] src, NativeArray<T> dst) { Array.Copy(src, 0, dst.m_Array, dst.m_Offset, src.Length); }
        public static void Copy(NativeArray<T> src, T[] dst) { Array.Copy(src.m_Array, src.m_Offset, dst, 0, src.m_Length); }
        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            Array.Copy(src.m_Array, src.m_Offset + srcIndex, dst.m_Array, dst.m_Offset + dstIndex, length);
        }

        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < m_Length; i++) yield return m_Array[m_Offset + i]; }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public bool Equals(NativeArray<T> other) { return m_Array == other.m_Array && m_Offset == other.m_Offset && m_Length == other.m_Length; }
        public override bool Equals(object obj) { return obj is NativeArray<T> o && Equals(o); }
        public override int GetHashCode() { return HashCode.Combine(m_Array, m_Offset, m_Length); }
    }
}

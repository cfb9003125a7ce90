// Stand-in for Unity.Collections.LowLevel.Unsafe's UnsafeUtility (struct sizes; plain managed code).

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct { return System.Runtime.CompilerServices.Unsafe.SizeOf<T>(); }
    }
}

// Stand-in for Unity.Collections.LowLevel.Unsafe's UnsafeUtility. No game part calls it, but Render's RenderExtras imports the namespace, so one empty type keeps it.

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class UnsafeUtility
    {
    }
}

// Stand-in for Unity's Profiler (UnityEngine.Profiling: samples are markers that record nothing).
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static void BeginSample(string name) { }
        public static void BeginSample(string name, Object targetObject) { }
        public static void EndSample() { }
    }
}

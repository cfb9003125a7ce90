// Stand-in for Unity's Profiler (UnityEngine.Profiling). No game part calls it, but Render's Clouds3D imports the namespace, so one empty type keeps it.
namespace UnityEngine.Profiling
{
    public static class Profiler
    {
    }
}

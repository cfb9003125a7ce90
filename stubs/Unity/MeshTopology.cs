// Stand-in for Unity's MeshTopology (how a submesh's indices are read).
namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0
    }
}

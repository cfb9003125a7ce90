// Stand-in for Unity's MeshRenderer (its bounds come from the MeshFilter beside it).
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
        public override Bounds localBounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default(Bounds);
            }
            set { }
        }
    }
}

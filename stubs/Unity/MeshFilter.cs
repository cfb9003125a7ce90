// Stand-in for Unity's MeshFilter (holds the mesh a MeshRenderer shows).
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        private Mesh shared;

        public Mesh sharedMesh
        {
            get { return shared; }
            set { shared = value; }
        }
    }
}

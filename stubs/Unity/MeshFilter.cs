// Stand-in for Unity's MeshFilter (holds the mesh a MeshRenderer shows).
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        private Mesh shared;
        private bool owned;

        public Mesh sharedMesh
        {
            get { return shared; }
            set { shared = value; owned = false; }
        }
    }
}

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

        /// <summary>This filter's own copy of the shared mesh, made on first use (or a new empty mesh), as in Unity.</summary>
        public Mesh mesh
        {
            get
            {
                if (shared == null) { shared = new Mesh(); owned = true; }
                else if (!owned) { shared = shared.Duplicate(); owned = true; }
                return shared;
            }
            set { shared = value; owned = true; }
        }
    }
}

// Stand-in for Unity's UIBehaviour (base of the uGUI components; nothing to draw here).
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}

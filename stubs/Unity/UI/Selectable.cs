// Stand-in for Unity's uGUI Selectable (base of the controls; keeps interactable).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }
}

// Stand-in for Unity's uGUI Selectable (base of the controls).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
    }
}

// Stand-in for Unity's EventSystem (the current one, and whether the pointer is over UI; the host may set that).
namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        /// <summary>Set by whoever drives the pointer; nothing is raycast here.</summary>
        public bool pointerOverGameObject;

        public bool IsPointerOverGameObject() { return pointerOverGameObject; }

        private void OnEnable()
        {
            if (current == null) current = this;
        }

        private void OnDisable()
        {
            if (current == this) current = null;
        }
    }
}

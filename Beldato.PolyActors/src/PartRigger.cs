/*
 * Holds UI references for one entry: image, button, name label and border.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Beldato.PolyActors
{
    public class PartRigger : MonoBehaviour
    {
        public UnityEngine.UI.Image PartImage;
        public Button Button;
        public Text PartName;
        public GameObject Border;
    }
}

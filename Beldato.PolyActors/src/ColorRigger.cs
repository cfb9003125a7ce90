/*
 * Holds the UI references for one colour swatch: image, button and border.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Beldato.PolyActors
{
    public class ColorRigger : MonoBehaviour
    {
        public Image ColorImage;
        public Button Button;
        public GameObject Border;
    }
}

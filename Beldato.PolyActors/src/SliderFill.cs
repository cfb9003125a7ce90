/*
 * Mirrors a Slider's value onto a filled Image and shows a background highlight while the pointer
 * is over the object.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Beldato.PolyActors
{
    public class SliderFill : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Slider Slider;
        public Image FillImage;
        public Image BackImage;

        private void Start()
        {
            // The fill only follows value changes made after Start.
            Slider.onValueChanged.AddListener(OnValueChange);
        }

        void OnValueChange(float value)
        {
            // InverseLerp maps the value into 0 to 1, e.g. min 0, max 10, value 2.5 gives 0.25.
            FillImage.fillAmount = Mathf.InverseLerp(Slider.minValue, Slider.maxValue, value);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Near-opaque white on enter; exit restores full transparency.
            BackImage.color = new Color(1,1,1, 0.95f);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            BackImage.color = new Color(1, 1, 1, 0);
        }
    }
}

// Stand-in for the Unity engine (headless): uGUI graphics (Graphic, Image).
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        /// <summary>
        /// Only stores it; Unity's setter also marks the graphic dirty.
        /// </summary>
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }
    }

    public class Image : Graphic
    {
        private float fill = 1f;

        public Sprite sprite { get; set; }

        public float fillAmount
        {
            get { return fill; }
            set { fill = Mathf.Clamp01(value); }
        }
    }
}

// Stand-in for the Unity engine (headless): uGUI scroll rect (nothing scrolls; only its event exists).
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class ScrollRect : MonoBehaviour
    {
        public class ScrollRectEvent : UnityEvent<Vector2>
        {
        }

        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
    }
}

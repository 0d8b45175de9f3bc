// Stand-in for the Unity engine (headless): uGUI buttons, toggles, sliders and scrollbars.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Mimics uGUI selectables without drawing, transitions or navigation: clicks, toggles, slider
    /// and scrollbar values only update state and fire their events.
    /// </summary>
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        private Graphic target;

        public bool interactable { get; set; } = true;

        public ColorBlock colors { get; set; }

        // Unset target graphic falls back to the Graphic on the same object, as the editor would assign it.
        public Graphic targetGraphic
        {
            get
            {
                if (target == null)
                {
                    target = GetComponent<Graphic>();
                }
                return target;
            }
            set { target = value; }
        }

        public Image image
        {
            get { return targetGraphic as Image; }
            set { targetGraphic = value; }
        }

        public virtual bool IsInteractable()
        {
            return interactable;
        }

        protected bool AcceptsClick(PointerEventData eventData)
        {
            // A null eventData counts as a left click here, whereas Unity's Button and Toggle read
            // eventData.button directly, so null throws there.
            bool left = eventData == null || eventData.button == PointerEventData.InputButton.Left;
            return left && isActiveAndEnabled && IsInteractable();
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (AcceptsClick(eventData))
            {
                onClick.Invoke();
            }
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool on;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get { return on; }
            set
            {
                if (on != value)
                {
                    on = value;
                    onValueChanged.Invoke(value);
                }
            }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            on = value;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (AcceptsClick(eventData))
            {
                // Unlike Unity, no ToggleGroup is involved, so turning one toggle on never
                // switches others off.
                isOn = !isOn;
            }
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float min;
        private float max = 1f;
        private float current;
        private bool whole;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float minValue
        {
            get { return min; }
            set
            {
                min = value;
                Set(current, true);
            }
        }

        public float maxValue
        {
            get { return max; }
            set
            {
                max = value;
                Set(current, true);
            }
        }

        public bool wholeNumbers
        {
            get { return whole; }
            set
            {
                whole = value;
                Set(current, true);
            }
        }

        public float value
        {
            get { return current; }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, min, max);
            if (whole)
            {
                v = Mathf.Round(v);
            }
            if (v == current)
            {
                return;
            }
            current = v;
            if (notify)
            {
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Scrollbar : Selectable
    {
        public class ScrollEvent : UnityEvent<float>
        {
        }

        private float current;

        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public float value
        {
            get { return current; }
            set
            {
                // Unlike Unity's Scrollbar, there is no numberOfSteps snapping, so any value in
                // 0..1 is kept as given.
                float v = Mathf.Clamp01(value);
                if (v != current)
                {
                    current = v;
                    onValueChanged.Invoke(v);
                }
            }
        }
    }
}

// Stand-in for TextMesh Pro (headless): text, input field and dropdown components.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Mimics TextMesh Pro components as plain state holders: text is stored, input field and
    /// dropdown values fire events, and nothing is rendered.
    /// </summary>
    public abstract class TMP_Text : Graphic
    {
        public string text { get; set; } = string.Empty;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string current = string.Empty;
        private bool focused;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text
        {
            get { return current; }
            set
            {
                // No characterLimit truncation runs here, unlike TMP_InputField, so a string of
                // any length is stored as given.
                string v = value ?? string.Empty;
                if (v != current)
                {
                    current = v;
                    onValueChanged.Invoke(v);
                }
            }
        }

        // Nothing types headless unless the host activates the field.
        public bool isFocused
        {
            get { return focused && isActiveAndEnabled; }
        }

        public void ActivateInputField()
        {
            focused = isActiveAndEnabled && IsInteractable();
        }

        public void DeactivateInputField()
        {
            focused = false;
        }

        /// <summary>
        /// Empty here, while in TextMesh Pro it updates the displayed text.
        /// </summary>
        public void ForceLabelUpdate()
        {
        }
    }

    public class TMP_Dropdown : Selectable
    {
        public class DropdownEvent : UnityEvent<int>
        {
        }

        public class OptionData
        {
            public OptionData()
            {
            }

            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }

            public Sprite image { get; set; }
        }

        private int current;

        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public List<OptionData> options { get; set; } = new List<OptionData>();

        public int value
        {
            get { return current; }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(int input)
        {
            Set(input, false);
        }

        private void Set(int input, bool notify)
        {
            if (options.Count == 0)
            {
                return;
            }
            int v = Mathf.Clamp(input, 0, options.Count - 1);
            if (v != current)
            {
                current = v;
                if (notify)
                {
                    onValueChanged.Invoke(v);
                }
            }
        }

        public void AddOptions(List<string> names)
        {
            foreach (string n in names)
            {
                options.Add(new OptionData(n));
            }
        }

        public void ClearOptions()
        {
            options.Clear();
            current = 0;
        }

        // Nothing is drawn, so there is no caption to refresh.
        public void RefreshShownValue()
        {
        }
    }
}

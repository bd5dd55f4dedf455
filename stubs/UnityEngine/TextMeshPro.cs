// Stand-in for TextMesh Pro's text and input field: text is plain data; the input field takes its text, focus and
// events (setting text raises onValueChanged; selecting it through the EventSystem focuses it and raises onSelect,
// deselecting unfocuses it and raises onDeselect; OnSubmit is the Enter key while focused and raises onSubmit).
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, MidlineLeft = 4097, Center = 514 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public sealed class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public bool richText = true;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, ISelectHandler, IDeselectHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        public RectTransform textViewport;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public LineType lineType = LineType.SingleLine;
        public int characterLimit;
        public bool richText = true;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SelectionEvent onSelect = new SelectionEvent(), onDeselect = new SelectionEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        private string value = "";

        public bool isFocused { get; private set; }

        public string text
        {
            get { return value; }
            set
            {
                var next = value ?? "";
                if (characterLimit > 0 && next.Length > characterLimit) next = next.Substring(0, characterLimit);
                if (next == this.value) return;
                SetTextWithoutNotify(next);
                onValueChanged.Invoke(next);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            value = input ?? "";
            if (textComponent != null) textComponent.text = value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
        }

        /// <summary>
        /// Focus starts at once here, whereas TMP_InputField only asks for activation and becomes
        /// focused on its next LateUpdate.
        /// </summary>
        public void OnSelect(BaseEventData eventData) { isFocused = true; onSelect.Invoke(value); }
        public void OnDeselect(BaseEventData eventData) { DeactivateInputField(); onDeselect.Invoke(value); }
        public void DeactivateInputField() { isFocused = false; }

        public void OnSubmit(BaseEventData eventData)
        {
            if (isFocused) onSubmit.Invoke(value);
        }
    }
}

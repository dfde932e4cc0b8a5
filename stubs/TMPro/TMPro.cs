// Stand-in for TextMeshPro (TMPro): the text label and the input field. The label holds its text
// and style; the input field shows its text in its text component and keeps focus while the event
// system has it selected.
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextAlignmentOptions { TopLeft, Left, Center, Right }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public bool richText = true;
        public float fontSize = 36, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public Vector4 margin;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
    }

    /// <summary>The game's own text class.</summary>
    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber }
        public enum CharacterValidation { None, Integer }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        public TMP_Text textComponent;
        public Graphic placeholder;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent(), onSubmit = new SubmitEvent();
        public SelectionEvent onSelect = new SelectionEvent(), onDeselect = new SelectionEvent();
        public ContentType contentType;
        public CharacterValidation characterValidation;
        public int characterLimit;
        public bool restoreOriginalTextOnEscape = true;
        private string current = "";

        /// <summary>Setting the text applies the character limit and fires onValueChanged when it changed.</summary>
        public string text { get { return current; } set { if (Apply(value)) onValueChanged.Invoke(current); } }

        public void SetTextWithoutNotify(string input) { Apply(input); }

        public bool isFocused { get { return EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject; } }

        private bool Apply(string input)
        {
            input = input ?? "";
            if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
            bool changed = input != current;
            current = input;
            if (textComponent) textComponent.text = input;
            return changed;
        }
    }
}

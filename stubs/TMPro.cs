// Stand-in for TextMesh Pro (TMPro): text components hold their text and style, and
// TMP_InputField holds its text, reports each change through onValueChanged and submits it
// through onEndEdit / onSubmit, as typing and pressing Enter would. Nothing is drawn.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, Midline = 4098, CaplineLeft = 8193 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, UpperCase = 16 }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public class TMP_FontAsset : ScriptableObject { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_Text : MaskableGraphic
    {
        private string _text = string.Empty;
        public virtual string text { get => _text; set => _text = value ?? string.Empty; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
        public Vector4 margin { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public bool isTextObjectScaleStatic { get; set; }
        public Material fontSharedMaterial { get; set; }
        /// <summary>
        /// These sizes are fixed estimates rather than glyph measurements: "Hello" at size 36 gives
        /// 5 × 36 × 0.5 = 90 wide and 36 × 1.2 = 43.2 high, whatever the font, wrapping or line
        /// count.
        /// </summary>
        public float preferredWidth => _text.Length * fontSize * 0.5f;
        public float preferredHeight => fontSize * 1.2f;
        public void SetText(string value) => text = value;
        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        private string _text = string.Empty;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public ContentType contentType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public Color caretColor { get; set; }
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; }
        public int caretWidth { get; set; } = 1;
        public float caretBlinkRate { get; set; } = 0.85f;
        public bool richText { get; set; }
        public bool readOnly { get; set; }
        public bool resetOnDeActivation { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool onFocusSelectAll { get; set; } = true;
        public bool isFocused { get; private set; }
        public int caretPosition { get; set; }
        public int stringPosition { get; set; }

        public string text
        {
            get => _text;
            set
            {
                string v = Validate(value ?? string.Empty);
                if (_text == v) return;
                _text = v;
                if (textComponent != null) textComponent.text = v;
                onValueChanged.Invoke(v);
            }
        }

        public void SetTextWithoutNotify(string value)
        {
            _text = Validate(value ?? string.Empty);
            if (textComponent != null) textComponent.text = _text;
        }

        private string Validate(string value)
        {
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (contentType == ContentType.IntegerNumber || characterValidation == CharacterValidation.Integer)
            {
                var kept = new System.Text.StringBuilder();
                for (int i = 0; i < value.Length; i++)
                {
                    if (char.IsDigit(value[i]) || (i == 0 && value[i] == '-')) kept.Append(value[i]);
                }
                value = kept.ToString();
            }
            return value;
        }

        /// <summary>
        /// Focus is set at once here. TMP defers activation to its next LateUpdate, so in the real
        /// field isFocused is still false right after this call.
        /// </summary>
        public void ActivateInputField() { isFocused = true; EventSystem.current?.SetSelectedGameObject(gameObject); }

        /// <summary>Leaving the field ends the edit and reports the text, as Unity's field does.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
        }

        public override void OnSelect(BaseEventData eventData) { isFocused = true; onSelect.Invoke(_text); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); onDeselect.Invoke(_text); }

        /// <summary>Enter: submits, then ends the edit.</summary>
        public void OnSubmit(BaseEventData eventData)
        {
            onSubmit.Invoke(_text);
            isFocused = true;
            DeactivateInputField();
        }

        /// <summary>
        /// The shift argument is ignored and only caretPosition moves. In TMP, shift set to true
        /// extends the selection to the end instead of collapsing it.
        /// </summary>
        public void MoveTextEnd(bool shift) => caretPosition = _text.Length;
    }
}

namespace UnityEngine.EventSystems
{
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
}

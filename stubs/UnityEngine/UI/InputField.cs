// Stand-in for the Unity engine's UI (UnityEngine.UI.InputField): a one-line field that, once focused, appends Input.inputString each frame ('\b' deletes, Return ends the edit, Escape cancels it); focusing selects all, so the first key replaces the text.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string _text = "", _original;
        private bool _focused, _activate, _canceled, _all;
        private Text _textComponent;
        private Graphic _placeholder;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public bool isFocused { get { return _focused; } }
        public Text textComponent { get { return _textComponent; } set { _textComponent = value; Show(); } }
        public Graphic placeholder { get { return _placeholder; } set { _placeholder = value; Show(); } }
        public string text { get { return _text; } set { SetText(value, true); } }
        public void SetTextWithoutNotify(string input) { SetText(input, false); }

        private void SetText(string value, bool notify)
        {
            string v = "";
            foreach (char c in value ?? "") v = Add(v, c);
            if (v == _text) return;
            _text = v;
            Show();
            if (notify) onValueChanged.Invoke(_text);
        }

        // The text with c appended if the content type and character limit allow it.
        private string Add(string s, char c)
        {
            if (c < ' ' || (characterLimit > 0 && s.Length >= characterLimit)) return s;
            bool ok;
            switch (contentType)
            {
                case ContentType.IntegerNumber: ok = char.IsDigit(c) || (c == '-' && s.Length == 0); break;
                case ContentType.DecimalNumber: ok = char.IsDigit(c) || (c == '-' && s.Length == 0) || (c == '.' && s.IndexOf('.') < 0); break;
                case ContentType.Alphanumeric: ok = char.IsLetterOrDigit(c); break;
                default: ok = true; break;
            }
            return ok ? s + c : s;
        }

        // The label shows the text (stars for a password) and the placeholder only while the text is empty.
        private void Show()
        {
            if (_textComponent != null) _textComponent.text = contentType == ContentType.Password ? new string('*', _text.Length) : _text;
            if (_placeholder != null) _placeholder.enabled = _text.Length == 0;
        }

        // Focus arrives at the end of the frame, so the keys of the frame that focused the field are not typed into it.
        public void ActivateInputField()
        {
            if (isActiveAndEnabled && !_focused) _activate = true;
        }

        public void DeactivateInputField()
        {
            _activate = false;
            if (!_focused) return;
            _focused = false;
            if (_canceled) SetText(_original, true);
            _canceled = false;
            onEndEdit.Invoke(_text);
        }

        public override void OnSelect(BaseEventData eventData) { ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (LeftClickable(eventData)) ActivateInputField(); }
        protected virtual void OnDisable() { DeactivateInputField(); }

        protected virtual void Update()
        {
            if (!_focused) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _canceled = true;
                DeactivateInputField();
                return;
            }
            string s = _text;
            bool done = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            foreach (char c in Input.inputString ?? "")
            {
                if (c == '\n' || c == '\r') { done = true; break; }
                if (_all) s = "";
                else if (c == '\b' && s.Length > 0) s = s.Substring(0, s.Length - 1);
                if (c != '\b') s = Add(s, c);
                _all = false;
            }
            SetText(s, true);
            if (done) DeactivateInputField();
        }

        protected virtual void LateUpdate()
        {
            if (!_activate) return;
            _activate = false;
            _focused = _all = true;
            _original = _text;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject) EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }
}

// Stand-in for the Unity engine's UI (UnityEngine.UI.Dropdown): a caption showing the chosen option; a click opens a "Dropdown List" of option toggles named "Item i: text", and clicking one chooses it.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Dropdown : Selectable, IPointerClickHandler
    {
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(Sprite image) { this.image = image; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
            public string text { get; set; }
            public Sprite image { get; set; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        private int _value;
        private GameObject _list, _blocker;

        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public RectTransform template { get; set; }
        public Text captionText { get; set; }
        public Text itemText { get; set; }
        public int value { get { return _value; } set { Set(value, true); } }
        public void SetValueWithoutNotify(int input) { Set(input, false); }

        private void Set(int input, bool notify)
        {
            if (input == _value || options.Count == 0) return;
            _value = Mathf.Clamp(input, 0, options.Count - 1);
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(_value);
        }

        public void AddOptions(List<string> options)
        {
            foreach (string s in options) this.options.Add(new OptionData(s));
            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            // Only the caption text follows the chosen option; Unity also shows the option's image
            // in a caption image, which this stub has no place for.
            if (captionText != null) captionText.text = _value >= 0 && _value < options.Count ? options[_value].text ?? "" : "";
        }

        public virtual void OnPointerClick(PointerEventData eventData) { Show(); }
        protected virtual void OnDisable() { Hide(); }

        // The list is a copy of the template when there is one, else plain rows the dropdown's height under it.
        // Over the rest of the screen lies a blocker that closes the list when clicked.
        public void Show()
        {
            if (!IsActive() || !IsInteractable() || _list != null) return;
            Toggle proto = template != null ? template.GetComponentInChildren<Toggle>(true) : null;
            RectTransform content;
            if (proto != null)
            {
                _list = Object.Instantiate(template.gameObject, transform, false);
                proto = _list.GetComponentInChildren<Toggle>(true);
                content = proto.transform.parent as RectTransform;
                proto.gameObject.SetActive(false);
            }
            else
            {
                // With no template holding a Toggle, this stub builds plain rows of its own; Unity
                // instead logs an error that the template is not assigned and opens no list.
                _list = new GameObject("Dropdown List", typeof(RectTransform), typeof(Image));
                _list.transform.SetParent(transform, false);
                content = (RectTransform)_list.transform;
                content.anchorMin = Vector2.zero;
                content.anchorMax = new Vector2(1f, 0f);
                content.pivot = new Vector2(0.5f, 1f);
                content.anchoredPosition = Vector2.zero;
                _list.GetComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f, 0.95f);
            }
            _list.name = "Dropdown List";
            _list.SetActive(true);
            float high = proto != null ? ((RectTransform)proto.transform).rect.height : ((RectTransform)transform).rect.height;
            for (int i = 0; i < options.Count; i++) MakeItem(proto, content, i, high);
            if (proto == null) content.sizeDelta = new Vector2(0f, options.Count * high);
            Canvas sort = _list.GetComponent<Canvas>();
            if (sort == null) sort = _list.AddComponent<Canvas>();
            sort.overrideSorting = true;
            sort.sortingOrder = 30000;

            Canvas root = GetComponentInParent<Canvas>();
            _blocker = new GameObject("Blocker", typeof(RectTransform), typeof(Image), typeof(Button));
            _blocker.transform.SetParent(root != null ? root.rootCanvas.transform : transform.root, false);
            var rt = (RectTransform)_blocker.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.sizeDelta = Vector2.zero;
            _blocker.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            _blocker.GetComponent<Button>().onClick.AddListener(Hide);
            Canvas under = _blocker.AddComponent<Canvas>();
            under.overrideSorting = true;
            under.sortingOrder = 29999;
        }

        private void MakeItem(Toggle proto, RectTransform content, int i, float high)
        {
            string label = options[i].text ?? "";
            Toggle toggle;
            if (proto != null)
            {
                toggle = Object.Instantiate(proto.gameObject, content, false).GetComponent<Toggle>();
                toggle.gameObject.SetActive(true);
                var prt = (RectTransform)proto.transform;
                ((RectTransform)toggle.transform).anchoredPosition = prt.anchoredPosition - new Vector2(0f, i * high);
            }
            else
            {
                var go = new GameObject("Item", typeof(RectTransform), typeof(Image), typeof(Toggle));
                go.transform.SetParent(content, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = Vector2.one;
                rt.pivot = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(0f, high);
                rt.anchoredPosition = new Vector2(0f, -i * high);
                go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
                var textGo = new GameObject("Item Label", typeof(RectTransform), typeof(Text));
                textGo.transform.SetParent(go.transform, false);
                var trt = (RectTransform)textGo.transform;
                trt.anchorMin = Vector2.zero;
                trt.anchorMax = Vector2.one;
                trt.sizeDelta = Vector2.zero;
                Text t = textGo.GetComponent<Text>();
                t.raycastTarget = false;
                if (captionText != null) { t.font = captionText.font; t.fontSize = captionText.fontSize; t.color = captionText.color; }
                toggle = go.GetComponent<Toggle>();
                toggle.targetGraphic = go.GetComponent<Image>();
            }
            toggle.gameObject.name = "Item " + i + ": " + label;
            Text text = toggle.GetComponentInChildren<Text>(true);
            if (text != null) text.text = label;
            toggle.SetIsOnWithoutNotify(i == _value);
            toggle.onValueChanged.AddListener(delegate { value = i; Hide(); });
        }

        public void Hide()
        {
            // Both objects are destroyed at once here, while Unity first fades the list out and
            // destroys it after a short delay.
            if (_list != null) Object.Destroy(_list);
            if (_blocker != null) Object.Destroy(_blocker);
            _list = _blocker = null;
        }
    }
}

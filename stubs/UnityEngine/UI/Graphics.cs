// Stand-in for the Unity engine's UI (UnityEngine.UI graphics and TMPro text): Graphic, Image, RawImage, Text with estimated preferred sizes, Shadow and Outline as data, TMP_Text and its font and alignment as data.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private Color _color = Color.white;
        private bool _raycastTarget = true;
        /// <summary>
        /// Setting the colour only stores it. Nothing is marked dirty or redrawn, as Unity does.
        /// </summary>
        public virtual Color color { get { return _color; } set { _color = value; } }
        public virtual bool raycastTarget { get { return _raycastTarget; } set { _raycastTarget = value; } }
        public RectTransform rectTransform { get { return transform as RectTransform; } }

        // The nearest enabled canvas at or above this object.
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled) return c;
                }
                return null;
            }
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    // Text is not drawn; its preferred size is estimated at half the font size per visible character and 1.15 font sizes per line.
    public class Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);
        private string _text = "";
        private readonly TextGenerator _layout = new TextGenerator();
        public virtual string text { get { return _text; } set { _text = value ?? ""; } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public float lineSpacing { get; set; } = 1f;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
        public TextGenerator cachedTextGeneratorForLayout { get { return _layout; } }

        public virtual float preferredWidth
        {
            get
            {
                float w = 0f;
                foreach (string line in Lines(0f)) w = Mathf.Max(w, line.Length * CharWidth);
                return w;
            }
        }

        public virtual float preferredHeight
        {
            get
            {
                float width = horizontalOverflow == HorizontalWrapMode.Wrap && rectTransform != null ? rectTransform.rect.width : 0f;
                return Lines(width).Count * fontSize * 1.15f * lineSpacing;
            }
        }

        private float CharWidth { get { return fontSize * 0.5f; } }

        // The visible lines, wrapped at spaces (or inside a word too long for a line) when a width is given.
        private List<string> Lines(float width)
        {
            var lines = new List<string>();
            string shown = supportRichText ? Tags.Replace(_text, "") : _text;
            if (shown.Length > 0)
            {
                int fit = width > 0f ? Mathf.Max(1, (int)(width / CharWidth)) : int.MaxValue;
                foreach (string para in shown.Replace("\r", "").Split('\n'))
                {
                    string rest = para;
                    while (rest.Length > fit)
                    {
                        int cut = rest.LastIndexOf(' ', fit);
                        if (cut <= 0) cut = fit;
                        lines.Add(rest.Substring(0, cut));
                        rest = rest.Substring(cut).TrimStart(' ');
                    }
                    lines.Add(rest);
                }
            }
            // Only lineCount of the layout generator is filled, and only when a preferred size is
            // read. Unity's generator also holds the generated characters, lines and vertices.
            _layout.lineCount = lines.Count;
            return lines;
        }
    }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public class TMP_FontAsset : UnityEngine.ScriptableObject { }

    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        private string _text = "";
        public virtual string text { get { return _text; } set { _text = value; } }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}

// Stand-in for TextMeshPro: text components that keep their settings. Nothing is drawn; the text's
// bounds are its own rect, in its local space.
using UnityEngine;

namespace TMPro
{
    public sealed class TMP_FontAsset : Object { }

    public enum TextAlignmentOptions { Left, Center }

    public class TMP_Text : Behaviour
    {
        public string text = "";
        public Color color = new Color(1f, 1f, 1f);
        public TMP_FontAsset font;
        public float fontSize = 36f;

        public Bounds textBounds {
            get {
                var rect = (RectTransform)transform;
                return new Bounds { min = rect.offsetMin, max = rect.offsetMax };
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
        public RectTransform rectTransform => transform as RectTransform;
        public TextAlignmentOptions alignment;
        public bool raycastTarget = true;
        public bool enableWordWrapping = true;
        public bool enableAutoSizing;
        public float fontSizeMin, fontSizeMax;
    }
}

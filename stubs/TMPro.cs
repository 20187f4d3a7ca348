// Stand-in for TextMeshPro: a text graphic that keeps its text, font and layout settings.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
    }

    public enum TextAlignmentOptions
    {
        Center
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize;
        public TextAlignmentOptions alignment;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

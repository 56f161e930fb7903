// Stand-in for UnityEngine.UI and TextMeshPro: a text label's settings; nothing is drawn.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        /// <summary>
        /// Starts transparent black here; Unity's Graphic starts white.
        /// </summary>
        public Color color;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize;
        public TextAlignmentOptions alignment;
    }

    public class TMP_FontAsset : Object
    {
    }

    public enum TextAlignmentOptions
    {
        BottomRight
    }
}

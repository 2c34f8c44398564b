// Stand-in for TextMeshPro (TMPro): text components that hold their text and measure it with a
// plain per-character size; no glyphs are rendered.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Asset : Object
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public Texture2D atlasTexture { get; set; }
    }

    public class TMP_Text : Graphic
    {
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 16f;
        public string text { get; set; } = "";

        /// <summary>Each character is half the font size wide and each line 1.2 font sizes high; text wraps at width.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float charWidth = fontSize * 0.5f;
            float widest = 0f;
            int lines = 0;
            foreach (string line in (text ?? "").Split('\n'))
            {
                float w = line.Length * charWidth;
                int wraps = width > 0f && w > width ? (int)System.Math.Ceiling(w / width) : 1;
                lines += wraps;
                widest = Mathf.Max(widest, width > 0f ? Mathf.Min(w, width) : w);
            }
            return new Vector2(widest, lines * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}

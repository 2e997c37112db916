// Stand-in for TextMeshPro text components (TMPro): the text and its settings are kept; preferred sizes are
// estimated from a fixed glyph advance (half the font size) and line height (1.2 x font size); no rendering.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center, Bottom }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public abstract class TMP_Text : Graphic
    {
        [SerializeField] string m_text = string.Empty;

        public virtual string text { get => m_text; set => m_text = value ?? string.Empty; }
        [field: SerializeField] public float fontSize { get; set; } = 36f;
        [field: SerializeField] public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        [field: SerializeField] public bool enableWordWrapping { get; set; } = true;
        [field: SerializeField] public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        [field: SerializeField] public Color32 outlineColor { get; set; } = new(0, 0, 0, 255);
        [field: SerializeField] public float outlineWidth { get; set; }

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float advance = fontSize * 0.5f, lineHeight = fontSize * 1.2f, widest = 0f;
            int lines = 0;
            foreach (string line in (text ?? string.Empty).Split('\n'))
            {
                float lineWidth = line.TrimEnd('\r').Length * advance;
                // Lines are wrapped by width alone, ceil(length × advance / width) rows, and not
                // at word breaks as TextMesh Pro does; at font size 36 a 10-character line is 180
                // wide, so in width 100 it takes 2 rows and 86.4 of height.
                if (enableWordWrapping && width > 0f && lineWidth > width)
                {
                    lines += (int)MathF.Ceiling(lineWidth / width);
                    widest = width;
                }
                else
                {
                    lines++;
                    widest = MathF.Max(widest, lineWidth);
                }
            }
            return new Vector2(widest, lines * lineHeight);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}

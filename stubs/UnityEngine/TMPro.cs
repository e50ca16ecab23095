// Stand-in for the Unity engine: TextMeshPro text components (namespace TMPro) as value holders.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }

    public class TMP_FontAsset : Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        protected string m_text = "";
        public virtual string text { get { return m_text; } set { m_text = value ?? ""; } }
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public bool richText = true;
        public bool enableAutoSizing;
        public TMP_FontAsset font;
        public void SetText(string sourceText) { text = sourceText; }
        /// <summary>No font metrics here: each character is half the font size wide, one line high.</summary>
        public Vector2 GetPreferredValues() { return new Vector2(m_text.Length * fontSize * 0.5f, fontSize); }
    }

    public class TextMeshProUGUI : TMP_Text { }
}

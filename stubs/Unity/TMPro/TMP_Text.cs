// Stand-in for TextMeshPro's texts, font assets and settings. Not the package: a text is data (content,
// colour, size, alignment) that describes itself on the textual screen; fonts are blank placeholders.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        MidlineLeft,
        MidlineRight,
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal,
    }

    /// <summary>A font: blank placeholder art known by its name.</summary>
    public class TMP_FontAsset : ScriptableObject
    {
    }

    public static class TMP_Settings
    {
        private static readonly List<TMP_FontAsset> fallbacks = new List<TMP_FontAsset>();

        /// <summary>The fonts consulted, in order, for characters the text's own font lacks.</summary>
        public static List<TMP_FontAsset> fallbackFontAssets => fallbacks;
    }

    public abstract class TMP_Text : Graphic
    {
        private string textValue = "";
        private TMP_FontAsset fontValue;
        private Material fontMaterialValue;

        public string text
        {
            get => textValue;
            set => textValue = value ?? "";
        }

        /// <summary>The font; with none given, TextMeshPro's default font asset.</summary>
        public TMP_FontAsset font
        {
            get => fontValue != null ? fontValue : (TMP_FontAsset)Placeholders.Get(typeof(TMP_FontAsset), "LiberationSans SDF");
            set => fontValue = value;
        }

        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public bool enableWordWrapping
        {
            get => textWrappingMode != TextWrappingModes.NoWrap;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        /// <summary>This text's own material instance, made on first read.</summary>
        public Material fontMaterial
        {
            get
            {
                if (fontMaterialValue == null) fontMaterialValue = new Material(Shader.Find("TextMeshPro/Distance Field"));
                return fontMaterialValue;
            }
        }

        public Color outlineColor { get; set; } = Color.black;
        public float outlineWidth { get; set; }

        internal override string DescribeShown(Rect rect, Color shownColor)
        {
            if (string.IsNullOrWhiteSpace(textValue)) return null;
            string outline = outlineWidth > 0f ? $" outline {ScreenText.F(outlineWidth)} {ScreenText.F(outlineColor)}" : "";
            return $"text {UILayout.Quote(textValue)} {UILayout.Describe(rect)} {ScreenText.F(shownColor)} size {ScreenText.F(fontSize)} {alignment}{outline}";
        }
    }

    /// <summary>A TextMeshPro text on a canvas.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }
}

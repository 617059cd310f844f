using UnityEngine;
using TMPro;

namespace TopDown.Loc
{
    /// <summary>
    /// Optional per-project fonts used when the active TMP font lacks glyphs (e.g. Cyrillic).
    /// Assign <see cref="cyrillicFallback"/> to a pixel font with Cyrillic support.
    /// </summary>
    [CreateAssetMenu(fileName = "LocalizationFonts", menuName = "TopDown/Localization Fonts")]
    public class LocalizationFonts : ScriptableObject
    {
        /// <summary>
        /// Cyrillic is the case needed here, since the Russian column of the string table uses it.
        /// </summary>
        [Tooltip("Pixel font used when Thaleah (or another UI font) is missing glyphs — e.g. Cyrillic.")]
        public TMP_FontAsset cyrillicFallback;
    }
}

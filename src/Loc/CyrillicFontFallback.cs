/*
 * Puts a Cyrillic font asset, read from a Resources config, at the front of TextMesh Pro's global
 * fallback list once, before the first scene loads. A missing config, a missing list or an
 * exception only logs a warning and leaves the list as it was.
 */
using UnityEngine;
using TMPro;
using System;
using System.Collections.Generic;

namespace TopDown.Loc
{
    /// <summary>
    /// Prepends BoldPixels (Cyrillic OS Fallback) to TMP global fallback chain.
    /// Config asset: Resources/Fonts/LocalizationFonts.asset
    /// </summary>
    public static class CyrillicFontFallback
    {
        private const string ResourcesConfigPath = "Fonts/LocalizationFonts";
        private static bool installed;

        /// <summary>
        /// BeforeSceneLoad runs this ahead of the first scene's Awake calls, so text built during
        /// scene load already sees the fallback.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Install()
        {
            if (installed)
            {
                return;
            }

            // Set before the work, so a failed attempt is not repeated by a later call.
            installed = true;

            try
            {
                LocalizationFonts config = Resources.Load<LocalizationFonts>(ResourcesConfigPath);
                TMP_FontAsset cyrillic = config != null ? config.cyrillicFallback : null;
                if (cyrillic == null)
                {
                    Debug.LogWarning("[Localization] BoldPixels Cyrillic fallback is not assigned on Resources/" + ResourcesConfigPath + ". Russian text may use the default TMP fallback.");
                    return;
                }

                List<TMP_FontAsset> chain = TMP_Settings.fallbackFontAssets;
                if (chain == null)
                {
                    Debug.LogWarning("[Localization] TMP_Settings.fallbackFontAssets is null; cannot register BoldPixels.");
                    return;
                }

                // Drops null entries and any font whose name holds the marker, which may be the
                // configured asset itself; the insert then puts it first, and the Contains check
                // keeps it from appearing twice.
                chain.RemoveAll(font => font == null || font.name.Contains("Cyrillic OS Fallback"));
                if (!chain.Contains(cyrillic))
                {
                    chain.Insert(0, cyrillic);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Localization] Cyrillic fallback setup failed: " + ex.Message);
            }
        }
    }
}

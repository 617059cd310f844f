/*
 * Shows the boss rush hit streak as a small HUD in the top-left corner, built in code at Start
 * under this GameObject. Each frame Update polls the combo for hits, multiplier and remaining
 * streak time. It rewrites the text only when hits or multiplier change, fades the group in only
 * while there are hits or a flash is active, and eases the punch scale back to 1. The ComboChanged
 * and RewardEarned events, subscribed in OnEnable, only raise the punch scale and set flash
 * deadlines that Update reads. All timing uses unscaled time, so punches and flashes play out
 * whatever the game's time scale is.
 */
using System;
using TMPro;
using TopDown.Core;
using TopDown.Loc;
using UnityEngine;
using UnityEngine.UI;

namespace TopDown.UI
{
    /// <summary>
    /// Overlay HUD discreto del HitCombo en la esquina superior izquierda.
    /// Construido en runtime, sin assets.
    ///
    /// Es framing de presentación: el punch/flash de escala y color es
    /// aditivo y reversible, sin tocar la lógica del HitCombo.
    /// </summary>
    public class BossRushComboHud : MonoBehaviour
    {
        [Header("Wiring")]
        [SerializeField] private BossRushHitCombo hitCombo;

        [Header("Style")]
        [SerializeField] private TMP_FontAsset font;
        [SerializeField] private float fontSize = 22f;
        [SerializeField] private Color textColor = new Color(1f, 1f, 1f, 0.95f);
        [SerializeField, Range(0f, 1f)] private float outlineWidth = 0.22f;
        [Tooltip("Color del outline según el progreso del combo (0 = sin golpes, 1 = racha alta).")]
        [SerializeField] private Gradient outlineByCombo = new Gradient
        {
            colorKeys = new[]
            {
                new GradientColorKey(new Color(1f, 1f, 1f), 0f),
                new GradientColorKey(new Color(1f, 0.85f, 0.25f), 0.4f),
                new GradientColorKey(new Color(1f, 0.5f, 0.1f), 0.7f),
                new GradientColorKey(new Color(1f, 0.15f, 0.1f), 1f)
            },
            alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) }
        };
        /// <summary>
        /// Flash colors replace both text and outline for flashSeconds; a break flash wins over a
        /// reward flash when both are active.
        /// </summary>
        [SerializeField] private Color breakFlashColor = new Color(1f, 0.25f, 0.2f, 1f);
        [SerializeField] private Color rewardFlashColor = new Color(0.45f, 0.95f, 1f, 1f);
        [SerializeField] private Color decayBarColor = new Color(1f, 0.85f, 0.3f, 0.9f);
        [SerializeField] private Color decayBarBackColor = new Color(0f, 0f, 0f, 0.45f);

        [Header("Layout")]
        [Tooltip("Offset desde la esquina superior izquierda.")]
        [SerializeField] private Vector2 position = new Vector2(16f, -78f);
        [SerializeField] private Vector2 size = new Vector2(280f, 48f);
        [SerializeField] private float decayBarHeight = 3f;

        [Header("Feel")]
        [SerializeField] private float growPunchScale = 1.22f;
        [SerializeField] private float rewardPunchScale = 1.55f;
        /// <summary>
        /// Scale units per second back toward 1: a 1.55 reward punch settles in 0.55 / 8 ≈ 0.07 s,
        /// a 1.22 grow punch in about 0.03 s.
        /// </summary>
        [SerializeField] private float punchReturnSpeed = 8f;
        [SerializeField] private float flashSeconds = 0.45f;

        /// <summary>
        /// Built by BuildUi in Start; null until then, which Update and the event handlers check.
        /// </summary>
        private RectTransform rootRect;
        private CanvasGroup group;
        private TMP_Text hitsText;
        private Image decayFill;
        private Sprite decaySprite;

        private float punchScale = 1f;
        /// <summary>
        /// -1 never matches a real count, so the first running Update always writes the text.
        /// </summary>
        private int displayedHits = -1;
        private int displayedMultiplier = -1;
        /// <summary>
        /// Unscaled-time deadlines; each flash lasts while Time.unscaledTime is below its value.
        /// </summary>
        private float breakFlashUntil;
        private float rewardFlashUntil;

        /// <summary>
        /// Runs before Start, so events can arrive before the UI exists; OnComboChanged guards on
        /// hitsText for that.
        /// </summary>
        private void OnEnable()
        {
            if (hitCombo != null)
            {
                hitCombo.ComboChanged += OnComboChanged;
                hitCombo.RewardEarned += OnRewardEarned;
            }
        }

        private void OnDisable()
        {
            if (hitCombo != null)
            {
                hitCombo.ComboChanged -= OnComboChanged;
                hitCombo.RewardEarned -= OnRewardEarned;
            }
        }

        /// <summary>
        /// The sprite and texture are created with HideAndDontSave, so they are not unloaded with
        /// the scene and must be destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (decaySprite != null)
            {
                if (decaySprite.texture != null) Destroy(decaySprite.texture);
                Destroy(decaySprite);
            }
        }

        private void Start()
        {
            BuildUi();
            // Hidden until Update sees a running combo with hits.
            group.alpha = 0f;
        }

        private void Update()
        {
            // Before BuildUi or while the combo is not running, the HUD keeps whatever alpha,
            // scale and colors it last had.
            if (rootRect == null || hitCombo == null || !hitCombo.IsRunning) return;

            int hits = hitCombo.CurrentHits;
            int multiplier = hitCombo.ComboMultiplier;
            // Comparing the multiplier too redraws the text when only the multiplier changes.
            if (hits != displayedHits || multiplier != displayedMultiplier)
            {
                RefreshText(hits);
            }

            bool justBroken = Time.unscaledTime < breakFlashUntil;
            bool rewardFlash = Time.unscaledTime < rewardFlashUntil;
            group.alpha = hits > 0 || justBroken || rewardFlash ? 1f : 0f;

            // Barra de decay: tiempo restante antes de que se enfríe la racha.
            if (decayFill != null) decayFill.fillAmount = hitCombo.ComboTimeRemaining01;

            // Feel punch: la escala vuelve a 1 de forma gradual.
            punchScale = Mathf.MoveTowards(punchScale, 1f, punchReturnSpeed * Time.unscaledDeltaTime);
            // The root's pivot is its top-left corner, so the punch grows right and down from
            // there.
            rootRect.localScale = Vector3.one * punchScale;

            if (hitsText == null) return;

            // The outline gradient ends at 35 hits: 14 hits gives 0.4, the yellow key, and 35 or
            // more gives the red key.
            float progress01 = Mathf.Clamp01(hits / 35f);
            if (justBroken)
            {
                hitsText.color = breakFlashColor;
                hitsText.outlineColor = breakFlashColor;
            }
            else if (rewardFlash)
            {
                hitsText.color = rewardFlashColor;
                hitsText.outlineColor = rewardFlashColor;
            }
            else
            {
                hitsText.color = textColor;
                hitsText.outlineColor = outlineByCombo.Evaluate(progress01);
            }
        }

        /// <summary>
        /// A grown combo raises the punch; a drop to zero starts the break flash; a change to a
        /// nonzero count that did not grow only redraws the text.
        /// </summary>
        private void OnComboChanged(int hits, bool grew)
        {
            if (hitsText == null) return;
            RefreshText(hits);
            if (grew)
            {
                // Max keeps a larger punch still in progress from being cut short.
                punchScale = Mathf.Max(punchScale, growPunchScale);
            }
            else if (hits == 0)
            {
                breakFlashUntil = Time.unscaledTime + flashSeconds;
            }
        }

        private void OnRewardEarned(int _)
        {
            // Max lets a reward punch override a smaller grow punch without shrinking a bigger
            // one.
            punchScale = Mathf.Max(punchScale, rewardPunchScale);
            rewardFlashUntil = Time.unscaledTime + flashSeconds;
        }

        private void RefreshText(int hits)
        {
            displayedHits = hits;
            // Falls back to 1 without a combo, which selects the plain hits text.
            displayedMultiplier = hitCombo != null ? hitCombo.ComboMultiplier : 1;
            if (hitsText == null) return;
            // Zero or negative hits clear the text, so no stale count shows while the group hides.
            if (hits <= 0)
            {
                hitsText.text = string.Empty;
                return;
            }
            hitsText.text = displayedMultiplier > 1
                ? Localization.Format("hud.combo_hits_mult", hits, displayedMultiplier)
                : Localization.Format("hud.combo_hits", hits);
        }

        // ------------------------------------------------- UI construction

        private void BuildUi()
        {
            // Canvas overlay propio, hijo de este GO, escalado con la pantalla.
            var canvasObject = new GameObject(
                "BossRush Combo HUD Canvas",
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false);

            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Among overlay canvases a higher sorting order draws on top, so 50 puts this HUD
            // above overlays left at the default 0, such as the boss health bar's canvas.
            canvas.sortingOrder = 50;
            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            var hitsRootObject = new GameObject("HitsCombo",
                typeof(RectTransform),
                typeof(CanvasGroup));
            hitsRootObject.transform.SetParent(canvas.transform, false);
            var hitsRootRect = (RectTransform)hitsRootObject.transform;
            rootRect = hitsRootRect;
            group = hitsRootObject.GetComponent<CanvasGroup>();
            hitsRootRect.anchorMin = new Vector2(0f, 1f);
            hitsRootRect.anchorMax = new Vector2(0f, 1f);
            hitsRootRect.pivot = new Vector2(0f, 1f);
            // With top-left anchors and pivot, position (16,-78) sits 16 units right of and 78
            // below the screen's top-left corner.
            hitsRootRect.anchoredPosition = position;
            hitsRootRect.sizeDelta = size;

            // Hits count: arriba de la barra, outline grueso para contraste.
            var hitsObject = new GameObject("Hits", typeof(RectTransform), typeof(TextMeshProUGUI));
            hitsObject.transform.SetParent(hitsRootRect, false);
            hitsText = hitsObject.GetComponent<TextMeshProUGUI>();
            if (font != null) hitsText.font = font;
            hitsText.fontSize = fontSize;
            hitsText.color = textColor;
            hitsText.alignment = TextAlignmentOptions.Left;
            // Raycasting is off on the text and both bar images, so none of them catches pointer
            // input.
            hitsText.raycastTarget = false;
            // Turns on the outline keyword of the text's material so outlineWidth and outlineColor
            // take effect.
            hitsText.fontMaterial.EnableKeyword("OUTLINE_ON");
            hitsText.outlineWidth = outlineWidth;
            hitsText.outlineColor = outlineByCombo.Evaluate(0f);
            var hitsRect = hitsText.rectTransform;
            hitsRect.anchorMin = new Vector2(0f, 0f);
            hitsRect.anchorMax = new Vector2(1f, 1f);
            // The text fills the root except a bottom band of decayBarHeight + 2 = 5 units: the
            // 3-unit decay bar and a 2-unit gap.
            hitsRect.offsetMin = new Vector2(0f, decayBarHeight + 2f);
            hitsRect.offsetMax = Vector2.zero;

            // Decay bar: fondo oscuro + fill horizontal desde la izquierda que
            // encoge con el tiempo restante.
            var backObject = new GameObject("DecayBack", typeof(RectTransform), typeof(Image));
            backObject.transform.SetParent(hitsRootRect, false);
            var backImage = backObject.GetComponent<Image>();
            backImage.color = decayBarBackColor;
            backImage.raycastTarget = false;
            var backRect = (RectTransform)backObject.transform;
            backRect.anchorMin = new Vector2(0f, 0f);
            // Stretched along the bottom edge at full width and decayBarHeight tall.
            backRect.anchorMax = new Vector2(1f, 0f);
            backRect.pivot = new Vector2(0.5f, 0f);
            backRect.anchoredPosition = Vector2.zero;
            backRect.sizeDelta = new Vector2(0f, decayBarHeight);

            var fillObject = new GameObject("DecayFill", typeof(RectTransform), typeof(Image));
            fillObject.transform.SetParent(backObject.transform, false);
            decayFill = fillObject.GetComponent<Image>();
            decayFill.color = decayBarColor;
            decayFill.raycastTarget = false;
            // Sprite blanco propio: un Image Filled necesita sprite para recortar.
            decaySprite = CreateWhiteSprite();
            decayFill.sprite = decaySprite;
            // Update sets fillAmount to the remaining combo time in 0..1, so the bar shrinks
            // toward the left edge as the streak cools; it starts empty.
            decayFill.type = Image.Type.Filled;
            decayFill.fillMethod = Image.FillMethod.Horizontal;
            decayFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            decayFill.fillAmount = 0f;
            var fillRect = decayFill.rectTransform;
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = Vector2.zero;
            fillRect.offsetMax = Vector2.zero;
        }

        private static Sprite CreateWhiteSprite()
        {
            // Apply with makeNoLongerReadable true uploads the single white pixel and drops the
            // CPU copy; the sprite uses 1 pixel per unit and the Image stretches it over its rect.
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            texture.SetPixel(0, 0, Color.white);
            texture.Apply(false, true);
            return Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
        }
    }
}

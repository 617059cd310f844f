/*
 * Builds a screen-overlay canvas at runtime with a top-anchored dark strip, a horizontally filled
 * image and a centered level label, and keeps them in step with a PlayerExperience. Awake finds
 * the experience source if none is assigned, and OnEnable and OnDisable add and remove handlers
 * for its change and level-up events, both of which end in Refresh. Refresh only sets a target
 * fill fraction and the label text. Update then moves the drawn fill toward that target a little
 * each frame, so every change animates. OnDestroy removes the runtime-built objects and the
 * generated texture.
 */
using TMPro;
using TopDown.Loc;
using TopDown.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace TopDown.UI
{
    /// <summary>
    /// Full-width XP bar pinned across the top of the screen, Vampire Survivors
    /// style: a thin colored fill grows from 0 to 100% of the current level, with
    /// the level number drawn inside the bar. The fill animates smoothly toward
    /// the real XP fraction, and resets to empty on level-up so the refill reads
    /// clearly.
    /// </summary>
    public class ExperienceBarHud : MonoBehaviour
    {
        /// <summary>
        /// If left unassigned, Awake looks up the first instance in the scene; if none exists, no
        /// events are subscribed and Refresh returns early, so the bar stays empty.
        /// </summary>
        [SerializeField] private PlayerExperience experience;
        [SerializeField] private TMP_FontAsset font;
        /// <summary>
        /// When false, no canvas is built, so fillImage and levelText stay null, Update returns
        /// early and Refresh only updates targetFill.
        /// </summary>
        [SerializeField] private bool createRuntimeHud = true;
        /// <summary>
        /// Fallback prefix, used only when localization has no "hud.level" entry.
        /// </summary>
        [SerializeField] private string levelLabel = "Nv.";

        [Header("Layout (Vampire Survivors style: full-width top bar)")]
        [Tooltip("Horizontal margin (in reference px) from each screen edge.")]
        [SerializeField] private float horizontalMargin = 18f;
        [Tooltip("Distance from the top of the screen to the bar.")]
        [SerializeField] private float topOffset = 8f;
        [Tooltip("Bar thickness in reference px.")]
        [SerializeField] private float barHeight = 16f;

        [Header("Fill animation")]
        [Tooltip("How fast the fill chases the real XP value (fill-fraction per second). Higher = snappier.")]
        [SerializeField, Min(0.1f)] private float fillLerpSpeed = 4f;
        [Tooltip("On level-up, drain the bar back to empty so it visibly refills, like Vampire Survivors.")]
        [SerializeField] private bool resetFillOnLevelUp = true;

        [Header("Colors")]
        [SerializeField] private Color backgroundColor = new Color(0.05f, 0.06f, 0.09f, 0.85f);
        [SerializeField] private Color fillColor = new Color(0.40f, 0.85f, 1f, 1f);
        [SerializeField] private Color levelTextColor = new Color(1f, 0.96f, 0.85f, 1f);

        private Image fillImage;
        private TMP_Text levelText;
        private GameObject runtimeHudRoot;
        /// <summary>
        /// Set by Refresh from the experience's normalized XP; displayedFill is what is actually
        /// drawn and lags behind it.
        /// </summary>
        private float targetFill;
        private float displayedFill;
        /// <summary>
        /// Created once by GetSolidSprite and reused; OnDestroy releases it together with its
        /// texture.
        /// </summary>
        private Sprite generatedSprite;

        private void Awake()
        {
            if (experience == null)
            {
                experience = FindFirstObjectByType<PlayerExperience>();
            }
        }

        private void OnEnable()
        {
            if (experience != null)
            {
                // Pairing this with the removal in OnDisable keeps handlers from piling up when
                // the component is toggled, and stops callbacks while it is disabled.
                experience.ExperienceChanged += OnExperienceChanged;
                experience.LeveledUp += OnLeveledUp;
            }
        }

        private void OnDisable()
        {
            if (experience != null)
            {
                experience.ExperienceChanged -= OnExperienceChanged;
                experience.LeveledUp -= OnLeveledUp;
            }
        }

        private void Start()
        {
            // The XP bar is kept hidden in Boss Rush and in the tutorial.
            if (Core.BossRushController.IsActive ||
                Core.TutorialController.IsActive ||
                GameModeSelection.BossRushRequested ||
                GameModeSelection.TutorialRequested)
            {
                // Setting enabled to false here also runs OnDisable, which removes the handlers
                // added in OnEnable, and no HUD objects are created.
                enabled = false;
                return;
            }

            if (createRuntimeHud)
            {
                CreateRuntimeHud();
            }
            // Sets the first target while displayedFill is still 0, so the bar fills up from empty
            // when the scene starts.
            Refresh();
        }

        private void OnDestroy()
        {
            // The HUD root and the generated fill sprite are created at runtime and
            // would otherwise outlive this component; destroy them along with the
            // sprite's texture.
            if (runtimeHudRoot != null)
            {
                Destroy(runtimeHudRoot);
            }
            if (generatedSprite != null)
            {
                if (generatedSprite.texture != null)
                {
                    Destroy(generatedSprite.texture);
                }
                Destroy(generatedSprite);
            }
        }

        private void CreateRuntimeHud()
        {
            // Prevents a second canvas from being built if this is called again.
            if (runtimeHudRoot != null)
            {
                return;
            }

            runtimeHudRoot = new GameObject(
                "Experience HUD",
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));

            Canvas canvas = runtimeHudRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;

            CanvasScaler scaler = runtimeHudRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640f, 360f);
            // Layout values such as margins and bar height are in these reference pixels, and at
            // 0.5 the scale blends the width and height ratios.
            scaler.matchWidthOrHeight = 0.5f;

            // Dark bar background spanning the full screen width, pinned to the top.
            Image background = CreateImage("XP Background", runtimeHudRoot.transform, backgroundColor);
            RectTransform backgroundRect = background.rectTransform;
            backgroundRect.anchorMin = new Vector2(0f, 1f);
            backgroundRect.anchorMax = new Vector2(1f, 1f);
            backgroundRect.pivot = new Vector2(0.5f, 1f);
            // Both anchors sit on the top edge, so these offsets fix the height: with topOffset 8
            // and barHeight 16 the bar spans from 8 to 24 reference px below the top.
            backgroundRect.offsetMin = new Vector2(horizontalMargin, -(topOffset + barHeight));
            backgroundRect.offsetMax = new Vector2(-horizontalMargin, -topOffset);

            // Colored fill that grows from the left edge (fillAmount 0 → width 0, 1 → full bar).
            fillImage = CreateImage("XP Fill", background.transform, fillColor);
            RectTransform fillRect = fillImage.rectTransform;
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.pivot = new Vector2(0f, 0.5f);
            // The 2 px inset on every side leaves a rim of the background visible around the fill.
            fillRect.offsetMin = new Vector2(2f, 2f);
            fillRect.offsetMax = new Vector2(-2f, -2f);
            // A Filled image needs a sprite to clip; a plain white sprite lets image.color alone
            // decide the visible color.
            fillImage.sprite = GetSolidSprite();
            fillImage.type = Image.Type.Filled;
            fillImage.fillMethod = Image.FillMethod.Horizontal;
            fillImage.fillOrigin = (int)Image.OriginHorizontal.Left;
            fillImage.fillAmount = 0f;

            // Level number centered over the bar.
            GameObject valueObject = new GameObject(
                "Level Text",
                typeof(RectTransform),
                typeof(TextMeshProUGUI));
            // Passing false keeps the local anchors and offsets set below relative to the bar
            // instead of preserving a world position.
            valueObject.transform.SetParent(background.transform, false);

            RectTransform valueRect = valueObject.GetComponent<RectTransform>();
            valueRect.anchorMin = Vector2.zero;
            valueRect.anchorMax = Vector2.one;
            valueRect.pivot = new Vector2(0.5f, 0.5f);
            valueRect.offsetMin = Vector2.zero;
            valueRect.offsetMax = Vector2.zero;

            levelText = valueObject.GetComponent<TextMeshProUGUI>();
            if (font != null)
            {
                levelText.font = font;
            }
            levelText.fontSize = 12f;
            levelText.color = levelTextColor;
            levelText.alignment = TextAlignmentOptions.Center;
            // Keeps the label on one line even if it is wider than the bar.
            levelText.enableWordWrapping = false;
        }

        private void Update()
        {
            if (fillImage == null)
            {
                return;
            }

            // Chase the real XP fraction smoothly so progress and level-ups read as an animated fill.
            displayedFill = Mathf.MoveTowards(displayedFill, targetFill, fillLerpSpeed * Time.unscaledDeltaTime);
            fillImage.fillAmount = displayedFill;
        }

        private Sprite GetSolidSprite()
        {
            if (generatedSprite != null)
            {
                return generatedSprite;
            }

            // Clamp wrapping keeps the sprite's edges from sampling pixels from the opposite side.
            Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.name = "XP Fill Solid";

            Color32[] pixels = new Color32[16];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(255, 255, 255, 255);
            }

            texture.SetPixels32(pixels);
            // Apply uploads the pixels set above; without it the texture would not show the white
            // pixels.
            texture.Apply();

            generatedSprite = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
            return generatedSprite;
        }

        private Image CreateImage(string objectName, Transform parent, Color color)
        {
            GameObject imageObject = new GameObject(objectName, typeof(RectTransform), typeof(Image));
            imageObject.transform.SetParent(parent, false);

            Image image = imageObject.GetComponent<Image>();
            image.color = color;
            // Without this, the GraphicRaycaster on the canvas would let these images catch
            // pointer input over the top of the screen.
            image.raycastTarget = false;
            return image;
        }

        private void OnExperienceChanged(PlayerExperience source)
        {
            Refresh();
        }

        private void OnLeveledUp(PlayerExperience source, int level)
        {
            // On level-up, drain the fill to empty so the refill animates from zero.
            if (resetFillOnLevelUp)
            {
                // Writing fillAmount directly shows the empty bar right away rather than on the
                // next Update.
                displayedFill = 0f;
                if (fillImage != null)
                {
                    fillImage.fillAmount = 0f;
                }
            }

            // The target becomes the fraction within the new level, so the fill climbs from zero
            // toward it.
            Refresh();
        }

        private void Refresh()
        {
            if (experience == null)
            {
                return;
            }

            // Image.fillAmount clamps to 0–1, so values outside that range only change how long
            // the fill keeps moving.
            targetFill = experience.NormalizedXp;

            if (levelText != null)
            {
                // Checking Has first means a missing translation falls back to the serialized
                // label.
                string lvl = Localization.Has("hud.level") ? Localization.Get("hud.level") : levelLabel;
                levelText.text = $"{lvl} {experience.Level}";
            }
        }
    }
}

/*
 * Shows the current kill combo as two screen-corner panels: a kills count, and an "x" multiplier
 * with a draining timer bar. The panels are built entirely in code by BuildUi and laid out again
 * by ApplyLayout whenever inspector values change in play mode. Counts arrive two ways. The
 * ScoreTracker.ComboChanged event drives one-shot effects: a scale punch when the combo grows and
 * a flash when it breaks. Update polls ScoreTracker.Instance every frame and refreshes the text
 * whenever the counts differ from what was last shown. Update then derives visibility, decay fill,
 * punch easing, a pulse scaled by kill count and text colours from that state, all on unscaled
 * time.
 */
using TopDown.Core;
using TopDown.Loc;
using TopDown.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TopDown.UI
{
    /// <summary>
    /// Kill-combo HUD: live streak count, a "x{multiplier}" readout next to it, a decay
    /// bar that drains along the multiplier-panel bottom edge as the combo timer runs
    /// down, and a grow punch + break flash as the combo shifts. The two panels are
    /// independently anchored/positioned in the inspector (Canvas-space pixel offsets)
    /// so each can sit wherever the player's setup calls for it.
    ///
    /// Builds its own overlay Canvas at runtime. Skips itself entirely in Boss Rush.
    /// </summary>
    public class ComboHud : MonoBehaviour
    {
        /// <summary>
        /// Which screen corner a panel is pinned to; GetCornerAnchor turns it into anchor, pivot
        /// and text alignment.
        /// </summary>
        public enum HudAnchorCorner
        {
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight,
        }

        [Header("Style")]
        [SerializeField] private TMP_FontAsset font;
        [SerializeField] private Color multiplierColor = new Color(1f, 0.85f, 0.3f, 1f);
        [SerializeField] private Color killsColorLow = new Color(1f, 1f, 1f, 0.9f);
        [SerializeField] private Color killsColorHigh = new Color(1f, 0.45f, 0.15f, 1f);
        [SerializeField] private Color decayBarColor = new Color(1f, 0.85f, 0.3f, 0.9f);
        [SerializeField] private Color decayBarBackColor = new Color(0f, 0f, 0f, 0.45f);
        [SerializeField] private Color comboBreakFlashColor = new Color(1f, 0.25f, 0.2f, 1f);
        [SerializeField] private float killsFontSize = 22f;
        [SerializeField] private float multiplierFontSize = 26f;

        [Header("Kills Layout")]
        [SerializeField] private HudAnchorCorner killsAnchorCorner = HudAnchorCorner.TopLeft;
        [Tooltip("Offset from the kills corner (default: under lives).")]
        [SerializeField] private Vector2 killsPosition = new Vector2(16f, -48f);
        [SerializeField] private Vector2 killsSize = new Vector2(160f, 42f);

        [Header("Multiplier Layout")]
        [SerializeField] private HudAnchorCorner multiplierAnchorCorner = HudAnchorCorner.TopRight;
        [Tooltip("Offset from the multiplier corner (default: under score, top-right).")]
        [SerializeField] private Vector2 multiplierPosition = new Vector2(-18f, -74f);
        [SerializeField] private Vector2 multiplierSize = new Vector2(120f, 36f);
        /// <summary>
        /// Height of the timer strip; ApplyLayout also lifts the multiplier text by this plus 2 so
        /// the text and bar never overlap.
        /// </summary>
        [SerializeField] private float decayBarHeight = 3f;

        [Header("Feel (kills panel only)")]
        [SerializeField] private float growPunchScale = 1.28f;
        [SerializeField] private float multiplierStepPunchBonus = 0.12f;
        /// <summary>
        /// Scale units per second the punch shrinks back toward 1, so with the defaults a 1.40
        /// punch returns to rest in 0.05 s.
        /// </summary>
        [SerializeField] private float punchReturnSpeed = 8f;
        [SerializeField] private float breakFlashSeconds = 0.4f;

        [Header("Intensity Pulse (kills panel only)")]
        [Tooltip("Kill count at which pulse speed/amplitude/color reach their max.")]
        [SerializeField, Min(1)] private int intensityKillCap = 20;
        [SerializeField] private float pulseSpeedAtMin = 2.2f;
        [SerializeField] private float pulseSpeedAtMax = 9f;
        [SerializeField] private float pulseAmplitudeAtMin = 0.03f;
        [SerializeField] private float pulseAmplitudeAtMax = 0.12f;

        private RectTransform killsRootRect;
        private RectTransform multiplierRootRect;
        private CanvasGroup killsGroup;
        private CanvasGroup multiplierGroup;
        private TMP_Text multiplierText;
        private TMP_Text killsText;
        private Image decayFill;

        /// <summary>
        /// Current punch factor, 1 when at rest; raised by OnComboChanged and eased back in Update.
        /// </summary>
        private float punchScale = 1f;
        /// <summary>
        /// Running sine argument in radians for the pulse; reset to 0 whenever the combo is empty
        /// or breaks, so a new combo starts from sin(0).
        /// </summary>
        private float pulsePhase;
        /// <summary>
        /// Multiplier seen at the previous event, used to tell whether a growth also stepped the
        /// multiplier up.
        /// </summary>
        private int lastMultiplier = 1;
        /// <summary>
        /// Unscaled time until which the break flash shows; both panels stay visible until then
        /// even with no kills.
        /// </summary>
        private float breakFlashUntil;
        /// <summary>
        /// Last values written by RefreshTexts; -1 means nothing has been written yet, so the first
        /// comparison cannot match.
        /// </summary>
        private int displayedKills = -1;
        private int displayedMultiplier = -1;

        /// <summary>
        /// Subscribes here rather than in Start, so events can arrive before BuildUi has made the
        /// texts; OnComboChanged returns early in that case.
        /// </summary>
        private void OnEnable()
        {
            ScoreTracker.ComboChanged += OnComboChanged;
        }

        private void OnDisable()
        {
            ScoreTracker.ComboChanged -= OnComboChanged;
        }

        /// <summary>
        /// Runs after OnEnable; disabling here triggers OnDisable, which removes the event handler
        /// again.
        /// </summary>
        private void Start()
        {
            if (BossRushController.IsActive || GameModeSelection.BossRushRequested)
            {
                enabled = false;
                return;
            }
            BuildUi();
            // Sets the empty state (blank texts, x1) and hides both panels until Update sees a
            // live combo.
            RefreshTexts(0, 1);
            killsGroup.alpha = 0f;
            multiplierGroup.alpha = 0f;
        }

        /// <summary>
        /// Recomputes all animation every frame, so the only state carried between frames is
        /// punchScale, pulsePhase and breakFlashUntil.
        /// </summary>
        private void Update()
        {
            // The panels don't exist when Start disabled the HUD — guard rather than NRE.
            if (!enabled || killsRootRect == null || multiplierRootRect == null)
            {
                return;
            }

            ScoreTracker tracker = ScoreTracker.Instance;
            // With no tracker the HUD treats it as no combo, which hides both panels.
            int kills = tracker != null ? tracker.ComboKills : 0;
            int multiplier = tracker != null ? tracker.ComboMultiplier : 1;
            if (kills != displayedKills || multiplier != displayedMultiplier)
            {
                RefreshTexts(kills, multiplier);
            }

            // True during the window opened when a combo falls to zero kills.
            bool breaking = Time.unscaledTime < breakFlashUntil;
            bool visible = kills > 0 || breaking;
            killsGroup.alpha = visible ? 1f : 0f;
            multiplierGroup.alpha = visible ? 1f : 0f;

            if (decayFill != null && tracker != null)
            {
                // Unity clamps Image.fillAmount to 0–1; the fill shrinks toward the side chosen in
                // ApplyLayout.
                decayFill.fillAmount = tracker.ComboTimeRemaining01;
            }

            // With the defaults, 5 kills gives 5 / 20 = 0.25, so the pulse runs at 2.2 + 6.8 ×
            // 0.25 = 3.9 rad/s with amplitude 0.03 + 0.09 × 0.25 = 0.0525, swinging the scale
            // between about 0.95 and 1.05.
            float intensity = kills <= 0 ? 0f : Mathf.Clamp01((float)kills / Mathf.Max(1, intensityKillCap));
            punchScale = Mathf.MoveTowards(punchScale, 1f, punchReturnSpeed * Time.unscaledDeltaTime);
            float pulseScale = 1f;
            if (kills > 0)
            {
                float pulseSpeed = Mathf.Lerp(pulseSpeedAtMin, pulseSpeedAtMax, intensity);
                float pulseAmplitude = Mathf.Lerp(pulseAmplitudeAtMin, pulseAmplitudeAtMax, intensity);
                pulsePhase += pulseSpeed * Time.unscaledDeltaTime;
                pulseScale = 1f + Mathf.Sin(pulsePhase) * pulseAmplitude;
            }
            else
            {
                pulsePhase = 0f;
            }
            // Punch and pulse multiply, so a 1.28 punch at a pulse peak of 1.05 briefly reaches
            // about 1.34.
            killsRootRect.localScale = Vector3.one * (punchScale * pulseScale);
            multiplierRootRect.localScale = Vector3.one;

            if (killsText != null)
            {
                // The flash colour wins over the intensity blend; with no combo and no flash the
                // text returns to the low colour.
                if (breaking)
                {
                    killsText.color = comboBreakFlashColor;
                }
                else if (kills > 0)
                {
                    killsText.color = Color.Lerp(killsColorLow, killsColorHigh, intensity);
                }
                else
                {
                    killsText.color = killsColorLow;
                }
            }

            if (multiplierText != null)
            {
                multiplierText.color = breaking ? comboBreakFlashColor : multiplierColor;
            }
        }

        /// <summary>
        /// Unity calls this when inspector values change; in play mode, once BuildUi has created
        /// the panels, the new layout and font sizes are applied live.
        /// </summary>
        private void OnValidate()
        {
            if (!Application.isPlaying || killsRootRect == null || multiplierRootRect == null)
            {
                return;
            }
            ApplyLayout();
        }

        /// <summary>
        /// grew marks a kill added to the combo; an event that did not grow and has zero kills
        /// counts as a break, while other non-growth events only update the text.
        /// </summary>
        private void OnComboChanged(int kills, int multiplier, bool grew)
        {
            if (killsText == null || multiplierText == null)
            {
                return;
            }

            RefreshTexts(kills, multiplier);

            if (grew)
            {
                // With the defaults, a kill that raises the multiplier punches to 1.28 + 0.12 =
                // 1.40; one that does not punches to 1.28.
                float punch = growPunchScale;
                if (multiplier > lastMultiplier)
                {
                    punch += multiplierStepPunchBonus;
                }
                punchScale = Mathf.Max(punchScale, punch);
            }
            else if (kills == 0)
            {
                // With the default breakFlashSeconds, the flash ends 0.4 s of unscaled time later.
                breakFlashUntil = Time.unscaledTime + breakFlashSeconds;
                pulsePhase = 0f;
            }

            // Stored after every event, breaks included, so the next step comparison starts from
            // the latest multiplier.
            lastMultiplier = multiplier;
        }

        /// <summary>
        /// Writes both texts and records what was shown, which is how Update knows when the polled
        /// counts have changed; both texts are blank whenever kills is zero.
        /// </summary>
        private void RefreshTexts(int kills, int multiplier)
        {
            displayedKills = kills;
            displayedMultiplier = multiplier;

            if (killsText != null)
            {
                // Formats through the localization table with the count as its argument, so the
                // wording lives outside this class.
                killsText.text = kills > 0 ? Localization.Format("hud.combo_kills", kills) : string.Empty;
            }
            if (multiplierText != null)
            {
                multiplierText.text = kills > 0 ? "x" + multiplier : string.Empty;
            }
        }

        /// <summary>
        /// Builds the hierarchy once: an overlay canvas with two independent roots, each carrying a
        /// CanvasGroup for hiding. The kills root holds its text; the multiplier root holds its
        /// text plus a background strip whose child is the fill image. ApplyLayout must run after
        /// all of these exist, because it reads decayFill's parent as the strip.
        /// </summary>
        private void BuildUi()
        {
            GameObject canvasObj = new GameObject(
                "Combo HUD Canvas",
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            // Parenting the canvas under this object means it is destroyed together with the HUD.
            canvasObj.transform.SetParent(transform, false);

            Canvas canvas = canvasObj.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above overlay canvases with a lower sortingOrder.
            canvas.sortingOrder = 50;

            CanvasScaler scaler = canvasObj.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640f, 360f);
            // 0.5 blends width and height scaling, so at 16:9 resolutions such as 1920x1080 both
            // give a factor of 3.
            scaler.matchWidthOrHeight = 0.5f;

            // Kills panel
            GameObject killsRoot = new GameObject("KillsCombo", typeof(RectTransform), typeof(CanvasGroup));
            killsRoot.transform.SetParent(canvas.transform, false);
            killsRootRect = (RectTransform)killsRoot.transform;
            killsGroup = killsRoot.GetComponent<CanvasGroup>();

            GameObject killsObj = new GameObject("Kills", typeof(RectTransform), typeof(TextMeshProUGUI));
            killsObj.transform.SetParent(killsRootRect, false);
            killsText = killsObj.GetComponent<TextMeshProUGUI>();
            ConfigureText(killsText, killsFontSize, killsColorLow, TextAlignmentOptions.MidlineLeft);

            // Multiplier panel — its own root anchored independently of kills
            GameObject multRoot = new GameObject("MultiplierCombo", typeof(RectTransform), typeof(CanvasGroup));
            multRoot.transform.SetParent(canvas.transform, false);
            multiplierRootRect = (RectTransform)multRoot.transform;
            multiplierGroup = multRoot.GetComponent<CanvasGroup>();

            GameObject multiplierObj = new GameObject("Multiplier", typeof(RectTransform), typeof(TextMeshProUGUI));
            multiplierObj.transform.SetParent(multiplierRootRect, false);
            multiplierText = multiplierObj.GetComponent<TextMeshProUGUI>();
            ConfigureText(multiplierText, multiplierFontSize, multiplierColor, TextAlignmentOptions.MidlineRight);

            // Decay bar — slim strip along the multiplier-panel bottom edge.
            GameObject decayBack = new GameObject("DecayBack", typeof(RectTransform), typeof(Image));
            decayBack.transform.SetParent(multiplierRootRect, false);
            Image decayBackImage = decayBack.GetComponent<Image>();
            decayBackImage.color = decayBarBackColor;
            decayBackImage.raycastTarget = false;

            GameObject decayFillObj = new GameObject("DecayFill", typeof(RectTransform), typeof(Image));
            decayFillObj.transform.SetParent(decayBack.transform, false);
            decayFill = decayFillObj.GetComponent<Image>();
            decayFill.color = decayBarColor;
            decayFill.raycastTarget = false;
            // A Filled image needs a sprite for its fill amount to take effect, hence the
            // generated 1x1 white sprite tinted by the image colour.
            decayFill.sprite = CreateWhiteSprite();
            decayFill.type = Image.Type.Filled;
            decayFill.fillMethod = Image.FillMethod.Horizontal;
            decayFill.fillOrigin = (int)Image.OriginHorizontal.Right;

            ApplyLayout();
        }

        /// <summary>
        /// Every anchor, size, font size and alignment is set outright, so this can run again from
        /// OnValidate without the values drifting.
        /// </summary>
        private void ApplyLayout()
        {
            // Kills panel root
            ApplyPanelLayout(killsRootRect, killsAnchorCorner, killsPosition, killsSize, out bool killsLeftAligned);
            RectTransform killsRect = killsText.rectTransform;
            killsRect.anchorMin = Vector2.zero;
            killsRect.anchorMax = Vector2.one;
            killsRect.offsetMin = Vector2.zero;
            killsRect.offsetMax = Vector2.zero;
            killsText.fontSize = killsFontSize;
            killsText.alignment = killsLeftAligned ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.MidlineRight;

            // Multiplier panel root
            ApplyPanelLayout(multiplierRootRect, multiplierAnchorCorner, multiplierPosition, multiplierSize, out bool multLeftAligned);
            RectTransform multRect = multiplierText.rectTransform;
            multRect.anchorMin = new Vector2(0f, 0f);
            multRect.anchorMax = new Vector2(1f, 1f);
            // Leaves decayBarHeight plus a 2-unit gap at the bottom of the panel; with the
            // defaults the text fills the top 31 of 36 units.
            multRect.offsetMin = new Vector2(0f, decayBarHeight + 2f);
            multRect.offsetMax = Vector2.zero;
            multiplierText.fontSize = multiplierFontSize;
            multiplierText.alignment = multLeftAligned ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.MidlineRight;

            // Decay bar — flat strip along the multiplier panel's bottom edge, with the
            // fill anchored on the panel's aligned side (right for a right-aligned
            // panel, left for a left-aligned one).
            RectTransform decayBackRect = (RectTransform)decayFill.transform.parent;
            decayBackRect.anchorMin = new Vector2(0f, 0f);
            decayBackRect.anchorMax = new Vector2(1f, 0f);
            decayBackRect.pivot = new Vector2(0.5f, 0f);
            decayBackRect.anchoredPosition = Vector2.zero;
            // Stretches across the panel width with zero extra width and a fixed height, pinned to
            // the bottom edge by the bottom pivot.
            decayBackRect.sizeDelta = new Vector2(0f, decayBarHeight);

            RectTransform decayFillRect = decayFill.rectTransform;
            decayFillRect.anchorMin = Vector2.zero;
            decayFillRect.anchorMax = Vector2.one;
            decayFillRect.offsetMin = Vector2.zero;
            decayFillRect.offsetMax = Vector2.zero;
            // With this origin the filled part stays against the panel's aligned side and retreats
            // from the opposite end as the fill amount drops.
            decayFill.fillOrigin = multLeftAligned
                ? (int)Image.OriginHorizontal.Left
                : (int)Image.OriginHorizontal.Right;
        }

        /// <summary>
        /// Anchors and pivot share the corner, so anchoredPosition is the offset from the canvas
        /// corner to the panel's matching corner; e.g. TopRight with (-18, -74) puts the panel's
        /// top-right 18 units left of and 74 below the canvas's top-right.
        /// </summary>
        private static void ApplyPanelLayout(
            RectTransform root,
            HudAnchorCorner corner,
            Vector2 anchoredPosition,
            Vector2 size,
            out bool alignLeft)
        {
            GetCornerAnchor(corner, out Vector2 cornerAnchor, out Vector2 pivot, out alignLeft);
            root.anchorMin = cornerAnchor;
            root.anchorMax = cornerAnchor;
            root.pivot = pivot;

            root.anchoredPosition = anchoredPosition;
            root.sizeDelta = size;
        }

        private static void GetCornerAnchor(HudAnchorCorner corner, out Vector2 anchor, out Vector2 pivot, out bool alignLeft)
        {
            switch (corner)
            {
                case HudAnchorCorner.TopRight:
                    anchor = new Vector2(1f, 1f);
                    pivot = new Vector2(1f, 1f);
                    alignLeft = false;
                    break;
                case HudAnchorCorner.BottomLeft:
                    anchor = new Vector2(0f, 0f);
                    pivot = new Vector2(0f, 0f);
                    alignLeft = true;
                    break;
                case HudAnchorCorner.BottomRight:
                    anchor = new Vector2(1f, 0f);
                    pivot = new Vector2(1f, 0f);
                    alignLeft = false;
                    break;
                // Covers TopLeft and any value outside the named members.
                default:
                    anchor = new Vector2(0f, 1f);
                    pivot = new Vector2(0f, 1f);
                    alignLeft = true;
                    break;
            }
        }

        /// <summary>
        /// Assigns the inspector font only when one is set, otherwise the component keeps the font
        /// it was created with; raycastTarget is off so the text never catches pointer input.
        /// </summary>
        private void ConfigureText(TMP_Text text, float fontSizeValue, Color color, TextAlignmentOptions alignment)
        {
            if (font != null)
            {
                text.font = font;
            }
            text.fontSize = fontSizeValue;
            text.color = color;
            text.alignment = alignment;
            text.raycastTarget = false;
        }

        /// <summary>
        /// Builds a 1x1 RGBA32 texture without mipmaps, point-filtered, and wraps it in a sprite at
        /// 1 pixel per unit; each call allocates a new texture.
        /// </summary>
        private static Sprite CreateWhiteSprite()
        {
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Point;
            texture.SetPixel(0, 0, Color.white);
            texture.Apply(false, false);
            return Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
        }
    }
}

/*
 * Shows the two durable currency totals from MetaProgress as right-aligned labels on a
 * screen-space overlay canvas that is built at Start. Refresh reads both totals, caches them and
 * writes each label through Localization.Format. Three paths call Refresh: the MetaProgress change
 * events subscribed while the component is enabled, Start once the labels exist, and Update
 * whenever either total differs from its cached value. An event can arrive before Start, so
 * Refresh skips labels that are not built yet.
 */
using TMPro;
using TopDown.Loc;
using TopDown.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace TopDown.UI
{
    /// <summary>
    /// Durable-currency HUD (souls + crystals) in the top-right corner.
    /// </summary>
    public class MetaCurrencyHud : MonoBehaviour
    {
        [Header("Style")]
        [SerializeField] private TMP_FontAsset font;
        [SerializeField] private float fontSize = 16f;
        [SerializeField] private Color soulsColor = new Color(1f, 0.96f, 0.85f, 1f);
        [SerializeField] private Color crystalsColor = new Color(0.75f, 0.5f, 1f, 1f);

        [Header("Layout")]
        [Tooltip("Offset desde la esquina superior derecha (souls).")]
        [SerializeField] private Vector2 soulsPosition = new Vector2(-18f, -8f);
        [Tooltip("Offset desde la esquina superior derecha (crystals).")]
        [SerializeField] private Vector2 crystalsPosition = new Vector2(-18f, -28f);
        [SerializeField] private Vector2 size = new Vector2(260f, 22f);

        private TMP_Text soulsText;
        private TMP_Text crystalsText;
        /// <summary>
        /// int.MinValue marks the totals as not yet read, so any real total compares unequal until
        /// the first Refresh.
        /// </summary>
        private int lastSouls = int.MinValue;
        private int lastCrystals = int.MinValue;

        private void OnEnable()
        {
            // OnEnable runs before Start, so an event raised now calls Refresh while both labels
            // are still null.
            MetaProgress.SoulsChanged += Refresh;
            MetaProgress.CrystalsChanged += Refresh;
        }

        private void OnDisable()
        {
            MetaProgress.SoulsChanged -= Refresh;
            MetaProgress.CrystalsChanged -= Refresh;
        }

        private void Start()
        {
            BuildUi();
            // Runs once the labels exist, so they show the current totals without waiting for a
            // change.
            Refresh();
        }

        // Cheap safety net so a missed event never leaves the HUD stale.
        private void Update()
        {
            if (MetaProgress.Souls != lastSouls || MetaProgress.Crystals != lastCrystals)
            {
                Refresh();
            }
        }

        private void Refresh()
        {
            // The totals are cached before any text is written, so Update's comparison settles
            // even while the labels are missing.
            lastSouls = MetaProgress.Souls;
            lastCrystals = MetaProgress.Crystals;

            if (soulsText != null)
            {
                soulsText.text = Localization.Format("menu.souls", lastSouls);
            }

            if (crystalsText != null)
            {
                crystalsText.text = Localization.Format("menu.crystals", lastCrystals);
            }
        }

        private void BuildUi()
        {
            GameObject canvasObject = new GameObject(
                "Meta Currency HUD Canvas",
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(transform, false);

            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases with a higher sortingOrder draw on top, so this canvas covers
            // overlay canvases ordered below 50.
            canvas.sortingOrder = 50;

            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640f, 360f);
            // A value of 0.5 blends the width and height ratios. At 1920x1080 both ratios are 3,
            // so each unit of size and position becomes 3 pixels.
            scaler.matchWidthOrHeight = 0.5f;

            soulsText = CreateLabel(canvas.transform, "Souls", soulsColor, soulsPosition);
            crystalsText = CreateLabel(canvas.transform, "Crystals", crystalsColor, crystalsPosition);
        }

        private TMP_Text CreateLabel(Transform parent, string name, Color color, Vector2 anchoredPosition)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(parent, false);

            TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
            if (font != null)
            {
                text.font = font;
            }

            text.fontSize = fontSize;
            text.color = color;
            text.alignment = TextAlignmentOptions.Right;
            // The labels only display text and take no pointer hits.
            text.raycastTarget = false;

            RectTransform rect = text.rectTransform;
            // With the anchors and pivot all at the top-right corner, anchoredPosition offsets the
            // label's top-right corner from the screen's. Negative x moves the label left and
            // negative y moves it down.
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = anchoredPosition;
            rect.sizeDelta = size;

            return text;
        }
    }
}

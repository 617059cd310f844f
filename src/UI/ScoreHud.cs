/*
 * Shows the current score as localized text in a screen-overlay canvas it builds under its own
 * object at Start. Score events and a per-frame comparison against the last shown value both lead
 * to Refresh, so a change made without raising the event still appears within a frame. Refresh
 * does nothing until Start has built the label.
 */
using TMPro;
using TopDown.Loc;
using TopDown.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace TopDown.UI
{
    /// <summary>
    /// Persistent in-game score counter pinned to the top-right corner of the screen. Subscribes to
    /// <see cref="ScoreTracker.ScoreChanged"/> for instant updates while polling once a frame as a
    /// safety net in case anything else mutates the score directly. Builds its own Canvas so no
    /// prefab wiring is required.
    /// </summary>
    public class ScoreHud : MonoBehaviour
    {
        [Header("Style")]
        [SerializeField] private TMP_FontAsset font;
        [SerializeField] private Color color = new Color(1f, 0.96f, 0.85f, 1f);
        [SerializeField] private float fontSize = 18f;

        [Header("Layout")]
        [Tooltip("Offset from the top-right corner of the screen. Souls counter sits top-right too; place this just below it.")]
        [SerializeField] private Vector2 position = new Vector2(-18f, -48f);
        [SerializeField] private Vector2 size = new Vector2(260f, 26f);

        private TMP_Text _text;
        /// <summary>
        /// Starts at -1 so that a score of 0 still differs from it; Refresh updates it only once
        /// the label exists.
        /// </summary>
        private int _lastScore = -1;

        private void OnEnable()
        {
            // OnEnable runs before Start, so events that arrive before the label exists are
            // dropped by Refresh; Start's initial Refresh and the per-frame poll cover them.
            ScoreTracker.ScoreChanged += OnScoreChanged;
        }

        private void OnDisable()
        {
            // Unsubscribing keeps the static event from calling into a disabled or destroyed
            // component.
            ScoreTracker.ScoreChanged -= OnScoreChanged;
        }

        private void Start()
        {
            BuildUi();
            Refresh(ScoreTracker.Instance != null ? ScoreTracker.Instance.Score : 0);
        }

        private void Update()
        {
            // With no tracker instance, the score reads 0.
            int score = ScoreTracker.Instance != null ? ScoreTracker.Instance.Score : 0;
            if (score != _lastScore)
            {
                Refresh(score);
            }
        }

        private void OnScoreChanged(int newScore) => Refresh(newScore);

        private void Refresh(int score)
        {
            if (_text == null)
            {
                return;
            }

            // Recorded first so the next poll treats this value as already shown.
            _lastScore = score;
            _text.text = Localization.Format("gameover.score", score);
        }

        private void BuildUi()
        {
            var canvasObject = new GameObject(
                "Score HUD Canvas",
                typeof(Canvas),
                typeof(CanvasScaler),
                typeof(GraphicRaycaster));
            // Parented to this object, so the canvas goes away along with this GameObject.
            canvasObject.transform.SetParent(transform, false);

            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases draw in sorting order, so this one appears above any overlay canvas
            // with a lower order.
            canvas.sortingOrder = 50;

            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            var textObject = new GameObject("ScoreLabel", typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(canvas.transform, false);

            _text = textObject.GetComponent<TextMeshProUGUI>();
            if (font != null)
            {
                _text.font = font;
            }

            _text.fontSize = fontSize;
            _text.color = color;
            _text.alignment = TextAlignmentOptions.Right;
            _text.raycastTarget = false;

            RectTransform rect = _text.rectTransform;
            // With a top-right anchor and pivot, the default offset (-18, -48) puts the label's
            // top-right corner 18 units left of and 48 below the screen's top-right corner, in
            // reference units.
            rect.anchorMin = new Vector2(1f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }
    }
}

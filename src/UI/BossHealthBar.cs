/*
 * Draws a boss health bar at the top center of the screen and keeps it in step with one
 * EnemyHealth. CreateRuntime builds the overlay canvas, translucent frame, fill strip and label,
 * copies its arguments into the new component and calls Bind. A bar placed by hand is bound
 * instead by OnEnable, from its serialized target. Bind subscribes to HealthChanged and Died, and
 * each health change calls Refresh, which rewrites the label and narrows the fill by moving its
 * right anchor. On death the whole root hierarchy is destroyed.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TopDown.Enemies;
using TopDown.Loc;
using TopDown.UI;

namespace TopDown.UI
{
    /// <summary>
    /// Barra de vida gráfica para el boss. Se puede instanciar y conectar en
    /// runtime con CreateRuntime, sin montar nada por inspector.
    /// </summary>
    public class BossHealthBar : MonoBehaviour
    {
        [SerializeField] private EnemyHealth targetHealth;
        /// <summary>
        /// Label prefix; with showHealthNumbers on, Refresh appends current and max health, e.g.
        /// "Ashen Ronin 80/120".
        /// </summary>
        [SerializeField] private string displayName = "Ashen Ronin";
        [SerializeField] private bool showHealthNumbers = true;

        // Campos de presentación; CreateRuntime los cablea al crearse por código.
        [SerializeField] private TMP_Text nameText;
        [SerializeField] private Image fillImage;
        /// <summary>
        /// Refresh sets this rect's anchorMax.x to the health fraction, which is what shortens the
        /// fill on screen.
        /// </summary>
        [SerializeField] private RectTransform fillRectTransform;

        /// <summary>
        /// Construye todo el HUD en runtime (canvas + barra + texto) y lo
        /// conecta al EnemyHealth.
        /// </summary>
        public static BossHealthBar CreateRuntime(EnemyHealth targetHealth, string displayName, TMP_FontAsset font, Color fillColor)
        {
            var canvasObject = new GameObject("Boss Health HUD", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Sizes below are in units of this 640x360 reference and scale with the screen,
            // weighing width and height equally.
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            var barObject = new GameObject("Boss Bar", typeof(RectTransform), typeof(Image), typeof(BossHealthBar));
            barObject.transform.SetParent(canvasObject.transform, false);
            var barRect = barObject.GetComponent<RectTransform>();
            barRect.anchorMin = new Vector2(0.5f, 1f);
            barRect.anchorMax = new Vector2(0.5f, 1f);
            barRect.pivot = new Vector2(0.5f, 1f);
            barRect.anchoredPosition = new Vector2(0f, -16f);
            barRect.sizeDelta = new Vector2(360f, 28f);
            barObject.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);

            var fillObject = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fillObject.transform.SetParent(barObject.transform, false);
            var fillRect = fillObject.GetComponent<RectTransform>();
            fillRect.anchorMin = new Vector2(0f, 0f);
            fillRect.anchorMax = new Vector2(1f, 1f);
            fillRect.pivot = new Vector2(0f, 0f);
            fillRect.anchoredPosition = new Vector2(4f, 4f);
            // Anchors span the frame; with a bottom-left pivot, offset (4,4) and size delta
            // (-8,-19), the fill is the frame width minus 8, by 28 - 19 = 9 units high, a strip
            // along the bottom. With anchorMax.x at 0.5 its width is 180 - 8 = 172.
            fillRect.sizeDelta = new Vector2(-8f, -19f);
            var fillImage = fillObject.GetComponent<Image>();
            fillImage.color = fillColor;
            fillImage.type = Image.Type.Simple;

            var nameObject = new GameObject("Name", typeof(RectTransform), typeof(TextMeshProUGUI));
            nameObject.transform.SetParent(barObject.transform, false);
            var nameRect = nameObject.GetComponent<RectTransform>();
            nameRect.anchorMin = new Vector2(0f, 0f);
            nameRect.anchorMax = new Vector2(1f, 1f);
            // Keeps the label in the top 15 units of the 28-unit frame, above the fill's band from
            // 4 to 13.
            nameRect.offsetMin = new Vector2(6f, 12f);
            nameRect.offsetMax = new Vector2(-6f, -1f);
            var nameText = nameObject.GetComponent<TextMeshProUGUI>();
            if (font != null)
            {
                nameText.font = font;
            }
            nameText.fontSize = 12f;
            nameText.alignment = TextAlignmentOptions.Center;
            nameText.color = Color.white;

            // Adding this component on creation already ran OnEnable with a null target, which
            // bound nothing; the fields are filled here and bound explicitly below.
            var bar = barObject.GetComponent<BossHealthBar>();
            bar.targetHealth = targetHealth;
            bar.displayName = displayName;
            bar.nameText = nameText;
            bar.fillImage = fillImage;
            bar.fillRectTransform = fillRect;
            bar.Bind(targetHealth);
            return bar;
        }

        private void OnEnable()
        {
            Bind(targetHealth);
        }

        private void OnDisable()
        {
            Unbind();
        }

        /// <summary>
        /// Unbind comes first so rebinding, even to the same target, never leaves a second handler;
        /// a null health leaves the bar unbound. Refresh runs at once so the bar shows the current
        /// value before any change event.
        /// </summary>
        private void Bind(EnemyHealth health)
        {
            Unbind();
            targetHealth = health;
            if (targetHealth == null)
            {
                return;
            }

            targetHealth.HealthChanged += OnHealthChanged;
            targetHealth.Died += OnDied;
            Refresh();
        }

        /// <summary>
        /// Reads targetHealth as it stands, so it must run before that field is replaced, as Bind
        /// does.
        /// </summary>
        private void Unbind()
        {
            if (targetHealth == null)
            {
                return;
            }

            targetHealth.HealthChanged -= OnHealthChanged;
            targetHealth.Died -= OnDied;
        }

        private void OnHealthChanged(EnemyHealth _, int __, int ___)
        {
            Refresh();
        }

        private void OnDied(EnemyHealth _)
        {
            // For a bar from CreateRuntime the root is the HUD canvas, so frame, fill and label go
            // together.
            Destroy(transform.root.gameObject);
        }

        /// <summary>
        /// Each of label, fill image and fill rect is optional and skipped when missing.
        /// </summary>
        private void Refresh()
        {
            if (targetHealth == null)
            {
                return;
            }

            if (nameText != null)
            {
                nameText.text = showHealthNumbers
                    ? $"{displayName} {targetHealth.CurrentHealth}/{targetHealth.MaxHealth}"
                    : displayName;
            }

            if (fillImage != null)
            {
                fillImage.fillAmount = targetHealth.NormalizedHealth;
            }

            if (fillRectTransform != null)
            {
                var anchorMax = fillRectTransform.anchorMax;
                anchorMax.x = targetHealth.NormalizedHealth;
                fillRectTransform.anchorMax = anchorMax;
            }
        }
    }
}

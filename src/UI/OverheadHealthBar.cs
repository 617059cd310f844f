/*
 * Draws a world-space health bar above a character, fed either by EnemyHealth events (preferred
 * when present) or by OneHitHealth lives. The change handlers turn current/max into a 0–1
 * fraction, and UpdateVisual turns that fraction into the fill's width and colour. Each frame,
 * LateUpdate pins the bar's position, re-evaluates visibility and copies the body renderer's
 * sorting. A static list of enabled bars lets SetGloballyEnabled toggle every bar at once. Every
 * bar shares two static 1×1 white sprites, which are created on first use and tinted through the
 * renderer colour.
 */
using System.Collections.Generic;
using TopDown.Enemies;
using TopDown.Core;
using UnityEngine;

namespace TopDown.UI
{
    /// <summary>
    /// World-space bar drawn above its owner. Works for both the player (OneHitHealth)
    /// and enemies (EnemyHealth); sprites and sorting are generated/derived at runtime.
    /// </summary>
    public class OverheadHealthBar : MonoBehaviour
    {
        private static bool globallyEnabled = true;
        /// <summary>
        /// Holds the enabled bars only. OnEnable adds a bar without duplicates, and OnDisable
        /// removes it.
        /// </summary>
        private static readonly List<OverheadHealthBar> instances = new List<OverheadHealthBar>();

        public static bool GloballyEnabled
        {
            get { return globallyEnabled; }
        }

        // Switch shared by every bar in the game.
        public static void SetGloballyEnabled(bool enabled)
        {
            if (globallyEnabled == enabled)
            {
                return;
            }

            globallyEnabled = enabled;

            // The loop runs backwards so that RemoveAt does not skip the next entry. A destroyed
            // Unity object compares equal to null and is dropped here.
            for (int index = instances.Count - 1; index >= 0; index--)
            {
                OverheadHealthBar bar = instances[index];
                if (bar == null)
                {
                    instances.RemoveAt(index);
                    continue;
                }

                bar.UpdateVisibility();
            }
        }

        [Header("Layout")]
        [Tooltip("Offset from the character pivot to the center of the bar.")]
        [SerializeField] private Vector2 offset = new Vector2(0f, 1.05f);
        [Tooltip("Bar size in world units (width x height).")]
        [SerializeField] private Vector2 barSize = new Vector2(0.7f, 0.09f);
        [Tooltip("Border around the fill, in world units.")]
        [SerializeField] private float borderThickness = 0.03f;

        [Header("Colors")]
        [SerializeField] private Color backgroundColor = new Color(0.05f, 0.05f, 0.07f, 0.85f);
        [SerializeField] private Color fillColor = new Color(0.85f, 0.15f, 0.15f, 1f);
        [Tooltip("Fill color when health drops below the low threshold.")]
        [SerializeField] private Color lowFillColor = new Color(1f, 0.55f, 0.1f, 1f);
        [SerializeField, Range(0f, 1f)] private float lowHealthThreshold = 0.34f;

        [Header("Visibility")]
        [Tooltip("Seconds the bar stays visible after a change. 0 = stays visible while damaged.")]
        [SerializeField] private float autoHideSeconds;
        [Tooltip("Hide the bar while at full health.")]
        [SerializeField] private bool hideWhenFull = true;

        [Header("Sorting")]
        [Tooltip("Renderer whose sorting the bar follows (auto-found when empty).")]
        [SerializeField] private SpriteRenderer bodyRenderer;
        [Tooltip("Sorting steps above the body so the bar draws over the character and nearby foliage.")]
        [SerializeField] private int sortingOrderBonus = 30;

        private static Sprite centerSprite;
        private static Sprite leftPivotSprite;

        private Transform barRoot;
        private SpriteRenderer backgroundRenderer;
        private SpriteRenderer fillRenderer;
        private EnemyHealth enemyHealth;
        private OneHitHealth oneHitHealth;
        private float currentFraction = 1f;
        /// <summary>
        /// Negative infinity makes the time since the last change infinite. With a positive
        /// autoHideSeconds, the bar therefore stays hidden until the first change event.
        /// </summary>
        private float lastChangeTime = float.NegativeInfinity;

        private void Awake()
        {
            // A bar follows one source only. OneHitHealth is looked up only when no EnemyHealth is
            // found, and bodyRenderer is searched for only on this same GameObject.
            TryGetComponent(out enemyHealth);
            if (enemyHealth == null)
            {
                TryGetComponent(out oneHitHealth);
            }

            if (bodyRenderer == null)
            {
                TryGetComponent(out bodyRenderer);
            }

            BuildBar();
        }

        private void OnEnable()
        {
            if (!instances.Contains(this))
            {
                instances.Add(this);
            }

            if (enemyHealth != null)
            {
                enemyHealth.HealthChanged += OnEnemyHealthChanged;
                enemyHealth.Died += OnEnemyDied;
            }

            if (oneHitHealth != null)
            {
                oneHitHealth.LivesChanged += OnLivesChanged;
            }

            // Events raised while the bar was disabled were missed, so the fraction is re-read
            // from the source here.
            RefreshFraction();
            UpdateVisual();
        }

        private void OnDisable()
        {
            instances.Remove(this);

            if (enemyHealth != null)
            {
                enemyHealth.HealthChanged -= OnEnemyHealthChanged;
                enemyHealth.Died -= OnEnemyDied;
            }

            if (oneHitHealth != null)
            {
                oneHitHealth.LivesChanged -= OnLivesChanged;
            }
        }

        private void LateUpdate()
        {
            if (barRoot == null)
            {
                return;
            }

            // Lock the bar so it never inherits rotation/flip from the owner.
            barRoot.localPosition = offset;
            // No event fires when the auto-hide time runs out, so visibility has to be re-checked
            // every frame.
            UpdateVisibility();
            UpdateSorting();
        }

        private void OnEnemyHealthChanged(EnemyHealth _, int current, int max)
        {
            // With current 3 and max 10 the fraction is 0.3, which is at or below the default 0.34
            // threshold, so the low colour is used. A max of 0 yields an empty bar instead of a
            // division by zero.
            currentFraction = max > 0 ? Mathf.Clamp01((float)current / max) : 0f;
            lastChangeTime = Time.time;
            UpdateVisual();
        }

        private void OnEnemyDied(EnemyHealth _)
        {
            // lastChangeTime is not updated here, so death does not restart the auto-hide timer.
            currentFraction = 0f;
            UpdateVisual();
        }

        private void OnLivesChanged(OneHitHealth _, int current, int max)
        {
            currentFraction = max > 0 ? Mathf.Clamp01((float)current / max) : 0f;
            lastChangeTime = Time.time;
            UpdateVisual();
        }

        private void RefreshFraction()
        {
            if (enemyHealth != null)
            {
                currentFraction = enemyHealth.NormalizedHealth;
                return;
            }

            if (oneHitHealth != null)
            {
                currentFraction = oneHitHealth.MaxLives > 0
                    ? Mathf.Clamp01((float)oneHitHealth.CurrentLives / oneHitHealth.MaxLives)
                    : 0f;
            }
        }

        private void BuildBar()
        {
            EnsureSprites();

            barRoot = new GameObject("Overhead Health Bar").transform;
            barRoot.SetParent(transform, false);
            barRoot.localPosition = offset;

            GameObject backgroundObject = new GameObject("Background");
            backgroundObject.transform.SetParent(barRoot, false);
            backgroundRenderer = backgroundObject.AddComponent<SpriteRenderer>();
            backgroundRenderer.sprite = centerSprite;
            backgroundRenderer.color = backgroundColor;
            // The sprite is one pixel at one pixel per unit, so its scale equals its size in the
            // owner's local units. With the defaults the background is 0.76 by 0.15, which leaves
            // a 0.03 border around the 0.7 by 0.09 fill.
            backgroundRenderer.transform.localScale = new Vector3(
                barSize.x + borderThickness * 2f,
                barSize.y + borderThickness * 2f,
                1f);

            GameObject fillObject = new GameObject("Fill");
            fillObject.transform.SetParent(barRoot, false);
            // Start at the left edge; the pivot sits at the local origin.
            fillObject.transform.localPosition = new Vector3(-barSize.x * 0.5f, 0f, 0f);
            fillRenderer = fillObject.AddComponent<SpriteRenderer>();
            fillRenderer.sprite = leftPivotSprite;
            fillRenderer.color = fillColor;
            fillRenderer.transform.localScale = new Vector3(barSize.x, barSize.y, 1f);
        }

        private void UpdateVisual()
        {
            if (fillRenderer == null)
            {
                return;
            }

            // A fraction of 0.5 gives a width of 0.35, so the fill covers the left half of the bar
            // and the right half shows the background.
            fillRenderer.transform.localScale = new Vector3(barSize.x * currentFraction, barSize.y, 1f);
            fillRenderer.color = currentFraction <= lowHealthThreshold ? lowFillColor : fillColor;
            UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            if (barRoot == null)
            {
                return;
            }

            bool shouldShow = globallyEnabled;

            if (shouldShow)
            {
                // The 0.999 tolerance lets a full bar count as full even if the division leaves a
                // tiny shortfall.
                shouldShow = !hideWhenFull || currentFraction < 0.999f;

                if (shouldShow && autoHideSeconds > 0f && Time.time - lastChangeTime > autoHideSeconds)
                {
                    shouldShow = false;
                }
            }

            // SetActive is called only when the state actually changes.
            if (barRoot.gameObject.activeSelf != shouldShow)
            {
                barRoot.gameObject.SetActive(shouldShow);
            }
        }

        private void UpdateSorting()
        {
            if (bodyRenderer == null || backgroundRenderer == null || fillRenderer == null)
            {
                return;
            }

            // Layer and order are copied every frame, so the bar follows any sorting changes made
            // to the body at runtime.
            backgroundRenderer.sortingLayerID = bodyRenderer.sortingLayerID;
            backgroundRenderer.sortingOrder = bodyRenderer.sortingOrder + sortingOrderBonus;
            fillRenderer.sortingLayerID = bodyRenderer.sortingLayerID;
            fillRenderer.sortingOrder = bodyRenderer.sortingOrder + sortingOrderBonus + 1;
        }

        private static void EnsureSprites()
        {
            // Both sprites are static, so the texture is created once and every bar shares it.
            if (centerSprite != null && leftPivotSprite != null)
            {
                return;
            }

            Texture2D pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            pixel.SetPixel(0, 0, Color.white);
            // Apply uploads the white pixel to the GPU. The bar colours come entirely from each
            // renderer's tint.
            pixel.Apply(false, false);

            centerSprite = Sprite.Create(pixel, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
            // This sprite uses the same pixel as centerSprite, but its pivot sits at the middle of
            // its left edge, and the fill scales from that pivot.
            leftPivotSprite = Sprite.Create(pixel, new Rect(0f, 0f, 1f, 1f), new Vector2(0f, 0.5f), 1f);
        }
    }
}

/*
 * Shows the player's remaining lives from a OneHitHealth component as text, a filled bar or both,
 * on a screen-space overlay canvas created in Start. Subscriptions to LivesChanged and Died are
 * held only while enabled, and each event calls Refresh, which works out the target fill and the
 * low-health colors. Update then moves the visible fill toward that target using unscaled time, so
 * the bar keeps animating when timeScale is 0. The canvas, sprite and texture made at runtime
 * belong to this component and are destroyed in OnDestroy.
 */
using TopDown.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TopDown.UI
{
	public class PlayerLivesHud : MonoBehaviour
	{
		/// <summary>
		/// Both places the bar first with a text line beneath it; HealthBar can still show numbers
		/// on the bar itself.
		/// </summary>
		public enum DisplayStyle
		{
			Numbers,
			HealthBar,
			Both
		}

		[SerializeField] private OneHitHealth health;
		[SerializeField] private DisplayStyle displayStyle;
		/// <summary>
		/// When false no canvas is built, livesText and fillImage stay null, and Refresh and Update
		/// only keep the fill values.
		/// </summary>
		[SerializeField] private bool createRuntimeHud = true;
		[SerializeField] private TMP_FontAsset font;
		[SerializeField] private string label = "HP";
		/// <summary>
		/// Offset from the top-left corner in 640x360 reference units; negative y moves down.
		/// </summary>
		[SerializeField] private Vector2 anchoredPosition = new Vector2(16f, -16f);
		[SerializeField] private Color textColor = Color.white;
		[SerializeField] private Color warningColor = new Color(1f, 0.35f, 0.25f, 1f);

		[Header("Health Bar")]
		[SerializeField] private Vector2 barSize = new Vector2(110f, 14f);
		[SerializeField] private Color barBackgroundColor = new Color(0.05f, 0.06f, 0.09f, 0.85f);
		[SerializeField] private Color barFillColor = new Color(0.85f, 0.2f, 0.22f, 1f);
		[SerializeField] private Color barLowFillColor = new Color(1f, 0.35f, 0.2f, 1f);
		/// <summary>
		/// Fraction of max lives at or below which the low colors apply; one life or fewer counts
		/// as low regardless.
		/// </summary>
		[SerializeField, Range(0f, 1f)] private float lowHealthThreshold = 0.34f;
		/// <summary>
		/// Fill units per second: at 8, going from full to empty takes 0.125 s.
		/// </summary>
		[SerializeField, Min(0.1f)] private float fillLerpSpeed = 8f;
		[SerializeField] private bool showNumbersOnBar = true;

		private TMP_Text livesText;
		private Image fillImage;
		private GameObject runtimeHudRoot;
		private Sprite generatedSprite;
		/// <summary>
		/// targetFill is where the bar should end up; displayedFill is what is drawn now and moves
		/// toward it in Update.
		/// </summary>
		private float targetFill = 1f;
		private float displayedFill = 1f;

		private bool UsesNumbers => displayStyle == DisplayStyle.Numbers || displayStyle == DisplayStyle.Both;
		private bool UsesBar => displayStyle == DisplayStyle.HealthBar || displayStyle == DisplayStyle.Both;

		private void Awake()
		{
			if (health == null)
			{
				// If no OneHitHealth is found, health stays null and the HUD never subscribes or
				// refreshes.
				TryGetComponent(out health);
			}
		}

		private void OnEnable()
		{
			// Awake has already resolved health by the time OnEnable runs, so the subscription
			// sees the fallback component.
			if (health != null)
			{
				health.LivesChanged += OnLivesChanged;
				health.Died += OnDied;
			}
		}

		private void Start()
		{
			if (createRuntimeHud)
			{
				CreateRuntimeHud();
			}

			// Snaps instead of animating, so the bar does not slide down from full when the player
			// starts below max lives.
			Refresh(true);
		}

		private void OnDisable()
		{
			if (health != null)
			{
				health.LivesChanged -= OnLivesChanged;
				health.Died -= OnDied;
			}
		}

		private void OnDestroy()
		{
			// The HUD canvas is created at the scene root, not under this object, so it has to be
			// destroyed explicitly.
			if (runtimeHudRoot != null)
			{
				Destroy(runtimeHudRoot);
			}

			if (generatedSprite != null)
			{
				// The sprite and its texture are separate objects created in GetSolidSprite, so
				// each one is destroyed.
				if (generatedSprite.texture != null)
				{
					Destroy(generatedSprite.texture);
				}

				Destroy(generatedSprite);
			}
		}

		private void Update()
		{
			if (fillImage == null)
			{
				return;
			}

			// MoveTowards moves at a fixed rate: from 1 to 0.5 at speed 8 takes 0.0625 s.
			displayedFill = Mathf.MoveTowards(displayedFill, targetFill, fillLerpSpeed * Time.unscaledDeltaTime);
			fillImage.fillAmount = displayedFill;
		}

		private void CreateRuntimeHud()
		{
			if (runtimeHudRoot != null)
			{
				return;
			}

			runtimeHudRoot = new GameObject("Player Lives HUD", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
			Canvas canvas = runtimeHudRoot.GetComponent<Canvas>();
			canvas.renderMode = RenderMode.ScreenSpaceOverlay;

			CanvasScaler scaler = runtimeHudRoot.GetComponent<CanvasScaler>();
			scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			scaler.referenceResolution = new Vector2(640f, 360f);
			scaler.matchWidthOrHeight = 0.5f;

			// livesText is assigned in only one place: inside CreateBar for HealthBar, or in
			// CreateNumbersText for Numbers and Both.
			if (UsesBar)
			{
				CreateBar(runtimeHudRoot.transform);
			}

			if (UsesNumbers)
			{
				CreateNumbersText(runtimeHudRoot.transform);
			}
		}

		private void CreateBar(Transform parent)
		{
			Image background = CreateImage("HP Background", parent, barBackgroundColor);
			RectTransform backgroundRect = background.rectTransform;
			backgroundRect.anchorMin = new Vector2(0f, 1f);
			backgroundRect.anchorMax = new Vector2(0f, 1f);
			backgroundRect.pivot = new Vector2(0f, 1f);
			backgroundRect.anchoredPosition = anchoredPosition;
			backgroundRect.sizeDelta = barSize;

			fillImage = CreateImage("HP Fill", background.transform, barFillColor);
			RectTransform fillRect = fillImage.rectTransform;
			fillRect.anchorMin = Vector2.zero;
			fillRect.anchorMax = Vector2.one;
			// The fill is inset 2 units on each side, so the background shows as a border.
			fillRect.pivot = new Vector2(0f, 0.5f);
			fillRect.offsetMin = new Vector2(2f, 2f);
			fillRect.offsetMax = new Vector2(-2f, -2f);

			// An Image only honors the Filled type when it has a sprite, which is why a generated
			// solid sprite is assigned.
			fillImage.sprite = GetSolidSprite();
			fillImage.type = Image.Type.Filled;
			fillImage.fillMethod = Image.FillMethod.Horizontal;
			fillImage.fillOrigin = (int)Image.OriginHorizontal.Left;
			fillImage.fillAmount = 1f;

			// Only in pure HealthBar style; in Both the separate text line already shows the
			// numbers.
			if (displayStyle == DisplayStyle.HealthBar && showNumbersOnBar)
			{
				GameObject numbersGo = new GameObject("HP Bar Text", typeof(RectTransform), typeof(TextMeshProUGUI));
				numbersGo.transform.SetParent(background.transform, false);

				RectTransform numbersRect = numbersGo.GetComponent<RectTransform>();
				numbersRect.anchorMin = Vector2.zero;
				numbersRect.anchorMax = Vector2.one;
				numbersRect.offsetMin = Vector2.zero;
				numbersRect.offsetMax = Vector2.zero;

				livesText = numbersGo.GetComponent<TextMeshProUGUI>();
				ConfigureText(livesText, 11f, TextAlignmentOptions.Center);
			}
		}

		private void CreateNumbersText(Transform parent)
		{
			GameObject go = new GameObject("Lives Text", typeof(RectTransform), typeof(TextMeshProUGUI));
			go.transform.SetParent(parent, false);

			RectTransform textRect = go.GetComponent<RectTransform>();
			textRect.anchorMin = new Vector2(0f, 1f);
			textRect.anchorMax = new Vector2(0f, 1f);
			textRect.pivot = new Vector2(0f, 1f);
			// In Both the text drops below the bar by its height plus 4: with barSize.y 14 that is
			// -18, so the default position becomes (16, -34).
			textRect.anchoredPosition = displayStyle == DisplayStyle.Both
				? anchoredPosition + new Vector2(0f, -(barSize.y + 4f))
				: anchoredPosition;
			textRect.sizeDelta = new Vector2(Mathf.Max(180f, barSize.x), displayStyle == DisplayStyle.Both ? 22f : 28f);

			livesText = go.GetComponent<TextMeshProUGUI>();
			ConfigureText(livesText, displayStyle == DisplayStyle.Both ? 14f : 16f, TextAlignmentOptions.Left);
		}

		private void ConfigureText(TMP_Text text, float fontSize, TextAlignmentOptions alignment)
		{
			if (font != null)
			{
				text.font = font;
			}

			text.fontSize = fontSize;
			text.alignment = alignment;
			text.color = textColor;
			text.raycastTarget = false;
			text.textWrappingMode = TextWrappingModes.NoWrap;
		}

		private Image CreateImage(string objectName, Transform parent, Color color)
		{
			GameObject go = new GameObject(objectName, typeof(RectTransform), typeof(Image));
			go.transform.SetParent(parent, false);
			Image image = go.GetComponent<Image>();
			image.color = color;
			image.raycastTarget = false;
			return image;
		}

		private Sprite GetSolidSprite()
		{
			if (generatedSprite != null)
			{
				return generatedSprite;
			}

			Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, false)
			{
				wrapMode = TextureWrapMode.Clamp,
				name = "HP Fill Solid"
			};

			// All 16 pixels of the 4x4 texture are opaque white, so the Image color alone decides
			// the fill's shade.
			Color32[] pixels = new Color32[16];
			for (int i = 0; i < pixels.Length; i++)
			{
				pixels[i] = new Color32(255, 255, 255, 255);
			}

			tex.SetPixels32(pixels);
			tex.Apply();

			generatedSprite = Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
			return generatedSprite;
		}

		/// <summary>
		/// The event arguments are ignored; Refresh reads the current values from health.
		/// </summary>
		private void OnLivesChanged(OneHitHealth _, int currentLives, int maxLives)
		{
			Refresh(false);
		}

		private void OnDied(OneHitHealth _)
		{
			Refresh(false);
		}

		private void Refresh(bool snapFill)
		{
			if (health == null)
			{
				return;
			}

			// Max of 1 keeps the division below from hitting zero; clamping keeps out-of-range
			// lives from overfilling the bar.
			int maxLives = Mathf.Max(1, health.MaxLives);
			int clampedLives = Mathf.Clamp(health.CurrentLives, 0, maxLives);
			float fill = Mathf.Clamp01(clampedLives / (float)maxLives);
			// With 3 max lives and 1 left, fill is 0.333, which is low by either rule; with 10
			// max, 3 left (0.3) is low and 4 left (0.4) is not.
			bool isLowHealth = fill <= lowHealthThreshold || clampedLives <= 1;

			targetFill = fill;
			// Only the initial call snaps; event-driven refreshes move the target and let Update
			// animate the change.
			if (snapFill)
			{
				displayedFill = fill;
				if (fillImage != null)
				{
					fillImage.fillAmount = fill;
				}
			}

			if (fillImage != null)
			{
				fillImage.color = isLowHealth ? barLowFillColor : barFillColor;
			}

			if (livesText == null)
			{
				return;
			}

			// Text on the bar leaves out the label to fit; the other styles read like "HP: 2/3".
			livesText.text = displayStyle == DisplayStyle.HealthBar
				? $"{clampedLives}/{maxLives}"
				: $"{label}: {clampedLives}/{maxLives}";
			livesText.color = isLowHealth ? warningColor : textColor;
		}
	}
}

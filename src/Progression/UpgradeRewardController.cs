/*
 * Queues upgrade rewards from wave-clear and level-up events, then runs them one at a time as a
 * coroutine that freezes time, rolls weighted cards, builds an overlay canvas and waits for a
 * choice. The chosen card is applied to PlayerUpgrades and counted in a per-type stack table,
 * which later rolls read for stack caps and synergy gates. Only one reward shows at a time;
 * pendingRewards holds the rest, and each finished reward starts the next. Disabling the component
 * mid-choice tears the UI down, unfreezes time and re-queues that reward for the next OnEnable.
 */
using System.Collections;
using System.Collections.Generic;
using TopDown.Core;
using TopDown.Loc;
using TopDown.Spawning;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TopDown.Progression
{
    /// <summary>
    /// Drives the Risk-of-Rain-style upgrade rewards: when a wave is cleared (and/or the player
    /// levels up), it freezes the game, rolls a few weighted upgrades that still make sense for the
    /// current build, shows them as selectable cards (A/D + Space, gamepad, or mouse) and applies the
    /// chosen one to PlayerUpgrades. Cards with requiredStacks weave in synergies/evolutions.
    /// Add this component to any always-alive GameObject (e.g. the WaveSpawner object).
    /// </summary>
    public class UpgradeRewardController : MonoBehaviour
    {
        /// <summary>
        /// Serializable so the pool can be edited in the Inspector; the getters clamp weight to at
        /// least 0, maxStacks to at least 1 and requiredStacks to at least 0, whatever was
        /// serialized.
        /// </summary>
        [System.Serializable]
        public class UpgradeDefinition
        {
            [SerializeField] private string title = "Mejora";
            [SerializeField, TextArea] private string description = "";
            [SerializeField] private UpgradeType type = UpgradeType.MoveSpeed;
            [SerializeField] private float magnitude = 1f;
            [SerializeField, Min(0f)] private float weight = 1f;
            [SerializeField, Min(1f)] private int maxStacks = 3;
            [SerializeField] private Color accentColor = new Color(0.45f, 0.75f, 1f, 1f);

            [Header("Synergy Gate (optional)")]
            [Tooltip("Only offer this card once the player has taken the required card enough times. Leave requiredStacks at 0 for no prerequisite.")]
            [SerializeField] private UpgradeType requiredType = UpgradeType.MoveSpeed;
            /// <summary>
            /// Zero disables the gate; for example 2 with requiredType ParryWindow hides the card
            /// until ParryWindow has been picked twice through this controller.
            /// </summary>
            [SerializeField, Min(0)] private int requiredStacks;
            [Tooltip("Evolution cards get an EVO tag on their title and a stronger visual accent.")]
            [SerializeField] private bool isEvolution;

            public UpgradeDefinition() { }

            public UpgradeDefinition(string title, string description, UpgradeType type, float magnitude, float weight, int maxStacks, Color accentColor)
            {
                this.title = title;
                this.description = description;
                this.type = type;
                this.magnitude = magnitude;
                this.weight = weight;
                this.maxStacks = maxStacks;
                this.accentColor = accentColor;
            }

            public string Title => title;
            public string Description => description;
            public UpgradeType Type => type;
            public float Magnitude => magnitude;
            public float Weight => Mathf.Max(0f, weight);
            public int MaxStacks => Mathf.Max(1, maxStacks);
            public Color AccentColor => accentColor;
            public UpgradeType RequiredType => requiredType;
            public int RequiredStacks => Mathf.Max(0, requiredStacks);
            public bool IsEvolution => isEvolution;

            /// <summary>
            /// Changes and returns this same instance so the call can chain onto a constructor, as
            /// BuildDefaultPool does; negative stacks become 0.
            /// </summary>
            public UpgradeDefinition WithGate(UpgradeType required, int stacks, bool evolution = false)
            {
                requiredType = required;
                requiredStacks = Mathf.Max(0, stacks);
                isEvolution = evolution;
                return this;
            }
        }

        [Header("References")]
        [SerializeField] private WaveSpawner waveSpawner;
        [SerializeField] private PlayerUpgrades playerUpgrades;
        [SerializeField] private OneHitHealth playerHealth;
        [SerializeField] private PlayerExperience playerExperience;

        [Header("Flow")]
        [SerializeField] private bool rewardOnWaveCleared = true;
        [SerializeField] private bool rewardOnLevelUp = true;
        /// <summary>
        /// The wave number must be a multiple of this; with 2, rewards come after waves 2, 4 and 6.
        /// </summary>
        [SerializeField, Min(1)] private int rewardEveryNWaves = 1;
        [SerializeField, Min(1)] private int choicesPerReward = 3;

        [Header("Card Pool")]
        [SerializeField] private List<UpgradeDefinition> upgradePool = new List<UpgradeDefinition>();

        [Header("UI Style")]
        [SerializeField] private TMPro.TMP_FontAsset font;
        [SerializeField] private Color titleColor = new Color(1f, 0.96f, 0.85f, 1f);
        [SerializeField] private Color cardBackgroundColor = new Color(0.08f, 0.09f, 0.13f, 0.96f);
        [SerializeField] private Color cardSelectedColor = new Color(0.16f, 0.2f, 0.3f, 1f);
        [SerializeField] private Color overlayColor = new Color(0f, 0f, 0f, 0.72f);

        /// <summary>
        /// Counts picks made through this controller per type; IsAvailable compares it to MaxStacks
        /// and RequiredStacks.
        /// </summary>
        private readonly Dictionary<UpgradeType, int> appliedStacks = new Dictionary<UpgradeType, int>();
        private readonly List<UpgradeDefinition> rolledOptions = new List<UpgradeDefinition>();
        private readonly List<CardView> cardViews = new List<CardView>();

        private Canvas canvas;
        private GameObject uiRoot;
        private Coroutine rewardRoutine;
        /// <summary>
        /// Rewards requested while one is already on screen; each is started in turn as the
        /// previous one finishes.
        /// </summary>
        private int pendingRewards;
        private int selectedIndex;
        /// <summary>
        /// -1 means no choice yet; the wait loop in RewardRoutine ends as soon as input sets it.
        /// </summary>
        private int confirmedIndex = -1;
        private float baseFixedDeltaTime = 0.02f;
        private bool isShowing;
        /// <summary>
        /// Unscaled time before which the left stick may not step the selection again.
        /// </summary>
        private float stickReArmTime;
        private Vector2 lastMousePosition;

        public bool IsShowing => isShowing;

        private void Awake()
        {
            // Captured here so that ending a reward can put the physics step back to its value at
            // Awake.
            baseFixedDeltaTime = Time.fixedDeltaTime;

            // An empty Inspector pool falls back to the built-in cards.
            if (upgradePool == null || upgradePool.Count == 0)
            {
                BuildDefaultPool();
            }
        }

        private void OnEnable()
        {
            // Fills in missing references first, because the events subscribed below come from
            // them.
            EnsureReferences();

            if (waveSpawner != null)
            {
                waveSpawner.WaveCleared += OnWaveCleared;
            }

            if (playerExperience != null)
            {
                playerExperience.LeveledUp += OnLeveledUp;
            }

            // A reward that OnDisable took off the screen is offered again.
            TryStartNextReward();
        }

        private void OnDisable()
        {
            if (waveSpawner != null)
            {
                waveSpawner.WaveCleared -= OnWaveCleared;
            }

            if (playerExperience != null)
            {
                playerExperience.LeveledUp -= OnLeveledUp;
            }

            // Disabling the component alone leaves its coroutines running, so the routine is stopped
            // here and its own cleanup never runs. The UI and time scale have to be restored here,
            // or the game would stay frozen. The reward goes back in the queue for OnEnable.
            if (isShowing)
            {
                StopCoroutine(rewardRoutine);
                Teardown();
                Time.timeScale = 1f;
                Time.fixedDeltaTime = baseFixedDeltaTime;
                isShowing = false;
                rewardRoutine = null;
                pendingRewards++;
            }
        }

        /// <summary>
        /// Fills only null references: the spawner by scene search and the player components from
        /// the object tagged Player; with no such object they stay null.
        /// </summary>
        private void EnsureReferences()
        {
            if (waveSpawner == null)
            {
                waveSpawner = FindAnyObjectByType<WaveSpawner>();
            }

            if (playerUpgrades == null || playerHealth == null || playerExperience == null)
            {
                GameObject player = GameObject.FindGameObjectWithTag("Player");
                if (player != null)
                {
                    if (playerUpgrades == null)
                    {
                        playerUpgrades = player.GetComponent<PlayerUpgrades>();
                    }
                    if (playerHealth == null)
                    {
                        playerHealth = player.GetComponent<OneHitHealth>();
                    }
                    if (playerExperience == null)
                    {
                        playerExperience = player.GetComponent<PlayerExperience>();
                    }
                }
            }
        }

        private void OnWaveCleared(int wave)
        {
            if (!rewardOnWaveCleared)
            {
                return;
            }

            // With N = 3, wave 6 gives 6 % 3 = 0 and rewards, while wave 7 gives 1 and is skipped.
            if (wave % Mathf.Max(1, rewardEveryNWaves) != 0)
            {
                return;
            }

            RequestReward();
        }

        private void OnLeveledUp(PlayerExperience playerExperience, int newLevel)
        {
            if (!rewardOnLevelUp)
            {
                return;
            }

            RequestReward();
        }

        private void RequestReward()
        {
            EnsureReferences();
            // Without PlayerUpgrades a choice could not be applied, so no reward is queued.
            if (playerUpgrades == null)
            {
                return;
            }

            pendingRewards++;
            TryStartNextReward();
        }

        private void TryStartNextReward()
        {
            // Keeps rewards to one at a time; the finished routine calls this again to take the
            // next one from the queue.
            if (isShowing || pendingRewards <= 0)
            {
                return;
            }

            pendingRewards--;
            // StartCoroutine runs the routine up to its first yield before it returns, so
            // isShowing is already true when rewardRoutine is assigned.
            rewardRoutine = StartCoroutine(RewardRoutine());
        }

        private IEnumerator RewardRoutine()
        {
            isShowing = true;
            RollOptions();

            // With no available card, the request is used up without freezing time or building any
            // UI.
            if (rolledOptions.Count == 0)
            {
                isShowing = false;
                yield break;
            }

            Time.timeScale = 0f;
            BuildUi();

            selectedIndex = 0;
            confirmedIndex = -1;
            stickReArmTime = 0f;

            while (confirmedIndex < 0)
            {
                // Re-zeroes the time scale each frame in case other code changes it while the
                // cards are up.
                if (Time.timeScale != 0f)
                {
                    Time.timeScale = 0f;
                }

                HandleSelectionInput();
                RefreshCardVisuals();
                // Yielding null resumes on the next frame even at time scale 0, so input is still
                // polled while the game is frozen.
                yield return null;
            }

            UpgradeDefinition chosen = rolledOptions[Mathf.Clamp(confirmedIndex, 0, rolledOptions.Count - 1)];
            playerUpgrades.Apply(chosen.Type, chosen.Magnitude);
            // Counted only after applying, so the next roll's caps and gates already see this
            // pick.
            appliedStacks[chosen.Type] = GetStacks(chosen.Type) + 1;

            Teardown();
            Time.timeScale = 1f;
            Time.fixedDeltaTime = baseFixedDeltaTime;
            isShowing = false;
            rewardRoutine = null;

            // A queued reward starts within this same call, and if it has cards it sets the time
            // scale back to 0 before any further frame runs.
            TryStartNextReward();
        }

        private int GetStacks(UpgradeType type)
        {
            return appliedStacks.TryGetValue(type, out int stacks) ? stacks : 0;
        }

        /// <summary>
        /// A card is offered only below its stack cap and past its gate; Heal also needs missing
        /// lives, and with no health reference it is always allowed.
        /// </summary>
        private bool IsAvailable(UpgradeDefinition definition)
        {
            if (GetStacks(definition.Type) >= definition.MaxStacks)
            {
                return false;
            }

            if (definition.RequiredStacks > 0 &&
                GetStacks(definition.RequiredType) < definition.RequiredStacks)
            {
                return false;
            }

            // Don't offer a Heal card when the player is already at max lives.
            if (definition.Type == UpgradeType.Heal && playerHealth != null && playerHealth.CurrentLives >= playerHealth.MaxLives)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Weighted sampling without repeats: with weights 1, 0.9 and 1 the total is 2.9, and a
        /// roll of 1.5 passes 1 and stops at 1.9, picking the second card; the total then drops to
        /// 2.0 for the next pick.
        /// </summary>
        private void RollOptions()
        {
            rolledOptions.Clear();

            List<UpgradeDefinition> candidates = new List<UpgradeDefinition>();
            float totalWeight = 0f;
            foreach (UpgradeDefinition definition in upgradePool)
            {
                if (definition == null || definition.Weight <= 0f || !IsAvailable(definition))
                {
                    continue;
                }

                candidates.Add(definition);
                totalWeight += definition.Weight;
            }

            // Fewer candidates than choicesPerReward gives fewer cards, and zero candidates gives
            // an empty roll.
            int target = Mathf.Min(choicesPerReward, candidates.Count);
            for (int i = 0; i < target; i++)
            {
                float roll = Random.Range(0f, totalWeight);
                float runningWeight = 0f;
                for (int c = 0; c < candidates.Count; c++)
                {
                    runningWeight += candidates[c].Weight;
                    // The last-candidate check still picks a card when float rounding leaves the
                    // roll just above the running sum.
                    if (roll <= runningWeight || c == candidates.Count - 1)
                    {
                        UpgradeDefinition picked = candidates[c];
                        rolledOptions.Add(picked);
                        // Removing the pick and its weight keeps totalWeight equal to the sum of
                        // the remaining candidates, so no card appears twice in one reward.
                        totalWeight -= picked.Weight;
                        candidates.RemoveAt(c);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads keyboard, gamepad and mouse each frame; left wins when left and right are both
        /// pressed, and confirm takes selectedIndex as it stands after this frame's moves.
        /// </summary>
        private void HandleSelectionInput()
        {
            int count = rolledOptions.Count;
            if (count == 0)
            {
                return;
            }

            bool left = false;
            bool right = false;
            bool confirm = false;

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                left |= keyboard.aKey.wasPressedThisFrame || keyboard.leftArrowKey.wasPressedThisFrame;
                right |= keyboard.dKey.wasPressedThisFrame || keyboard.rightArrowKey.wasPressedThisFrame;
                confirm |= keyboard.spaceKey.wasPressedThisFrame ||
                           keyboard.enterKey.wasPressedThisFrame ||
                           keyboard.numpadEnterKey.wasPressedThisFrame;
            }

            Gamepad gamepad = Gamepad.current;
            if (gamepad != null)
            {
                left |= gamepad.dpad.left.wasPressedThisFrame;
                right |= gamepad.dpad.right.wasPressedThisFrame;
                confirm |= gamepad.buttonNorth.wasPressedThisFrame;

                float stickX = gamepad.leftStick.ReadValue().x;
                // Uses unscaled time because scaled time is stopped; a held stick steps once every
                // 0.25 seconds, four times a second.
                if (Time.unscaledTime >= stickReArmTime && Mathf.Abs(stickX) > 0.5f)
                {
                    if (stickX < 0f) left = true;
                    else right = true;
                    stickReArmTime = Time.unscaledTime + 0.25f;
                }
            }

            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                Vector2 mousePos = mouse.position.ReadValue();
                // Only a moving or clicking pointer takes the selection, so one resting over a
                // card doesn't pull it back from the keys or stick every frame.
                bool pointerActive = mousePos != lastMousePosition || mouse.leftButton.wasPressedThisFrame;
                lastMousePosition = mousePos;
                for (int i = 0; i < cardViews.Count; i++)
                {
                    // A null camera matches the screen-space overlay canvas built in BuildUi.
                    if (pointerActive && cardViews[i].rect != null &&
                        RectTransformUtility.RectangleContainsScreenPoint(cardViews[i].rect, mousePos, null))
                    {
                        selectedIndex = i;
                        if (mouse.leftButton.wasPressedThisFrame)
                        {
                            confirm = true;
                        }
                    }
                }
            }

            if (left)
            {
                // Adding count before the modulo keeps the index non-negative: index 0 with 3
                // cards wraps to 2.
                selectedIndex = (selectedIndex - 1 + count) % count;
            }
            else if (right)
            {
                selectedIndex = (selectedIndex + 1) % count;
            }

            if (confirm)
            {
                confirmedIndex = selectedIndex;
            }
        }

        /// <summary>
        /// Tints the selected card and scales it up by 6%; the others get the plain background at
        /// normal scale.
        /// </summary>
        private void RefreshCardVisuals()
        {
            for (int i = 0; i < cardViews.Count; i++)
            {
                CardView view = cardViews[i];
                bool selected = i == selectedIndex;

                if (view.background != null)
                {
                    view.background.color = selected ? cardSelectedColor : cardBackgroundColor;
                }

                if (view.rect != null)
                {
                    view.rect.localScale = Vector3.one * (selected ? 1.06f : 1f);
                }
            }
        }

        /// <summary>
        /// Builds a fresh canvas for each reward; sorting order 1000 draws it over canvases with a
        /// lower order, and the 640x360 reference with match 0.5 scales by width and height
        /// equally.
        /// </summary>
        private void BuildUi()
        {
            uiRoot = new GameObject("Upgrade Reward UI", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvas = uiRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 1000;

            CanvasScaler scaler = uiRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            RectTransform overlay = CreateImage("Overlay", uiRoot.transform, overlayColor).rectTransform;
            overlay.anchorMin = Vector2.zero;
            overlay.anchorMax = Vector2.one;
            overlay.offsetMin = Vector2.zero;
            overlay.offsetMax = Vector2.zero;

            TMPro.TextMeshProUGUI title = CreateText("Title", uiRoot.transform, Loc.Localization.Get("reward.title"), 26f, titleColor, TMPro.TextAlignmentOptions.Center);
            RectTransform titleRect = title.rectTransform;
            titleRect.anchorMin = new Vector2(0.5f, 1f);
            titleRect.anchorMax = new Vector2(0.5f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.anchoredPosition = new Vector2(0f, -34f);
            titleRect.sizeDelta = new Vector2(560f, 44f);

            cardViews.Clear();
            const float cardWidth = 168f;
            const float cardHeight = 224f;
            const float cardSpacing = 22f;
            int count = rolledOptions.Count;
            // With 3 cards: 3 × 168 + 2 × 22 = 548 wide, startX = −274 + 84 = −190, so the centers
            // sit at −190, 0 and 190.
            float totalWidth = count * cardWidth + (count - 1) * cardSpacing;
            float startX = -totalWidth * 0.5f + cardWidth * 0.5f;

            for (int i = 0; i < count; i++)
            {
                UpgradeDefinition definition = rolledOptions[i];

                Image card = CreateImage("Card_" + i, uiRoot.transform, cardBackgroundColor);
                RectTransform cardRect = card.rectTransform;
                cardRect.anchorMin = new Vector2(0.5f, 0.5f);
                cardRect.anchorMax = new Vector2(0.5f, 0.5f);
                cardRect.pivot = new Vector2(0.5f, 0.5f);
                cardRect.sizeDelta = new Vector2(cardWidth, cardHeight);
                cardRect.anchoredPosition = new Vector2(startX + i * (cardWidth + cardSpacing), -6f);

                Image accent = CreateImage("Accent", cardRect, definition.AccentColor);
                RectTransform accentRect = accent.rectTransform;
                accentRect.anchorMin = new Vector2(0f, 1f);
                accentRect.anchorMax = new Vector2(1f, 1f);
                accentRect.pivot = new Vector2(0.5f, 1f);
                // Evolution cards get a thicker top strip, plus a bottom strip and badge below.
                accentRect.sizeDelta = new Vector2(0f, definition.IsEvolution ? 12f : 8f);
                accentRect.anchoredPosition = Vector2.zero;

                if (definition.IsEvolution)
                {
                    Image accentBottom = CreateImage("AccentBottom", cardRect, definition.AccentColor);
                    RectTransform bottomRect = accentBottom.rectTransform;
                    bottomRect.anchorMin = new Vector2(0f, 0f);
                    bottomRect.anchorMax = new Vector2(1f, 0f);
                    bottomRect.pivot = new Vector2(0.5f, 0f);
                    bottomRect.sizeDelta = new Vector2(0f, 12f);
                    bottomRect.anchoredPosition = Vector2.zero;

                    TMPro.TextMeshProUGUI evoBadge = CreateText("EvoBadge", cardRect, Loc.Localization.Has("card.evo") ? Loc.Localization.Get("card.evo") : "EVO", 11f, definition.AccentColor, TMPro.TextAlignmentOptions.Center);
                    RectTransform evoRect = evoBadge.rectTransform;
                    evoRect.anchorMin = new Vector2(0f, 0f);
                    evoRect.anchorMax = new Vector2(1f, 0f);
                    evoRect.pivot = new Vector2(0.5f, 0f);
                    evoRect.anchoredPosition = new Vector2(0f, 14f);
                    evoRect.sizeDelta = new Vector2(0f, 16f);
                }

                int ownedStacks = GetStacks(definition.Type);
                // Shows the level the pick would reach: with 2 stacks owned, the suffix is
                // formatted with 3.
                string levelSuffix = ownedStacks > 0 ? Loc.Localization.Format("card.level_suffix", ownedStacks + 1) : string.Empty;
                TMPro.TextMeshProUGUI cardTitle = CreateText("CardTitle", cardRect, LocalizedTitle(definition) + levelSuffix, 17f, definition.AccentColor, TMPro.TextAlignmentOptions.Center);
                RectTransform cardTitleRect = cardTitle.rectTransform;
                cardTitleRect.anchorMin = new Vector2(0f, 1f);
                cardTitleRect.anchorMax = new Vector2(1f, 1f);
                cardTitleRect.pivot = new Vector2(0.5f, 1f);
                cardTitleRect.anchoredPosition = new Vector2(0f, -22f);
                cardTitleRect.sizeDelta = new Vector2(-16f, 50f);

                TMPro.TextMeshProUGUI desc = CreateText("CardDesc", cardRect, LocalizedDescription(definition), 14f, Color.white, TMPro.TextAlignmentOptions.Center);
                RectTransform descRect = desc.rectTransform;
                descRect.anchorMin = new Vector2(0f, 0f);
                descRect.anchorMax = new Vector2(1f, 1f);
                descRect.pivot = new Vector2(0.5f, 0.5f);
                // The description fills the card between 16 units from the bottom and 74 from the
                // top, which leaves room for the title, with 12-unit side margins.
                descRect.offsetMin = new Vector2(12f, 16f);
                descRect.offsetMax = new Vector2(-12f, -74f);

                cardViews.Add(new CardView
                {
                    background = card,
                    rect = cardRect,
                    accent = definition.AccentColor
                });
            }

            TMPro.TextMeshProUGUI hint = CreateText("Hint", uiRoot.transform,
                Loc.Localization.Get("reward.hint"),
                13f, new Color(1f, 1f, 1f, 0.7f), TMPro.TextAlignmentOptions.Center);
            RectTransform hintRect = hint.rectTransform;
            hintRect.anchorMin = new Vector2(0.5f, 0f);
            hintRect.anchorMax = new Vector2(0.5f, 0f);
            hintRect.pivot = new Vector2(0.5f, 0f);
            hintRect.anchoredPosition = new Vector2(0f, 26f);
            hintRect.sizeDelta = new Vector2(600f, 28f);

            RefreshCardVisuals();
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame, but clearing the views and nulling uiRoot
        /// stops further use right away.
        /// </summary>
        private void Teardown()
        {
            cardViews.Clear();
            if (uiRoot != null)
            {
                Destroy(uiRoot);
                uiRoot = null;
            }
        }

        private Image CreateImage(string name, Transform parent, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.color = color;
            // Images don't take raycasts; mouse selection uses rectangle hit tests in
            // HandleSelectionInput instead of UI events.
            image.raycastTarget = false;
            return image;
        }

        private TMPro.TextMeshProUGUI CreateText(string name, Transform parent, string content, float size, Color color,
            TMPro.TextAlignmentOptions alignment)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            TMPro.TextMeshProUGUI text = go.GetComponent<TMPro.TextMeshProUGUI>();
            if (font != null)
            {
                text.font = font;
            }

            text.text = content;
            text.fontSize = size;
            text.color = color;
            text.alignment = alignment;
            text.enableWordWrapping = true;
            text.raycastTarget = false;
            return text;
        }

        // Title resolved from upgrade.<type>.title localization key, falling back to the definition's
        // title so the Inspector value still works if a key is missing.
        private static string LocalizedTitle(UpgradeDefinition definition)
        {
            // The key uses the enum name, for example upgrade.MoveSpeed.title.
            string key = "upgrade." + definition.Type + ".title";
            return Loc.Localization.Has(key) ? Loc.Localization.Get(key) : definition.Title;
        }

        // Description resolved from upgrade.<type>.desc. Magnitude-driven cards pass their numeric
        // magnitude as a format argument so the text always matches the card's value.
        internal static string LocalizedDescription(UpgradeDefinition definition)
        {
            string key = "upgrade." + definition.Type + ".desc";
            if (!Loc.Localization.Has(key))
            {
                return definition.Description;
            }

            // The format argument depends on the type: fractions become percents (0.12 gives 12),
            // seconds use invariant "0.##" (0.03 gives "0.03"), and counts round to at least 1
            // (0.4 gives 1); other types use the text unformatted.
            switch (definition.Type)
            {
                case UpgradeType.MoveSpeed:
                case UpgradeType.SoulMagnet:
                case UpgradeType.Determination:
                    return Loc.Localization.Format(key, Mathf.RoundToInt(definition.Magnitude * 100f));
                case UpgradeType.ParryWindow:
                case UpgradeType.DodgeWindow:
                case UpgradeType.DodgeCooldown:
                case UpgradeType.SlowMoMaster:
                    return Loc.Localization.Format(key, definition.Magnitude.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                case UpgradeType.CounterChain:
                case UpgradeType.ParryRiposte:
                    return Loc.Localization.Format(key, Mathf.Max(1, Mathf.RoundToInt(definition.Magnitude)));
                default:
                    return Loc.Localization.Get(key);
            }
        }

        private void BuildDefaultPool()
        {
            // Gates form a chain: CounterChain needs two DodgeWindow picks, and SlowMoMaster needs
            // one CounterChain, so it can show up only after three picks. Heal's cap of 99 leaves
            // it limited mainly by missing lives.
            upgradePool = new List<UpgradeDefinition>
            {
                new UpgradeDefinition("Vida Extra", "Aumenta tu vida maxima en 1 y curate.", UpgradeType.ExtraLife,
                    1f, 1f, 5, new Color(0.4f, 0.9f, 0.45f, 1f)),
                new UpgradeDefinition("Curacion", "Recupera 1 vida.", UpgradeType.Heal,
                    1f, 0.9f, 99, new Color(0.55f, 0.95f, 0.6f, 1f)),
                new UpgradeDefinition("Pies Ligeros", "+12% de velocidad de movimiento.", UpgradeType.MoveSpeed,
                    0.12f, 1f, 5, new Color(0.45f, 0.85f, 1f, 1f)),
                new UpgradeDefinition("Reflejos de Acero", "+0.03s de ventana de parry perfecto.", UpgradeType.ParryWindow,
                    0.03f, 1f, 4, new Color(0.5f, 0.7f, 1f, 1f)),
                new UpgradeDefinition("Premonicion", "+0.03s de ventana de esquiva perfecta (counter).", UpgradeType.DodgeWindow,
                    0.03f, 1f, 4, new Color(0.78f, 0.55f, 1f, 1f)),
                new UpgradeDefinition("Viento Veloz", "-0.08s de enfriamiento de esquiva.", UpgradeType.DodgeCooldown,
                    0.08f, 1f, 3, new Color(0.45f, 0.95f, 0.9f, 1f)),
                new UpgradeDefinition("Iman de Almas", "+60% de radio de recogida de almas.", UpgradeType.SoulMagnet,
                    0.6f, 1f, 3, new Color(0.55f, 1f, 0.8f, 1f)),
                new UpgradeDefinition("Determinacion", "Conservas el 50% del combo al ser golpeado.", UpgradeType.Determination,
                    0.5f, 0.8f, 1, new Color(1f, 0.85f, 0.3f, 1f)),
                new UpgradeDefinition("Suelo Ardiente", "Los counter kills dejan una zona en llamas que quema a los enemigos.", UpgradeType.CounterBurningGround,
                    1f, 0.9f, 1, new Color(1f, 0.45f, 0.15f, 1f)).WithGate(UpgradeType.DodgeWindow, 1),
                new UpgradeDefinition("Riposte", "El parry perfecto devuelve {0} de danio al atacante.", UpgradeType.ParryRiposte,
                    1f, 0.9f, 2, new Color(0.55f, 0.75f, 1f, 1f)).WithGate(UpgradeType.ParryWindow, 2),
                new UpgradeDefinition("Counter en Cadena", "Tu counter encadena a {0} enemigo extra.", UpgradeType.CounterChain,
                    1f, 0.85f, 2, new Color(1f, 0.6f, 0.9f, 1f)).WithGate(UpgradeType.DodgeWindow, 2, true),
                new UpgradeDefinition("Tiempo Bruja", "+{0}s de slow-mo al hacer un counter.", UpgradeType.SlowMoMaster,
                    0.12f, 0.8f, 2, new Color(0.8f, 0.5f, 1f, 1f)).WithGate(UpgradeType.CounterChain, 1, true),
            };
        }

        private class CardView
        {
            public Image background;
            public RectTransform rect;
            public Color accent;
        }
    }
}

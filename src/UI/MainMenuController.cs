/*
 * Builds a main menu at runtime on a screen-space overlay canvas and drives it every frame from
 * keyboard, gamepad and mouse. Start creates the canvas, title, currency counters, a button
 * container and a separate language button, then ShowMain fills a list of entries that
 * RebuildButtons lays out as a centered vertical stack. Each view swaps that list and shows or
 * hides one of three panels (leaderboard, controls rebind, shop), each created on first use and
 * then reused. Update hands input to the settings or shop panel while one is open and otherwise
 * runs the menu's own pointer and navigation handling. RefreshVisuals re-reads every label,
 * counter and color each frame, so a language change or currency event shows up without a rebuild.
 */
using System;
using System.Collections.Generic;
using TMPro;
using TopDown.Loc;
using TopDown.Progression;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TopDown.UI
{
    /// <summary>
    /// Needs an EventSystem-free setup: every image and text it creates has raycastTarget off, so
    /// clicks are resolved by its own rectangle tests in HandleMouse rather than by UI events.
    /// </summary>
    public class MainMenuController : MonoBehaviour
    {
        [Header("Title")]
        [Tooltip("Game title shown on the menu. Left untranslated by default (proper noun).")]
        [SerializeField] string gameTitle = "RONIN SURVIVORS";

        [Header("Scenes")]
        [SerializeField] string gameSceneName = "SampleScene";

        /// <summary>
        /// The palette is read when elements are created or refreshed. The background and currency
        /// colors are applied once in BuildUi. The button, selected, disabled and text colors are
        /// reapplied by RefreshVisuals every frame, so changing them takes effect at once.
        /// </summary>
        [SerializeField] Color backgroundColor = new Color(0.04f, 0.05f, 0.08f, 1f);
        [SerializeField] Color titleColor = new Color(1f, 0.96f, 0.85f, 1f);
        [SerializeField] Color accentColor = new Color(0.45f, 0.85f, 1f, 1f);
        [SerializeField] Color buttonColor = new Color(0.1f, 0.12f, 0.17f, 0.96f);
        [SerializeField] Color buttonSelectedColor = new Color(0.2f, 0.45f, 0.7f, 1f);
        [SerializeField] Color buttonDisabledColor = new Color(0.08f, 0.08f, 0.1f, 0.9f);
        [SerializeField] Color textColor = Color.white;

        [Header("Layout - Title")]
        [Tooltip("Title offset from the top-center of the screen (x right, y down is negative).")]
        [SerializeField] Vector2 titlePosition = new Vector2(0f, -50f);
        [SerializeField] Vector2 titleSize = new Vector2(560f, 70f);
        [SerializeField] float titleFontSize = 40f;

        [Header("Layout - Souls Counter")]
        [Tooltip("Souls counter offset from the top-right corner.")]
        [SerializeField] Vector2 soulsPosition = new Vector2(-18f, -16f);
        [SerializeField] float soulsFontSize = 18f;

        [Header("Layout - Buttons")]
        [Tooltip("Center of the button stack, offset from the screen center. Used for the Main view.")]
        [SerializeField] Vector2 buttonsCenter = new Vector2(0f, -10f);
        /// <summary>
        /// The height also sets the button step in RebuildButtons, floored at 1 so a zero height
        /// still spaces the stack.
        /// </summary>
        [SerializeField] Vector2 buttonSize = new Vector2(320f, 46f);
        [SerializeField] float buttonSpacing = 12f;
        [SerializeField] float buttonFontSize = 20f;
        [Tooltip("First entry sits at the top of the stack when enabled; otherwise at the bottom.")]
        [SerializeField] bool firstEntryOnTop = true;

        [Header("Layout - Language Button (separate, bottom-right)")]
        [Tooltip("Offset of the language button from the bottom-right corner (x left, y up).")]
        [SerializeField] Vector2 languageButtonOffset = new Vector2(-18f, 18f);
        [Tooltip("Size of the language button. Make Y larger so the localized label fits comfortably.")]
        [SerializeField] Vector2 languageButtonSize = new Vector2(220f, 56f);
        [SerializeField] float languageButtonFontSize = 18f;

        [Header("Leaderboard Panel")]
        [SerializeField] Vector2 leaderboardSize = new Vector2(560f, 320f);
        [SerializeField] Vector2 leaderboardPosition = new Vector2(0f, -10f);
        [Tooltip("Position of the 'HIGH SCORES' title inside the leaderboard panel, anchored at the panel's top-center. y is downward from the top edge (negative = down).")]
        [SerializeField] Vector2 leaderboardTitlePosition = new Vector2(0f, -8f);
        [Tooltip("Position of the RANK/NAME/SCORE column header row, anchored at the panel's top-center. y is downward from the top edge (negative = down).")]
        [SerializeField] Vector2 leaderboardHeaderRowPosition = new Vector2(0f, -40f);
        [Tooltip("Vertical offset of the body (the rows list) from the panel's top edge. Increase to push rows further down.")]
        [SerializeField] float leaderboardBodyTopOffset = 60f;
        [Tooltip("Column widths as fractions of the panel width. x=RANK, y=NAME, z=SCORE. They should sum to ~1.0.")]
        [SerializeField] Vector3 leaderboardColumnWidths = new Vector3(0.18f, 0.40f, 0.42f);
        [SerializeField] Color leaderboardRowColor = new Color(0.1f, 0.12f, 0.17f, 0.6f);
        [SerializeField] Color leaderboardHighlightColor = new Color(1f, 0.85f, 0.3f, 1f);

        [Header("Settings Panel")]
        [SerializeField] Vector2 settingsTitlePosition = new Vector2(0f, -12f);
        [SerializeField] Vector2 settingsTitleSize = new Vector2(560f, 40f);
        [SerializeField] float settingsTitleFontSize = 28f;
        [SerializeField] Vector2 settingsPanelSize = new Vector2(580f, 292f);
        [SerializeField] Vector2 settingsPanelPosition = new Vector2(0f, -34f);

        [Header("Shop Panel")]
        [SerializeField] Vector2 shopPanelSize = new Vector2(580f, 292f);
        [SerializeField] Vector2 shopPanelPosition = new Vector2(0f, -34f);
        [Tooltip("Offset de la carta preview respecto a la esquina superior derecha del panel shop.")]
        [SerializeField] Vector2 shopDetailCardPosition = new Vector2(0f, 0f);
        /// <summary>
        /// The Min attributes keep the shop rows and their font from being set below a legible size
        /// in the inspector.
        /// </summary>
        [SerializeField, Min(8f)] float shopRowHeight = 15f;
        [SerializeField, Min(6f)] float shopRowFontSize = 9f;
        [Tooltip("Color for owned/purchased items (industry standard: green).")]
        [SerializeField] Color shopOwnedColor = new Color(0.35f, 0.9f, 0.4f, 1f);
        [Tooltip("Cost color when the player can afford the item (gold).")]
        [SerializeField] Color shopAffordableColor = new Color(1f, 0.85f, 0.3f, 1f);
        [Tooltip("Cost color when the player cannot afford the item (red).")]
        [SerializeField] Color shopUnaffordableColor = new Color(1f, 0.3f, 0.25f, 1f);

        [Header("Style")]
        [SerializeField] TMP_FontAsset font;
        /// <summary>
        /// These references stay null until BuildUi runs in Start. RefreshVisuals null-checks the
        /// texts it touches for that reason.
        /// </summary>
        Canvas canvas;
        RectTransform buttonContainer;
        TMP_Text soulsText;
        TMP_Text crystalsText;
        TMP_Text headerText;
        /// <summary>
        /// Selects which panel Update routes input to and which header RefreshVisuals shows.
        /// </summary>
        View view = View.Main;
        /// <summary>
        /// Index into entries of the highlighted button. RebuildButtons resets it to 0 and Move
        /// keeps it in range by wrapping.
        /// </summary>
        int selectedIndex;
        /// <summary>
        /// Pointer position from the previous frame, compared in HandleMouse to tell a moving
        /// pointer from a resting one.
        /// </summary>
        Vector2 lastMousePosition;
        /// <summary>
        /// Countdown in unscaled seconds before a held direction may move the selection again. A
        /// value at or below zero means the next push moves at once.
        /// </summary>
        float navReArmTime;
        const float NavReArmDelay = 0.18f;
        /// <summary>
        /// A vertical reading must exceed this magnitude to count as a push, so a slightly tilted
        /// stick doesn't navigate.
        /// </summary>
        const float StickThreshold = 0.5f;

        /// <summary>
        /// Holds the buttons of the current view only. Each Show method clears it, so a view with
        /// no buttons (shop, settings) leaves it empty.
        /// </summary>
        readonly List<MenuEntry> entries = new List<MenuEntry>();

        /// <summary>
        /// The language button is kept out of entries so it never joins the stack's navigation or
        /// numbering. It is reached by a click or by the L key or right shoulder.
        /// </summary>
        MenuEntry languageEntry;
        RectTransform languageButtonRect;
        Image languageButtonBackground;
        TMP_Text languageButtonText;

        LeaderboardPanel leaderboardPanel;
        /// <summary>
        /// The size and position each panel was last built with. OnValidate compares them with the
        /// inspector values to decide when a panel must be rebuilt.
        /// </summary>
        Vector2 lastLeaderboardSize;
        Vector2 lastLeaderboardPosition;
        ControlsRebindPanel controlsPanel;
        Vector2 lastSettingsPanelSize;
        Vector2 lastSettingsPanelPosition;
        BossRushShopPanel rushShopPanel;
        Vector2 lastShopPanelSize;
        Vector2 lastShopPanelPosition;
        Vector2 lastShopDetailCardPosition;

        /// <summary>
        /// Both currency events go to one handler, since RefreshVisuals redraws souls and crystals
        /// together.
        /// </summary>
        void OnEnable()
        {
            MetaProgress.SoulsChanged += OnSoulsChanged;
            MetaProgress.CrystalsChanged += OnSoulsChanged;
        }

        void OnDisable()
        {
            MetaProgress.SoulsChanged -= OnSoulsChanged;
            MetaProgress.CrystalsChanged -= OnSoulsChanged;
            // Hides the controls panel when the menu is disabled, so it doesn't stay visible while
            // its input handling stops.
            controlsPanel?.SetActive(false);
        }

        /// <summary>
        /// Lets inspector edits during play mode show up live. Settings that a panel takes only at
        /// construction (size, position, card offset) force a destroy and rebuild. Settings with
        /// setters are pushed straight in.
        /// </summary>
        void OnValidate()
        {
            if (!Application.isPlaying)
            {
                // Outside play mode nothing has been built, and the Show methods would dereference
                // a null canvas.
                return;
            }

            // Relays out the current stack so button size, spacing and ordering edits apply
            // immediately. It is skipped while the stack is empty or the UI is unbuilt.
            if (buttonContainer != null && entries.Count > 0)
            {
                RebuildButtons();
            }

            if (leaderboardPanel != null)
            {
                leaderboardPanel.SetTitlePosition(leaderboardTitlePosition);
                leaderboardPanel.SetHeaderRowPosition(leaderboardHeaderRowPosition);
                leaderboardPanel.SetColumnWidths(leaderboardColumnWidths);
                if (lastLeaderboardSize != leaderboardSize || lastLeaderboardPosition != leaderboardPosition)
                {
                    // The panel is only re-created if it is the one on screen. Otherwise the next
                    // ShowLeaderboard builds it fresh with the new values.
                    leaderboardPanel.Destroy();
                    leaderboardPanel = null;
                    if (view == View.Scores)
                    {
                        ShowLeaderboard();
                    }
                }
            }

            if (controlsPanel != null)
            {
                if (lastSettingsPanelSize != settingsPanelSize ||
                    lastSettingsPanelPosition != settingsPanelPosition)
                {
                    controlsPanel.Destroy();
                    controlsPanel = null;
                    if (view == View.Settings)
                    {
                        ShowSettings();
                    }
                }
            }

            if (rushShopPanel != null)
            {
                if (lastShopPanelSize != shopPanelSize ||
                    lastShopPanelPosition != shopPanelPosition ||
                    lastShopDetailCardPosition != shopDetailCardPosition)
                {
                    rushShopPanel.Destroy();
                    rushShopPanel = null;
                    if (view == View.Shop)
                    {
                        ShowShop();
                    }
                }
            }
        }

        /// <summary>
        /// The order matters: ShowMain calls RebuildButtons, which needs the buttonContainer that
        /// BuildUi creates.
        /// </summary>
        void Start()
        {
            BuildUi();
            ShowMain();
        }

        void Update()
        {
            // While settings or shop is open, that panel owns all input. The menu's own mouse and
            // navigation handling is skipped, so Escape and clicks reach only the panel.
            // RefreshVisuals still runs so the header and counters stay current.
            if (view == View.Settings && controlsPanel != null)
            {
                controlsPanel.HandleMouse();
                controlsPanel.HandleInput();
                controlsPanel.Refresh();
                RefreshVisuals();
                return;
            }

            if (view == View.Shop && rushShopPanel != null)
            {
                rushShopPanel.HandleMouse();
                rushShopPanel.HandleInput();
                rushShopPanel.Refresh();
                RefreshVisuals();
                return;
            }

            HandleMouse();
            HandleNavigation();
            RefreshVisuals();
        }

        void BuildUi()
        {
            // The GraphicRaycaster is added with the canvas, but the menu does its own hit testing
            // on rectangles, since every graphic here has raycastTarget off.
            var canvasGo = new GameObject("Main Menu Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasGo.transform.SetParent(transform, false);

            canvas = canvasGo.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;

            var scaler = canvasGo.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Layout values are in units of a 640x360 reference. At 1920x1080 both axes give a
            // scale of 3. With a match of 0.5, Unity blends the width and height ratios
            // logarithmically, so at 1280x1080 the ratios 2 and 3 give about 2.45.
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            var bg = CreateImage("Background", canvas.transform, backgroundColor);
            Stretch(bg.rectTransform);

            // The title is anchored and pivoted at the top center, so titlePosition is measured
            // downward from the top edge. RefreshVisuals later swaps its text, size and position
            // when a detail view opens.
            headerText = CreateText("Title", canvas.transform, gameTitle, titleFontSize, titleColor, TextAlignmentOptions.Top);
            var titleRect = headerText.rectTransform;
            titleRect.anchorMin = new Vector2(0.5f, 1f);
            titleRect.anchorMax = new Vector2(0.5f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.anchoredPosition = titlePosition;
            titleRect.sizeDelta = titleSize;

            // Starts empty; RefreshVisuals fills in the formatted count on the first frame.
            soulsText = CreateText("Souls", canvas.transform, "", soulsFontSize, accentColor, TextAlignmentOptions.TopRight);
            var soulsRect = soulsText.rectTransform;
            soulsRect.anchorMin = new Vector2(1f, 1f);
            soulsRect.anchorMax = new Vector2(1f, 1f);
            soulsRect.pivot = new Vector2(1f, 1f);
            soulsRect.anchoredPosition = soulsPosition;
            soulsRect.sizeDelta = new Vector2(260f, 26f);

            crystalsText = CreateText("Crystals", canvas.transform, "", soulsFontSize, new Color(0.75f, 0.5f, 1f, 1f), TextAlignmentOptions.TopRight);
            var crystalsRect = crystalsText.rectTransform;
            crystalsRect.anchorMin = new Vector2(1f, 1f);
            crystalsRect.anchorMax = new Vector2(1f, 1f);
            crystalsRect.pivot = new Vector2(1f, 1f);
            // The crystals line sits 22 units below the souls line and follows soulsPosition, so
            // moving the souls counter moves both.
            crystalsRect.anchoredPosition = soulsPosition + new Vector2(0f, -22f);
            crystalsRect.sizeDelta = new Vector2(260f, 26f);

            var buttonsGo = new GameObject("Buttons", typeof(RectTransform));
            buttonsGo.transform.SetParent(canvas.transform, false);
            buttonContainer = buttonsGo.GetComponent<RectTransform>();
            buttonContainer.anchorMin = new Vector2(0.5f, 0.5f);
            buttonContainer.anchorMax = new Vector2(0.5f, 0.5f);
            buttonContainer.pivot = new Vector2(0.5f, 0.5f);
            buttonContainer.anchoredPosition = buttonsCenter;
            // The container is only an anchor at screen center. Buttons are placed relative to its
            // center and are not clipped or laid out by its size.
            buttonContainer.sizeDelta = new Vector2(buttonSize.x, 240f);

            BuildLanguageButton();
        }

        /// <summary>
        /// Builds the bottom-right language button once. It is never destroyed by RebuildButtons,
        /// because it is parented to the canvas and not to buttonContainer.
        /// </summary>
        void BuildLanguageButton()
        {
            // Label is a delegate, so RefreshVisuals can re-read the current language name each
            // frame and the button shows the new language right after cycling.
            languageEntry = new MenuEntry
            {
                Label = LanguageLabel,
                Action = CycleLanguage
            };

            languageButtonBackground = CreateImage("LanguageButton", canvas.transform, buttonColor);
            languageButtonRect = languageButtonBackground.rectTransform;
            languageButtonRect.anchorMin = new Vector2(1f, 0f);
            languageButtonRect.anchorMax = new Vector2(1f, 0f);
            languageButtonRect.pivot = new Vector2(1f, 0f);
            languageButtonRect.anchoredPosition = languageButtonOffset;
            languageButtonRect.sizeDelta = languageButtonSize;

            languageButtonText = CreateText("LanguageLabel", languageButtonRect, languageEntry.Label(), languageButtonFontSize, textColor, TextAlignmentOptions.Center);
            Stretch(languageButtonText.rectTransform);

            languageEntry.Rect = languageButtonRect;
            languageEntry.Background = languageButtonBackground;
            languageEntry.Text = languageButtonText;
        }

        /// <summary>
        /// Rebuilds the six main entries and hides every panel. It is also the back target handed
        /// to the panels and to Cancel.
        /// </summary>
        void ShowMain()
        {
            view = View.Main;
            entries.Clear();

            // Labels are lambdas rather than strings so that each refresh fetches the translation
            // for the current language.
            entries.Add(new MenuEntry { Label = () => Localization.Get("menu.play"), Action = StartGame });
            entries.Add(new MenuEntry { Label = () => Localization.Get("menu.tutorial"), Action = StartTutorial });
            entries.Add(new MenuEntry { Label = () => Localization.Get("menu.shop"), Action = ShowShop });
            entries.Add(new MenuEntry { Label = () => Localization.Get("menu.scores"), Action = ShowScores });
            entries.Add(new MenuEntry { Label = () => Localization.Get("menu.settings"), Action = ShowSettings });
            entries.Add(new MenuEntry { Label = () => Localization.Get("menu.quit"), Action = QuitGame });

            RebuildButtons();
            HideLeaderboard();
            HideSettings();
            HideShop();
        }

        /// <summary>
        /// A single Back entry is the only button here. The leaderboard panel shows the scores
        /// behind it.
        /// </summary>
        void ShowScores()
        {
            view = View.Scores;
            entries.Clear();
            entries.Add(new MenuEntry { Label = () => Localization.Get("menu.back"), Action = ShowMain });
            RebuildButtons();

            ShowLeaderboard();
            HideSettings();
            HideShop();
        }

        /// <summary>
        /// Clearing entries and rebuilding removes every stack button, so the shop panel handles
        /// all input while this view is active.
        /// </summary>
        void ShowShop()
        {
            view = View.Shop;
            entries.Clear();
            RebuildButtons();

            HideLeaderboard();
            HideSettings();

            if (rushShopPanel == null)
            {
                // Created only on first visit and then reused. The values it was built with are
                // recorded just below for OnValidate. ShowMain is passed as its last argument.
                rushShopPanel = new BossRushShopPanel(
                    canvas.transform,
                    font,
                    shopPanelSize,
                    shopPanelPosition,
                    shopDetailCardPosition,
                    shopRowHeight,
                    shopRowFontSize,
                    accentColor,
                    buttonColor,
                    buttonSelectedColor,
                    textColor,
                    shopOwnedColor,
                    shopAffordableColor,
                    shopUnaffordableColor,
                    ShowMain);

                lastShopPanelSize = shopPanelSize;
                lastShopPanelPosition = shopPanelPosition;
                lastShopDetailCardPosition = shopDetailCardPosition;
            }
            rushShopPanel.SetActive(true);
        }

        /// <summary>
        /// Mirrors ShowShop for the controls rebind panel: the button stack is emptied, the other
        /// panels are hidden, and the panel is built lazily.
        /// </summary>
        void ShowSettings()
        {
            view = View.Settings;
            entries.Clear();
            RebuildButtons();

            HideLeaderboard();
            HideShop();

            if (controlsPanel == null)
            {
                controlsPanel = new ControlsRebindPanel(
                    canvas.transform,
                    font,
                    settingsPanelSize,
                    settingsPanelPosition,
                    accentColor,
                    buttonColor,
                    buttonSelectedColor,
                    textColor,
                    ShowMain);

                lastSettingsPanelSize = settingsPanelSize;
                lastSettingsPanelPosition = settingsPanelPosition;
            }

            controlsPanel.SetActive(true);
        }

        void HideShop()
        {
            rushShopPanel?.SetActive(false);
        }

        /// <summary>
        /// Refresh runs on every show, and RefreshVisuals also calls it every frame while the
        /// Scores view is up.
        /// </summary>
        void ShowLeaderboard()
        {
            if (leaderboardPanel == null)
            {
                leaderboardPanel = new LeaderboardPanel(
                    canvas.transform,
                    font,
                    leaderboardSize,
                    leaderboardPosition,
                    accentColor,
                    leaderboardRowColor,
                    leaderboardHighlightColor,
                    textColor,
                    18f,
                    22f,
                    leaderboardTitlePosition,
                    leaderboardHeaderRowPosition,
                    leaderboardBodyTopOffset,
                    leaderboardColumnWidths);
                lastLeaderboardSize = leaderboardSize;
                lastLeaderboardPosition = leaderboardPosition;
            }

            leaderboardPanel.SetActive(true);
            leaderboardPanel.Refresh();
        }

        void HideLeaderboard()
        {
            leaderboardPanel?.SetActive(false);
        }

        void HideSettings()
        {
            controlsPanel?.SetActive(false);
        }

        /// <summary>
        /// Rebuilds the whole stack from entries. It destroys the old buttons, creates one image
        /// and label per entry, and stores the new references back into each MenuEntry so later
        /// frames can recolor and relabel them.
        /// </summary>
        void RebuildButtons()
        {
            for (int i = buttonContainer.childCount - 1; i >= 0; i--)
            {
                Destroy(buttonContainer.GetChild(i).gameObject);
            }

            buttonContainer.anchoredPosition = buttonsCenter;

            // Worked example with the defaults: height 46 and spacing 12 give stackHeight 58. With
            // 6 entries, firstY = 5 * 58 * 0.5 = 145. With entry 0 on top, the entries sit at y =
            // 145, 87, 29, -29, -87 and -145, so the stack is centered on the container.
            float step = Mathf.Max(1f, buttonSize.y);
            float stackHeight = step + buttonSpacing;
            int count = entries.Count;
            // For one entry firstY is 0 and the button sits at the center. For zero entries the
            // loop never runs.
            float firstY = (count - 1) * stackHeight * 0.5f;
            // Negative direction walks downward from firstY, putting entry 0 on top; positive walks
            // upward from -firstY, putting entry 0 at the bottom.
            float orientationDirection = firstEntryOnTop ? -1f : 1f;

            for (int i = 0; i < count; i++)
            {
                var entry = entries[i];
                var bg = CreateImage($"Button_{i}", buttonContainer, buttonColor);
                var rect = bg.rectTransform;
                rect.anchorMin = new Vector2(0.5f, 0.5f);
                rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(buttonSize.x, step);
                rect.anchoredPosition = new Vector2(0f, orientationDirection * (i * stackHeight - firstY));

                var text = CreateText($"Label_{i}", rect, entry.Label(), buttonFontSize, textColor, TextAlignmentOptions.Center);
                Stretch(text.rectTransform);

                entry.Rect = rect;
                entry.Background = bg;
                entry.Text = text;
            }

            selectedIndex = 0;
            // Arms the repeat delay so a direction still held from the previous view doesn't move
            // the selection on the first frame. If nothing is held, HandleNavigation drops it to
            // zero on the next frame.
            navReArmTime = NavReArmDelay;
            RefreshVisuals();
        }

        /// <summary>
        /// Runs only in views without a panel. It moves the selection with auto-repeat, activates
        /// on Submit, returns to Main on Cancel, and cycles the language on L or the right
        /// shoulder.
        /// </summary>
        void HandleNavigation()
        {
            navReArmTime -= Time.unscaledDeltaTime;

            float vertical = ReadVertical();
            if (Mathf.Abs(vertical) > StickThreshold)
            {
                if (navReArmTime <= 0f)
                {
                    // ReadVertical reports up as positive. A push down (negative) therefore adds 1
                    // to the index, which moves to the next button below when firstEntryOnTop is
                    // set.
                    Move(vertical < 0f ? +1 : -1);
                    navReArmTime = NavReArmDelay;
                }
            }
            else
            {
                // Releasing the direction clears any remaining delay, so quick separate taps each
                // move at once while a held push repeats every 0.18 seconds.
                navReArmTime = Mathf.Min(navReArmTime, 0f);
            }

            if (SubmitPressed())
            {
                Activate(selectedIndex);
            }

            // Cancel is ignored on Main, so Escape on the first screen does nothing.
            if (CancelPressed() && view != View.Main)
            {
                ShowMain();
            }

            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard.lKey.wasPressedThisFrame)
            {
                CycleLanguage();
            }

            var gamepad = Gamepad.current;
            if (gamepad != null && gamepad.rightShoulder.wasPressedThisFrame)
            {
                CycleLanguage();
            }
        }

        /// <summary>
        /// Hit testing uses a null camera, which is what RectangleContainsScreenPoint expects for a
        /// screen-space overlay canvas.
        /// </summary>
        void HandleMouse()
        {
            var mouse = Mouse.current;
            if (mouse == null)
            {
                return;
            }

            Vector2 pointer = mouse.position.ReadValue();
            // Only a moving or clicking pointer takes the selection, so one resting over an
            // entry doesn't pull it back from the keys or stick every frame.
            bool pointerActive = pointer != lastMousePosition || mouse.leftButton.wasPressedThisFrame;
            lastMousePosition = pointer;

            // The first entry under the pointer wins, and a click on it activates that entry
            // directly.
            for (int i = 0; i < entries.Count; i++)
            {
                RectTransform rect = entries[i].Rect;
                if (pointerActive && rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, pointer, null))
                {
                    selectedIndex = i;
                    if (mouse.leftButton.wasPressedThisFrame)
                    {
                        Activate(i);
                    }

                    break;
                }
            }

            // The language button responds to a click even when the pointer has not moved, unlike
            // the stack entries.
            if (languageButtonRect != null && RectTransformUtility.RectangleContainsScreenPoint(languageButtonRect, pointer, null))
            {
                if (mouse.leftButton.wasPressedThisFrame && languageEntry != null)
                {
                    languageEntry.Action?.Invoke();
                }
            }
        }

        void Move(int delta)
        {
            if (entries.Count == 0)
            {
                return;
            }

            // Adding entries.Count before the modulo keeps the result non-negative. For example,
            // index 0 with delta -1 and 6 entries gives (0 - 1 + 6) % 6 = 5, wrapping to the
            // bottom.
            selectedIndex = (selectedIndex + delta + entries.Count) % entries.Count;
        }

        /// <summary>
        /// Ignores an out-of-range index, which covers an empty stack, and any entry whose Enabled
        /// delegate returns false. No entry built here sets Enabled, so all of them currently pass.
        /// </summary>
        void Activate(int index)
        {
            if (index < 0 || index >= entries.Count)
            {
                return;
            }

            var entry = entries[index];
            if (entry.Enabled != null && !entry.Enabled())
            {
                return;
            }

            entry.Action?.Invoke();
        }

        /// <summary>
        /// Sums keyboard, stick and d-pad into one value. For example, W held with the stick fully
        /// up gives 2, which is clamped to 1. Up and down held together cancel to 0.
        /// </summary>
        float ReadVertical()
        {
            float value = 0f;

            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                if (keyboard.upArrowKey.isPressed || keyboard.wKey.isPressed)
                {
                    value += 1f;
                }

                if (keyboard.downArrowKey.isPressed || keyboard.sKey.isPressed)
                {
                    value -= 1f;
                }
            }

            var gamepad = Gamepad.current;
            if (gamepad != null)
            {
                value += gamepad.leftStick.y.ReadValue();

                if (gamepad.dpad.up.isPressed)
                {
                    value += 1f;
                }

                if (gamepad.dpad.down.isPressed)
                {
                    value -= 1f;
                }
            }

            return Mathf.Clamp(value, -1f, 1f);
        }

        bool SubmitPressed()
        {
            var keyboard = Keyboard.current;
            if (keyboard != null && (keyboard.enterKey.wasPressedThisFrame || keyboard.spaceKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame))
            {
                return true;
            }

            var gamepad = Gamepad.current;
            return gamepad != null && gamepad.buttonSouth.wasPressedThisFrame;
        }

        bool CancelPressed()
        {
            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                return true;
            }

            var gamepad = Gamepad.current;
            return gamepad != null && gamepad.buttonEast.wasPressedThisFrame;
        }

        /// <summary>
        /// Time.timeScale is global and survives scene loads, so it is reset to 1 before the game
        /// scene starts.
        /// </summary>
        void StartGame()
        {
            GameModeSelection.BossRushRequested = true;
            GameModeSelection.TutorialRequested = false;
            Time.timeScale = 1f;
            SceneManager.LoadScene(gameSceneName);
        }

        void StartTutorial()
        {
            GameModeSelection.BossRushRequested = false;
            GameModeSelection.TutorialRequested = true;
            Time.timeScale = 1f;
            SceneManager.LoadScene(gameSceneName);
        }

        void QuitGame()
        {
            Application.Quit();
        }

        /// <summary>
        /// Fills the localized "menu.language" pattern with the native name of the active language.
        /// </summary>
        string LanguageLabel()
        {
            return Localization.Format("menu.language", Localization.NativeName(Localization.Current));
        }

        void CycleLanguage()
        {
            Localization.CycleLanguage();
        }

        void OnSoulsChanged()
        {
            RefreshVisuals();
        }

        /// <summary>
        /// Runs every frame and on currency events. It rewrites counters, header, entry labels and
        /// colors, and the language button from current state, so nothing here depends on being
        /// told about language changes.
        /// </summary>
        void RefreshVisuals()
        {
            if (soulsText != null)
            {
                soulsText.text = Localization.Format("menu.souls", MetaProgress.Souls);
            }

            if (crystalsText != null)
            {
                crystalsText.text = Localization.Format("menu.crystals", MetaProgress.Crystals);
            }

            if (headerText != null)
            {
                // Settings and Shop share one alternate title style (settings size, position and
                // font). The other views show the game title in its normal place.
                bool detailView = view == View.Settings || view == View.Shop;
                headerText.text = view == View.Settings
                    ? Localization.Get("settings.title")
                    : view == View.Shop
                        ? Localization.Get("rushshop.title")
                        : gameTitle;
                headerText.fontSize = detailView ? settingsTitleFontSize : titleFontSize;
                headerText.rectTransform.anchoredPosition = detailView ? settingsTitlePosition : titlePosition;
                headerText.rectTransform.sizeDelta = detailView ? settingsTitleSize : titleSize;
            }

            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                if (entry.Background == null)
                {
                    continue;
                }

                bool enabled = entry.Enabled == null || entry.Enabled();
                bool selected = i == selectedIndex;
                // Disabled wins over selected, so a disabled entry never shows the highlight even
                // when selectedIndex points at it.
                entry.Background.color = !enabled
                    ? buttonDisabledColor
                    : selected ? buttonSelectedColor : buttonColor;

                if (entry.Text != null)
                {
                    entry.Text.text = entry.Label();
                    // A disabled label keeps the text color but drops to 0.45 alpha.
                    entry.Text.color = enabled ? textColor : new Color(textColor.r, textColor.g, textColor.b, 0.45f);
                }
            }

            if (languageButtonBackground != null)
            {
                // The language button is hidden in Settings and shown in every other view,
                // including Shop.
                bool show = view != View.Settings;
                languageButtonBackground.gameObject.SetActive(show);
                if (show)
                {
                    languageButtonBackground.color = buttonColor;
                }
            }

            if (view != View.Settings && languageButtonText != null && languageEntry != null)
            {
                languageButtonText.text = languageEntry.Label();
                languageButtonText.color = textColor;
            }

            if (leaderboardPanel != null && view == View.Scores)
            {
                leaderboardPanel.Refresh();
            }
        }

        /// <summary>
        /// Disposes of the controls and shop panels through their Destroy methods.
        /// </summary>
        void OnDestroy()
        {
            controlsPanel?.Destroy();
            controlsPanel = null;
            rushShopPanel?.Destroy();
            rushShopPanel = null;
        }

        /// <summary>
        /// SetParent with worldPositionStays false keeps the new object's local layout values, so
        /// anchors and offsets set afterwards are relative to the parent. raycastTarget is off
        /// because input is hit-tested by hand.
        /// </summary>
        Image CreateImage(string objectName, Transform parent, Color color)
        {
            var go = new GameObject(objectName, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);

            var image = go.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        TMP_Text CreateText(string objectName, Transform parent, string content, float size, Color color, TextAlignmentOptions alignment)
        {
            var go = new GameObject(objectName, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);

            var text = go.GetComponent<TextMeshProUGUI>();
            // When no font asset is assigned, the TextMeshPro default font stays in place.
            if (font != null)
            {
                text.font = font;
            }

            text.text = content;
            text.fontSize = size;
            text.color = color;
            text.alignment = alignment;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Makes the rect fill its parent exactly by pinning all four edges with zero offsets.
        /// Button labels use it to cover their button.
        /// </summary>
        static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// One clickable menu item. The delegates are set when the view builds its list. Rect,
        /// Background and Text are filled only once RebuildButtons or BuildLanguageButton creates
        /// the visuals. A null Enabled means the entry is always usable.
        /// </summary>
        sealed class MenuEntry
        {
            public Func<string> Label;
            public Action Action;
            public Func<bool> Enabled;
            public RectTransform Rect;
            public Image Background;
            public TMP_Text Text;
        }

        /// <summary>
        /// Main and Scores use the button stack. Settings and Shop hand input to their panels.
        /// </summary>
        enum View
        {
            Main,
            Scores,
            Settings,
            Shop
        }
    }
}

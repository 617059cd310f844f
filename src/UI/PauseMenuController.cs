/*
 * Pause handling is polled input rather than UI events: Update watches Escape or gamepad Start
 * each frame and, if CanOpen allows, opens an overlay whose objects are built once and then only
 * shown or hidden. While open, the same polling moves a wrapping selection through an ordered list
 * of entries and runs the chosen entry's action. Every way out (resume, restart, main menu, quit,
 * disable, destroy) clears both the instance flag and the static IsOpen, unpauses audio and sets
 * Time.timeScale to 1. Input debouncing is measured in unscaled time, because scaled time is
 * frozen while the menu shows.
 */
using System.Collections.Generic;
using TopDown.Core;
using TopDown.DebugTools;
using TopDown.Loc;
using TopDown.Progression;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TopDown.UI
{
    /// <summary>
    /// Pause menu opened by Esc / gamepad Start during gameplay.
    ///
    /// While open, <see cref="Time.timeScale"/> is 0 (pauses physics/animators/AttackAction and
    /// everything else that respects scaled time) and <see cref="AudioListener.pause"/> is true
    /// (mutes all audio).
    ///
    /// The options are RESUME, RESTART (reload the current scene and keep the active game mode),
    /// MAIN MENU (back to the lobby) and QUIT GAME. Title, hint and button labels are re-read from
    /// Localization whenever the menu opens or the selection moves.
    /// </summary>
    public class PauseMenuController : MonoBehaviour
    {
        /// <summary>
        /// Passed to SceneManager.LoadScene by name, so it has to match a scene included in the
        /// build settings.
        /// </summary>
        [Header("Scenes")]
        [SerializeField] private string mainMenuSceneName = "MainMenu";

        [Header("Style")]
        [SerializeField] private TMP_FontAsset font;
        [SerializeField] private Color backgroundColor = new Color(0.02f, 0.02f, 0.05f, 0.88f);
        [SerializeField] private Color titleColor = new Color(0.95f, 0.78f, 0.25f, 1f);
        /// <summary>
        /// buttonColor marks unselected rows and buttonSelectedColor marks the current row;
        /// RefreshVisuals swaps between them.
        /// </summary>
        [SerializeField] private Color buttonColor = new Color(0.08f, 0.09f, 0.13f, 0.92f);
        [SerializeField] private Color buttonSelectedColor = new Color(0.95f, 0.78f, 0.25f, 1f);
        [SerializeField] private Color textColor = Color.white;
        [SerializeField] private Color hintColor = new Color(0.7f, 0.75f, 0.85f, 1f);

        [Header("Layout")]
        [SerializeField] private Vector2 buttonSize = new Vector2(220f, 28f);
        [SerializeField] private float buttonSpacing = 6f;
        [SerializeField] private float titleFontSize = 32f;
        [SerializeField] private float buttonFontSize = 16f;
        [SerializeField] private float hintFontSize = 12f;

        /// <summary>
        /// List order is display order, and an index here is what selectedIndex refers to.
        /// </summary>
        private readonly List<MenuEntry> entries = new List<MenuEntry>();

        private Canvas canvas;
        private GameObject panelRoot;
        private RectTransform buttonContainer;
        private TMP_Text titleText;
        private TMP_Text hintText;

        /// <summary>
        /// Reset to 0 each time Open runs, so the menu always starts on the first entry.
        /// </summary>
        private int selectedIndex;
        /// <summary>
        /// Stored in unscaled seconds and compared with Time.unscaledTime, since scaled time does
        /// not advance while the menu holds timeScale at 0.
        /// </summary>
        private float navReArmTime;
        /// <summary>
        /// Minimum gap between selection moves; holding the stick past the threshold moves one row
        /// every 0.16 s.
        /// </summary>
        private const float NavReArmDelay = 0.16f;
        private const float StickThreshold = 0.5f;

        /// <summary>
        /// The instance flag drives this component's own input; the static IsOpen exposes the same
        /// state to other code, and each transition sets both together.
        /// </summary>
        private bool open;
        private GameOverController gameOver;
        private UpgradeRewardController upgradeRewards;
        private BossRushController bossRush;

        /// <summary>True while the pause menu overlay is showing.</summary>
        public static bool IsOpen { get; private set; }

        private void Awake()
        {
            // The other overlays are looked up once; any that is missing at Awake stays null and
            // its check in CanOpen is skipped.
            gameOver = FindAnyObjectByType<GameOverController>();
            upgradeRewards = FindAnyObjectByType<UpgradeRewardController>();
            bossRush = FindAnyObjectByType<BossRushController>();
        }

        // Scene-change safety: if the object is disabled (or destroyed), drop the paused globals.
        // The time scale is restored here too, since IsOpen is already false when OnDestroy runs.
        private void OnDisable()
        {
            if (open)
            {
                ForceCloseWithoutResumeScale();
                Time.timeScale = 1f;
            }
        }

        private void OnDestroy()
        {
            if (IsOpen)
            {
                IsOpen = false;
                Time.timeScale = 1f;
                AudioListener.pause = false;
            }
        }

        private void Update()
        {
            // Returning here stops the Escape or Start press that just closed the menu from also
            // reopening it in the same frame.
            if (open)
            {
                HandleOpenInput();
                return;
            }

            if (WasTogglePressed() && CanOpen())
            {
                Open();
            }
        }

        // Opening is blocked while another full-screen mode owns the screen, so pause/esc never
        // overlaps it (or fights it over Time.timeScale): the debug pause, the game-over screen,
        // the upgrade-reward choice, and the Boss Rush victory screen.
        private bool CanOpen()
        {
            if (DebugPauseController.IsPaused)
            {
                return false;
            }

            if (gameOver != null && gameOver.IsShowing)
            {
                return false;
            }

            if (upgradeRewards != null && upgradeRewards.IsShowing)
            {
                return false;
            }

            if (bossRush != null && bossRush.IsVictoryShown)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shared by opening and closing; both devices are null-checked because either may be
        /// absent.
        /// </summary>
        private static bool WasTogglePressed()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                return true;
            }

            Gamepad gamepad = Gamepad.current;
            return gamepad != null && gamepad.startButton.wasPressedThisFrame;
        }

        private void Open()
        {
            // Flags and global pause are set before the UI is built or shown.
            open = true;
            IsOpen = true;
            Time.timeScale = 0f;
            AudioListener.pause = true;

            // Builds the canvas and entries only on the first open; later opens reuse them.
            EnsureUi();
            panelRoot.SetActive(true);
            selectedIndex = 0;
            RefreshVisuals();
        }

        private void Resume()
        {
            // Makes Resume a no-op when already closed, so a repeated toggle or button press does
            // nothing.
            if (!open)
            {
                return;
            }

            open = false;
            IsOpen = false;
            if (panelRoot != null)
            {
                panelRoot.SetActive(false);
            }
            AudioListener.pause = false;
            // Sets a fixed scale of 1, not the value that was in effect before Open.
            Time.timeScale = 1f;
        }

        /// <summary>
        /// This leaves Time.timeScale as it is, unlike Resume. It still clears IsOpen and the audio
        /// pause, so a disabled menu does not keep other code thinking the game is paused.
        /// OnDisable restores the time scale after it.
        /// </summary>
        private void ForceCloseWithoutResumeScale()
        {
            open = false;
            IsOpen = false;
            AudioListener.pause = false;
            if (panelRoot != null)
            {
                panelRoot.SetActive(false);
            }
        }

        private void Restart()
        {
            // These flags are static state on GameModeSelection, so they survive the scene reload
            // and let the reloaded scene start in the same mode.
            if (BossRushController.IsActive)
            {
                GameModeSelection.BossRushRequested = true;
            }

            // The tutorial too, so a restart re-runs it instead of dropping into the regular mode.
            if (TutorialController.IsActive)
            {
                GameModeSelection.TutorialRequested = true;
            }

            // Time.timeScale, AudioListener.pause and the static IsOpen all persist across scene
            // loads, so they are reset before loading or the new scene would start frozen and
            // muted.
            open = false;
            IsOpen = false;
            AudioListener.pause = false;
            Time.timeScale = 1f;
            // Reloads by build index, so the current scene is restarted even if its name is not
            // known here.
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        private void GoToMenu()
        {
            open = false;
            IsOpen = false;
            AudioListener.pause = false;
            Time.timeScale = 1f;
            SceneManager.LoadScene(mainMenuSceneName);
        }

        private void QuitGame()
        {
            open = false;
            IsOpen = false;
            AudioListener.pause = false;
            Time.timeScale = 1f;
            // In the Unity editor Application.Quit has no effect, so the flags are already reset
            // and play simply continues there.
            Application.Quit();
        }

        private void HandleOpenInput()
        {
            // The toggle is checked first, so Escape or Start closes the menu without also moving
            // or confirming that frame.
            if (WasTogglePressed())
            {
                Resume();
                return;
            }

            HandleNavigation();

            // Confirm returns right away so the gamepad branch cannot run a second action in the
            // same frame.
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                if (keyboard.enterKey.wasPressedThisFrame
                    || keyboard.spaceKey.wasPressedThisFrame
                    || keyboard.numpadEnterKey.wasPressedThisFrame)
                {
                    ConfirmSelected();
                    return;
                }
            }

            Gamepad gamepad = Gamepad.current;
            if (gamepad != null)
            {
                // South and North both confirm; East backs out the same way the toggle does.
                if (gamepad.buttonSouth.wasPressedThisFrame || gamepad.buttonNorth.wasPressedThisFrame)
                {
                    ConfirmSelected();
                    return;
                }

                if (gamepad.buttonEast.wasPressedThisFrame)
                {
                    Resume();
                }
            }
        }

        private void HandleNavigation()
        {
            // The empty check also protects the modulo below from dividing by zero.
            if (Time.unscaledTime < navReArmTime || entries.Count == 0)
            {
                return;
            }

            int delta = 0;

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // Keyboard wins; the gamepad is only read when no key produced a move.
                if (keyboard.upArrowKey.wasPressedThisFrame || keyboard.wKey.wasPressedThisFrame)
                {
                    delta = -1;
                }
                else if (keyboard.downArrowKey.wasPressedThisFrame || keyboard.sKey.wasPressedThisFrame)
                {
                    delta = 1;
                }
            }

            Gamepad gamepad = Gamepad.current;
            if (delta == 0 && gamepad != null)
            {
                // The stick is read as a level, not an edge, so holding it repeats at the re-arm
                // interval; positive y is up and maps to the previous entry.
                float stickY = gamepad.leftStick.y.ReadValue();
                if (gamepad.dpad.up.wasPressedThisFrame || stickY > StickThreshold)
                {
                    delta = -1;
                }
                else if (gamepad.dpad.down.wasPressedThisFrame || stickY < -StickThreshold)
                {
                    delta = 1;
                }
            }

            if (delta == 0)
            {
                return;
            }

            // Wraps both ways: with 4 entries, index 0 with delta -1 gives (0 - 1 + 4) % 4 = 3,
            // and index 3 with delta 1 gives (3 + 1 + 4) % 4 = 0.
            selectedIndex = (selectedIndex + delta + entries.Count) % entries.Count;
            // The delay is armed only after an actual move, so the first press is never held back.
            navReArmTime = Time.unscaledTime + NavReArmDelay;
            RefreshVisuals();
        }

        private void ConfirmSelected()
        {
            if (selectedIndex < 0 || selectedIndex >= entries.Count)
            {
                return;
            }

            // The chosen action may reload the scene or quit, so nothing runs after it.
            entries[selectedIndex].Action?.Invoke();
        }

        private void EnsureUi()
        {
            // panelRoot doubles as the "already built" flag for the whole UI.
            if (panelRoot != null)
            {
                return;
            }

            GameObject canvasObj = new GameObject("Pause Menu Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Parented to this object, so the canvas goes away with the controller.
            canvasObj.transform.SetParent(transform, false);
            canvas = canvasObj.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases with a higher sorting order draw on top of those with a lower one.
            canvas.sortingOrder = 95;

            CanvasScaler scaler = canvasObj.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Layout numbers below are in this 640x360 reference space; a match of 0.5 weighs
            // width and height scaling equally.
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            panelRoot = new GameObject("Pause Panel", typeof(RectTransform));
            panelRoot.transform.SetParent(canvas.transform, false);
            Stretch(panelRoot.transform as RectTransform);

            Image bg = NewImage(panelRoot.transform, "Background", backgroundColor);
            Stretch(bg.rectTransform);

            // Placed 95 reference units above screen center, above the button stack.
            titleText = NewText(panelRoot.transform, "Title", Localization.Get("pause.title"), titleFontSize, titleColor, TextAlignmentOptions.Center);
            RectTransform titleTransform = titleText.rectTransform;
            titleTransform.anchorMin = new Vector2(0.5f, 0.5f);
            titleTransform.anchorMax = new Vector2(0.5f, 0.5f);
            titleTransform.pivot = new Vector2(0.5f, 0.5f);
            titleTransform.anchoredPosition = new Vector2(0f, 95f);
            titleTransform.sizeDelta = new Vector2(400f, 40f);

            GameObject container = new GameObject("Buttons", typeof(RectTransform));
            container.transform.SetParent(panelRoot.transform, false);
            buttonContainer = container.GetComponent<RectTransform>();
            buttonContainer.anchorMin = new Vector2(0.5f, 0.5f);
            buttonContainer.anchorMax = new Vector2(0.5f, 0.5f);
            buttonContainer.pivot = new Vector2(0.5f, 0.5f);
            buttonContainer.anchoredPosition = new Vector2(0f, 0f);
            // The container has a fixed height of 180; buttons are positioned around its center
            // and are not clipped to it.
            buttonContainer.sizeDelta = new Vector2(buttonSize.x, 180f);

            entries.Clear();
            // Labels are stored as delegates rather than strings so RefreshVisuals can fetch the
            // current localized text each time.
            entries.Add(new MenuEntry { Label = () => Localization.Get("pause.resume"), Action = Resume });
            entries.Add(new MenuEntry { Label = () => Localization.Get("pause.restart"), Action = Restart });
            entries.Add(new MenuEntry { Label = () => Localization.Get("pause.menu"), Action = GoToMenu });
            entries.Add(new MenuEntry { Label = () => Localization.Get("pause.quit"), Action = QuitGame });

            // Needs buttonContainer assigned and entries filled, so it must run after both steps
            // above.
            RebuildButtons();

            hintText = NewText(panelRoot.transform, "Hint", Localization.Get("pause.hint"), hintFontSize, hintColor, TextAlignmentOptions.Center);
            RectTransform hintTransform = hintText.rectTransform;
            hintTransform.anchorMin = new Vector2(0.5f, 0f);
            hintTransform.anchorMax = new Vector2(0.5f, 0f);
            hintTransform.pivot = new Vector2(0.5f, 0f);
            // Anchored to the bottom center, 18 reference units up from the screen edge.
            hintTransform.anchoredPosition = new Vector2(0f, 18f);
            hintTransform.sizeDelta = new Vector2(520f, 20f);
        }

        private void RebuildButtons()
        {
            // Destroy is deferred to the end of the frame, so children are still counted until
            // then; iterating backwards keeps indices valid.
            for (int i = buttonContainer.childCount - 1; i >= 0; i--)
            {
                Destroy(buttonContainer.GetChild(i).gameObject);
            }

            // Centers the stack on the container: with 4 entries, height 28 and spacing 6, the
            // total is 4*28 + 3*6 = 130, so startY = 65 - 14 = 51, giving centers at 51, 17, -17
            // and -51.
            float startY = ((entries.Count * buttonSize.y) + (Mathf.Max(0, entries.Count - 1) * buttonSpacing)) * 0.5f - (buttonSize.y * 0.5f);
            float y = startY;

            for (int i = 0; i < entries.Count; i++)
            {
                MenuEntry entry = entries[i];

                Image buttonBg = NewImage(buttonContainer, "Button_" + i, buttonColor);
                RectTransform buttonRt = buttonBg.rectTransform;
                buttonRt.anchorMin = new Vector2(0.5f, 0.5f);
                buttonRt.anchorMax = new Vector2(0.5f, 0.5f);
                buttonRt.pivot = new Vector2(0.5f, 0.5f);
                buttonRt.anchoredPosition = new Vector2(0f, y);
                buttonRt.sizeDelta = buttonSize;
                y -= buttonSize.y + buttonSpacing;

                TMP_Text label = NewText(buttonRt, "Label", entry.Label(), buttonFontSize, textColor, TextAlignmentOptions.Center);
                label.rectTransform.anchorMin = Vector2.zero;
                label.rectTransform.anchorMax = Vector2.one;
                label.rectTransform.offsetMin = Vector2.zero;
                label.rectTransform.offsetMax = Vector2.zero;

                // MenuEntry is a class, so writing to the local entry updates the object held in
                // the list that RefreshVisuals later reads.
                entry.Background = buttonBg;
                entry.Text = label;
            }
        }

        private void RefreshVisuals()
        {
            if (titleText != null)
            {
                titleText.text = Localization.Get("pause.title");
            }

            if (hintText != null)
            {
                hintText.text = Localization.Get("pause.hint");
            }

            for (int i = 0; i < entries.Count; i++)
            {
                MenuEntry entry = entries[i];
                if (entry.Text != null)
                {
                    entry.Text.text = entry.Label();
                }

                if (entry.Background != null)
                {
                    // Selection is shown only through the background color; the label text color
                    // stays the same.
                    bool selected = i == selectedIndex;
                    entry.Background.color = selected ? buttonSelectedColor : buttonColor;
                }
            }
        }

        private Image NewImage(Transform parent, string name, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image img = go.GetComponent<Image>();
            img.color = color;
            // Raycasts are off for every image and text built here, so the menu takes no pointer
            // input; selection goes only through polled keys and buttons.
            img.raycastTarget = false;
            return img;
        }

        private TMP_Text NewText(Transform parent, string name, string value, float size, Color color, TextAlignmentOptions align)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI tmp = go.GetComponent<TextMeshProUGUI>();
            // Without a configured font the TextMeshPro default font is kept.
            if (font != null)
            {
                tmp.font = font;
            }

            tmp.text = value;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.alignment = align;
            tmp.raycastTarget = false;
            return tmp;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Used as a reference type on purpose: RebuildButtons fills in Background and Text on the
        /// instances already stored in the list.
        /// </summary>
        private sealed class MenuEntry
        {
            public System.Func<string> Label;
            public System.Action Action;
            public Image Background;
            public TMP_Text Text;
        }
    }
}

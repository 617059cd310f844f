/*
 * Runs the end-of-run overlay. When the wired health component raises Died, it waits 0.6 s of real
 * time, freezes the game with Time.timeScale = 0 and builds a screen-space canvas in code. It then
 * either asks for three initials or goes straight to the leaderboard, depending on
 * HighScoreStore.Qualifies. A small phase machine decides what Update polls from the Input System
 * keyboard and gamepad, and its timers use unscaled time because the game is paused. Confirming
 * initials submits them with the final score and passes the returned rank to the leaderboard;
 * restarting or leaving for the menu sets timeScale back to 1 and loads a scene.
 */
using System;
using System.Collections;
using TMPro;
using TopDown.Core;
using TopDown.Loc;
using TopDown.Progression;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TopDown.UI
{
    // Game-over screen. Listens for the player's OneHitHealth.Died,
    // waits a short beat, prompts for 3 letters,
    // then shows a local high-score leaderboard.
    //
    // Builds its own overlay in code so there's nothing to wire in the
    // scene beyond the script + a "Player" reference.
    public class GameOverController : MonoBehaviour
    {
        // ----- inspector -----------------------------------------------------
        [Header("Wiring")]
        [SerializeField] private OneHitHealth playerHealth;

        /// <summary>
        /// Loaded by name through SceneManager in GoToMenu, so it has to match a scene included in
        /// the build.
        /// </summary>
        [Header("Scenes")]
        [SerializeField] private string mainMenuSceneName = "MainMenu";

        [Header("Style")]
        [SerializeField] private TMP_FontAsset font;
        /// <summary>
        /// Full-screen dim layer stretched over the whole canvas; at 0.92 alpha the frozen game
        /// still shows faintly behind the panel.
        /// </summary>
        [SerializeField] private Color backgroundColor = new Color(0.02f, 0.02f, 0.05f, 0.92f);
        [SerializeField] private Color titleColor = new Color(1f, 0.32f, 0.28f, 1f);
        [SerializeField] private Color scoreColor = new Color(1f, 0.96f, 0.85f, 1f);
        [SerializeField] private Color slotColor = new Color(0.10f, 0.12f, 0.17f, 1f);
        /// <summary>
        /// UpdateSlotVisuals swaps each slot background between this and slotColor, so exactly one
        /// slot shows this colour at a time.
        /// </summary>
        [SerializeField] private Color slotSelectedColor = new Color(0.95f, 0.78f, 0.25f, 1f);
        [SerializeField] private Color textColor = Color.white;
        [SerializeField] private Color hintColor = new Color(0.7f, 0.75f, 0.85f, 1f);
        [SerializeField] private Color rowColor = new Color(0.08f, 0.09f, 0.13f, 0.5f);
        [SerializeField] private Color highlightColor = new Color(1f, 0.85f, 0.3f, 1f);

        [Header("Layout")]
        [SerializeField] private Vector2 panelSize = new Vector2(560f, 360f);
        [SerializeField] private float titleFontSize = 36f;
        [SerializeField] private float scoreFontSize = 24f;
        /// <summary>
        /// Slot centres sit (slotSize + slotSpacing) apart, so with 64 and 16 they land at x = -80,
        /// 0 and 80 inside a 224-wide group.
        /// </summary>
        [SerializeField] private float slotSize = 64f;
        [SerializeField] private float slotSpacing = 16f;
        [SerializeField] private float slotFontSize = 38f;
        [SerializeField] private float hintFontSize = 16f;
        [SerializeField] private float leaderboardFontSize = 18f;
        [SerializeField] private float leaderboardHeaderSize = 20f;

        /// <summary>
        /// Only these positions and the leaderboard column widths are re-applied live by
        /// RepositionTexts; the sizes above are used once when the UI is built.
        /// </summary>
        [Header("Layout - Panel Texts (positions anchored at top-center of the panel; " +
                "y is downward)")]
        [SerializeField, Tooltip("'GAME OVER' title position from the panel's top edge.")]
        private Vector2 titlePosition = new Vector2(0f, -18f);
        [SerializeField, Tooltip("'SCORE: N' label position from the panel's top edge.")]
        private Vector2 scorePosition = new Vector2(0f, -76f);
        [SerializeField, Tooltip("'NEW HIGH SCORE!' label position from the panel's top edge.")]
        private Vector2 newHighPosition = new Vector2(0f, -116f);
        /// <summary>
        /// Unlike the other panel texts, this one is anchored and pivoted at the panel's
        /// bottom-centre, so a larger y moves the hint up.
        /// </summary>
        [SerializeField, Tooltip("Bottom hint text position from the panel's bottom edge. y is upward from the bottom edge (positive = up).")]
        private Vector2 hintPosition = new Vector2(0f, 20f);

        [SerializeField, Tooltip("Position of the 'HIGH SCORES' title inside the leaderboard panel, anchored at the panel's top-center. y is downward from the top edge (negative = down).")]
        private Vector2 leaderboardTitlePosition = new Vector2(0f, -8f);
        [SerializeField, Tooltip("Position of the RANK/NAME/SCORE column header row inside the leaderboard, anchored at the leaderboard's top-center. y is downward.")]
        private Vector2 leaderboardHeaderRowPosition = new Vector2(0f, -40f);
        /// <summary>
        /// Passed to the leaderboard only when it is constructed; RepositionTexts does not pass it
        /// on.
        /// </summary>
        [SerializeField, Tooltip("Vertical offset of the body (rows list) from the leaderboard's top edge.")]
        private float leaderboardBodyTopOffset = 60f;
        /// <summary>
        /// Handed to LeaderboardPanel both at construction and from RepositionTexts.
        /// </summary>
        [SerializeField, Tooltip("Column widths as fractions of the leaderboard width. x=RANK, y=NAME, z=SCORE. Sum should be ~1.0.")]
        private Vector3 leaderboardColumnWidths = new Vector3(0.18f, 0.40f, 0.42f);

        // ----- state ---------------------------------------------------------
        private enum Phase { AwaitingDeath, Initials, Leaderboard, Done }

        /// <summary>
        /// True only in Initials and Leaderboard, the two phases during which the overlay is up and
        /// Update reads input.
        /// </summary>
        public bool IsShowing => _phase != Phase.AwaitingDeath && _phase != Phase.Done;

        /// <summary>
        /// Moves AwaitingDeath, then Initials or Leaderboard, then Done; Show sets the first step,
        /// ConfirmInitials moves Initials to Leaderboard, and Restart or GoToMenu sets Done just
        /// before loading a scene.
        /// </summary>
        private Phase _phase = Phase.AwaitingDeath;
        private Canvas _canvas;
        private GameObject _panel;
        /// <summary>
        /// Index i of both slot arrays and of _initials describes the same slot, 0 being leftmost;
        /// BuildUi fills the arrays.
        /// </summary>
        private readonly Image[] _slotBackgrounds = new Image[3];
        private readonly TMP_Text[] _slotTexts = new TMP_Text[3];
        private TMP_Text _titleText;
        private TMP_Text _scoreText;
        private TMP_Text _newHighText;
        private TMP_Text _hintText;
        private LeaderboardPanel _leaderboard;
        /// <summary>
        /// The three letters being edited; ResetInitials sets them back to "AAA" each time a
        /// qualifying score opens the prompt.
        /// </summary>
        private readonly char[] _initials = { 'A', 'A', 'A' };
        /// <summary>
        /// Kept in 0..2: MoveSlot wraps with modulo 3, and AdvanceSlot and RetreatSlot stop at the
        /// ends.
        /// </summary>
        private int _selectedSlot;
        private int _achievedRank;

        /// <summary>
        /// Delays are in unscaled seconds; the threshold applies to the left stick's x value, which
        /// runs from -1 to 1.
        /// </summary>
        private const float NavReArmDelay = 0.16f;
        private const float LetterReArmDelay = 0.11f;
        private const float StickThreshold = 0.5f;
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        /// <summary>
        /// Counts down every frame in Update; held-stick navigation acts only once it reaches zero
        /// or below, then sets it back to NavReArmDelay.
        /// </summary>
        private float _navReArmTime;
        private float _letterReArmTime;

        /// <summary>
        /// Parent of the three slots, so the whole initials prompt is hidden or shown with one
        /// SetActive call.
        /// </summary>
        private GameObject _initialsGroup;

        /// <summary>
        /// Subscribes only when a health reference is set in the inspector; with none, the overlay
        /// never opens.
        /// </summary>
        private void OnEnable()
        {
            if (playerHealth != null)
            {
                playerHealth.Died += OnPlayerDied;
            }
        }

        /// <summary>
        /// Unsubscribing here pairs with OnEnable, so a disabled or destroyed controller is not
        /// called back and each re-enable adds exactly one handler.
        /// </summary>
        private void OnDisable()
        {
            if (playerHealth != null)
            {
                playerHealth.Died -= OnPlayerDied;
            }
        }

        // Re-apply text positions when the user tweaks a Vector2 in the
        // inspector so they can see the panel update without leaving Play.
        private void OnValidate()
        {
            // OnValidate also runs in edit mode and before the UI exists; _titleText is the marker
            // that BuildUi has already run.
            if (!Application.isPlaying || _titleText == null)
            {
                return;
            }
            RepositionTexts();
        }

        /// <summary>
        /// Copies the inspector positions onto elements that already exist, skipping any still
        /// null.
        /// </summary>
        private void RepositionTexts()
        {
            if (_titleText != null)
            {
                _titleText.rectTransform.anchoredPosition =
                    new Vector2(titlePosition.x, titlePosition.y);
            }
            if (_scoreText != null)
            {
                _scoreText.rectTransform.anchoredPosition = scorePosition;
            }
            if (_newHighText != null)
            {
                _newHighText.rectTransform.anchoredPosition = newHighPosition;
            }
            if (_hintText != null)
            {
                _hintText.rectTransform.anchoredPosition = hintPosition;
            }
            if (_leaderboard != null)
            {
                // Leaderboard children are owned by LeaderboardPanel, so changes go through its
                // setters rather than through transforms.
                _leaderboard.SetTitlePosition(leaderboardTitlePosition);
                _leaderboard.SetHeaderRowPosition(leaderboardHeaderRowPosition);
                _leaderboard.SetColumnWidths(leaderboardColumnWidths);
            }
        }

        /// <summary>
        /// Polls input every frame while the overlay is up; the phase check keeps the controller
        /// idle before death and after a scene load has been requested.
        /// </summary>
        private void Update()
        {
            if (_phase == Phase.AwaitingDeath || _phase == Phase.Done)
            {
                return;
            }

            // Show sets timeScale to 0, so scaled deltaTime would be zero and the re-arm timers
            // would never run down.
            _navReArmTime -= Time.unscaledDeltaTime;
            _letterReArmTime -= Time.unscaledDeltaTime;

            if (_phase == Phase.Initials)
            {
                HandleInitialsInput();
            }
            else if (_phase == Phase.Leaderboard)
            {
                HandleLeaderboardInput();
            }
        }

        /// <summary>
        /// The health instance argument is ignored because only the wired player is subscribed.
        /// </summary>
        private void OnPlayerDied(OneHitHealth _)
        {
            // The 0.6 s pause lets the death play out before the overlay covers the screen.
            StartCoroutine(ShowAfterDelay(0.6f));
        }

        private IEnumerator ShowAfterDelay(float delay)
        {
            // Use realtime so the prompt shows even if Time.timeScale is 0.
            yield return new WaitForSecondsRealtime(delay);
            Show();
        }

        /// <summary>
        /// Order matters: BuildUi must run before any text field is touched, since every UI
        /// reference is null until then.
        /// </summary>
        private void Show()
        {
            // Freezes gameplay; everything on this screen relies on unscaled or realtime timing
            // from here on.
            Time.timeScale = 0f;
            BuildUi();

            int score = ScoreTracker.FinalizeScore();
            // Decides the branch: a qualifying score goes to the initials prompt, any other score
            // goes straight to the leaderboard.
            bool qualified = HighScoreStore.Qualifies(score);

            _titleText.text = Localization.Get("gameover.title");
            _scoreText.text = Localization.Format("gameover.score", score);
            // The new-high line is visible only on the qualifying branch.
            _newHighText.gameObject.SetActive(qualified);
            _newHighText.text = Localization.Get("gameover.new_high");

            _phase = qualified ? Phase.Initials : Phase.Leaderboard;

            if (!qualified)
            {
                _initialsGroup.SetActive(false);
                _hintText.text = Localization.Get("gameover.restart");
                _leaderboard.SetActive(true);
                // No score was submitted on this branch, so 0 is passed to Refresh instead of a
                // rank from Submit.
                _leaderboard.Refresh(0);
            }
            else
            {
                _initialsGroup.SetActive(true);
                _hintText.text = Localization.Get("gameover.enter_hint");
                _leaderboard.SetActive(false);
                // Each qualifying showing starts from "AAA" with the first slot selected, and
                // UpdateSlotVisuals then paints that state.
                ResetInitials();
                UpdateSlotVisuals();
            }
        }

        /// <summary>
        /// Builds the whole overlay hierarchy in code, under a child canvas of this object.
        /// </summary>
        private void BuildUi()
        {
            // Makes the method idempotent, so a second Show reuses the existing hierarchy instead
            // of stacking another canvas.
            if (_canvas != null)
            {
                return;
            }

            GameObject canvasObj = new GameObject("GameOver Canvas",
                typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Parenting under this object ties the canvas's lifetime to the controller's, so a
            // scene reload removes it too.
            canvasObj.transform.SetParent(transform, false);
            _canvas = canvasObj.GetComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above screen-space canvases that use lower
            // values.
            _canvas.sortingOrder = 100;

            CanvasScaler scaler = canvasObj.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // With a 640x360 reference and a 0.5 match, scaling blends width and height, so the
            // layout keeps its proportions across aspect ratios.
            scaler.referenceResolution = new Vector2(640f, 360f);
            scaler.matchWidthOrHeight = 0.5f;

            Image bg = NewImage(_canvas.transform, "Background", backgroundColor);
            Stretch(bg.rectTransform);

            // Plain RectTransform container with no graphic; panel texts and the leaderboard are
            // parented here and positioned relative to it.
            _panel = new GameObject("Panel", typeof(RectTransform));
            _panel.transform.SetParent(_canvas.transform, false);
            RectTransform panelRect = _panel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.anchoredPosition = Vector2.zero;
            panelRect.sizeDelta = panelSize;

            // Pin title/score/prompt to the top of the panel; they should not
            // have to follow the panel's vertical position around the canvas.
            _titleText = NewText(panelRect, "Title", "", titleFontSize,
                titleColor, TextAlignmentOptions.Center);
            // PositionAtTop sets only the y offset and forces x to 0, so the next statement puts
            // titlePosition.x back.
            PositionAtTop(_titleText.rectTransform, panelSize, titlePosition.y,
                new Vector2(panelSize.x, titleFontSize * 1.4f));
            _titleText.rectTransform.anchoredPosition =
                new Vector2(titlePosition.x, _titleText.rectTransform.anchoredPosition.y);

            _scoreText = NewText(panelRect, "Score", "", scoreFontSize,
                scoreColor, TextAlignmentOptions.Center);
            // Anchoring and pivoting at the top-centre makes scorePosition.y measured down from
            // the panel's top edge, matching the title.
            _scoreText.rectTransform.anchorMin = new Vector2(0.5f, 1f);
            _scoreText.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            _scoreText.rectTransform.pivot = new Vector2(0.5f, 1f);
            _scoreText.rectTransform.anchoredPosition = scorePosition;
            _scoreText.rectTransform.sizeDelta = new Vector2(panelSize.x,
                scoreFontSize * 1.4f);

            _newHighText = NewText(panelRect, "NewHigh", "", scoreFontSize,
                highlightColor, TextAlignmentOptions.Center);
            _newHighText.rectTransform.anchorMin = new Vector2(0.5f, 1f);
            _newHighText.rectTransform.anchorMax = new Vector2(0.5f, 1f);
            _newHighText.rectTransform.pivot = new Vector2(0.5f, 1f);
            _newHighText.rectTransform.anchoredPosition = newHighPosition;
            _newHighText.rectTransform.sizeDelta = new Vector2(panelSize.x,
                scoreFontSize * 1.4f);
            // Hidden by default; Show turns it on only for qualifying scores.
            _newHighText.gameObject.SetActive(false);

            GameObject initialsGroup = new GameObject("Initials", typeof(RectTransform));
            initialsGroup.transform.SetParent(panelRect, false);
            _initialsGroup = initialsGroup;
            RectTransform initialsRect = initialsGroup.GetComponent<RectTransform>();
            initialsRect.anchorMin = new Vector2(0.5f, 0.5f);
            initialsRect.anchorMax = new Vector2(0.5f, 0.5f);
            initialsRect.pivot = new Vector2(0.5f, 0.5f);
            // Centred 20 units above the panel's middle.
            initialsRect.anchoredPosition = new Vector2(0f, 20f);
            // Three slots plus two gaps wide, and one slot plus 20 tall: 64*3 + 16*2 = 224 by 84
            // with the defaults.
            initialsRect.sizeDelta = new Vector2(
                slotSize * 3f + slotSpacing * 2f, slotSize + 20f);

            for (int i = 0; i < 3; i++)
            {
                Image bgImg = NewImage(initialsRect, $"Slot_{i}", slotColor);
                RectTransform bgRect = bgImg.rectTransform;
                bgRect.anchorMin = new Vector2(0.5f, 0.5f);
                bgRect.anchorMax = new Vector2(0.5f, 0.5f);
                bgRect.pivot = new Vector2(0.5f, 0.5f);
                bgRect.sizeDelta = new Vector2(slotSize, slotSize);
                // Centres the middle slot at x = 0: i = 0, 1, 2 gives -80, 0 and 80 with the
                // default size and spacing.
                float x = (i - 1) * (slotSize + slotSpacing);
                bgRect.anchoredPosition = new Vector2(x, 0f);
                _slotBackgrounds[i] = bgImg;

                TMP_Text letter = NewText(bgRect, $"Letter_{i}", "A",
                    slotFontSize, textColor, TextAlignmentOptions.Center);
                // The letter fills its slot, so centre alignment puts the glyph in the middle of
                // the coloured square.
                Stretch(letter.rectTransform);
                _slotTexts[i] = letter;
            }

            _hintText = NewText(panelRect, "Hint", "", hintFontSize, hintColor,
                TextAlignmentOptions.Center);
            // Bottom-centre anchor and pivot, so hintPosition.y lifts the text off the panel's
            // bottom edge.
            _hintText.rectTransform.anchorMin = new Vector2(0.5f, 0f);
            _hintText.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            _hintText.rectTransform.pivot = new Vector2(0.5f, 0f);
            _hintText.rectTransform.anchoredPosition = hintPosition;
            _hintText.rectTransform.sizeDelta = new Vector2(panelSize.x,
                hintFontSize * 1.6f);

            // Sized from the panel and nudged 10 units down; it shares the title, row, highlight
            // and score colours with the rest of the overlay.
            _leaderboard = new LeaderboardPanel(panelRect, font,
                new Vector2(panelSize.x * 0.95f, panelSize.y * 0.62f),
                new Vector2(0f, -10f),
                titleColor, rowColor, highlightColor, scoreColor,
                leaderboardFontSize, leaderboardHeaderSize,
                titlePosition: leaderboardTitlePosition,
                headerRowPosition: leaderboardHeaderRowPosition,
                bodyTopOffset: leaderboardBodyTopOffset,
                columnWidths: leaderboardColumnWidths);
            // Show decides whether it becomes visible, depending on which branch the score takes.
            _leaderboard.SetActive(false);
        }

        /// <summary>
        /// Keyboard is checked before gamepad, and each branch returns after one action, so at most
        /// one change happens per frame.
        /// </summary>
        private void HandleInitialsInput()
        {
            Keyboard kb = Keyboard.current;
            Gamepad gp = Gamepad.current;

            if (kb != null)
            {
                // Letters are scanned A to Z, so if several are pressed on the same frame only the
                // earliest in the alphabet is taken.
                for (int i = 0; i < Alphabet.Length; i++)
                {
                    Key key = GetAlphaKey(i);
                    if (key != Key.None &&
                        kb[key].wasPressedThisFrame)
                    {
                        // Typing a letter writes into the selected slot and then moves on; on the
                        // last slot, AdvanceSlot confirms the entry.
                        _initials[_selectedSlot] = Alphabet[i];
                        UpdateSlotVisuals();
                        AdvanceSlot();
                        return;
                    }
                }
                // Backspace only moves the selection left; it leaves the letter in place.
                if (kb.backspaceKey.wasPressedThisFrame)
                {
                    RetreatSlot();
                    return;
                }
                if (kb.leftArrowKey.wasPressedThisFrame)
                {
                    MoveSlot(-1);
                    return;
                }
                if (kb.rightArrowKey.wasPressedThisFrame)
                {
                    MoveSlot(1);
                    return;
                }
                if (kb.upArrowKey.wasPressedThisFrame)
                {
                    CycleLetter(1);
                    return;
                }
                if (kb.downArrowKey.wasPressedThisFrame)
                {
                    CycleLetter(-1);
                    return;
                }
                // wasPressedThisFrame is true only on the frame of the press, and confirming
                // switches to the Leaderboard phase, so the same Enter press cannot also trigger a
                // restart on a later frame.
                if (kb.enterKey.wasPressedThisFrame ||
                    kb.spaceKey.wasPressedThisFrame ||
                    kb.numpadEnterKey.wasPressedThisFrame)
                {
                    ConfirmInitials();
                    return;
                }
            }

            // Reached when no keyboard exists or no keyboard key acted this frame.
            if (gp != null)
            {
                // Read before the d-pad checks but only used in the held-stick branch below.
                float horizontal = gp.leftStick.x.ReadValue();
                if (gp.dpad.left.wasPressedThisFrame)
                {
                    MoveSlot(-1);
                    return;
                }
                if (gp.dpad.right.wasPressedThisFrame)
                {
                    MoveSlot(1);
                    return;
                }
                if (gp.dpad.up.wasPressedThisFrame)
                {
                    CycleLetter(1);
                    return;
                }
                if (gp.dpad.down.wasPressedThisFrame)
                {
                    CycleLetter(-1);
                    return;
                }

                // Held-stick slot navigation, re-armed after a short delay.
                if (_navReArmTime <= 0f)
                {
                    // Holding the stick past the threshold repeats a slot move every NavReArmDelay
                    // (0.16 s), while d-pad presses act once per press.
                    if (horizontal <= -StickThreshold)
                    {
                        MoveSlot(-1);
                        _navReArmTime = NavReArmDelay;
                        return;
                    }
                    if (horizontal >= StickThreshold)
                    {
                        MoveSlot(1);
                        _navReArmTime = NavReArmDelay;
                        return;
                    }
                }

                // The north face button confirms, the same button that restarts in the leaderboard
                // phase.
                if (gp.buttonNorth.wasPressedThisFrame)
                {
                    ConfirmInitials();
                }
            }
        }

        /// <summary>
        /// Rotates the selected letter through the alphabet, wrapping at both ends.
        /// </summary>
        private void CycleLetter(int delta)
        {
            int idx = Alphabet.IndexOf(_initials[_selectedSlot]);
            // A character outside Alphabet is treated as 'A' before rotating.
            if (idx < 0) { idx = 0; }
            // Adding Length before the modulo keeps the result non-negative, since C# % keeps the
            // sign: from 'A' (0) with delta -1 it gives (0 - 1 + 26) % 26 = 25, which is 'Z'.
            idx = (idx + delta + Alphabet.Length) % Alphabet.Length;
            _initials[_selectedSlot] = Alphabet[idx];
            UpdateSlotVisuals();
        }

        private void MoveSlot(int delta)
        {
            // Wraps both ways: from slot 0 with delta -1 it gives (0 - 1 + 3) % 3 = 2.
            _selectedSlot = (_selectedSlot + delta + 3) % 3;
            UpdateSlotVisuals();
        }

        /// <summary>
        /// Called after a letter is typed; it moves right, or confirms once the third slot has been
        /// filled.
        /// </summary>
        private void AdvanceSlot()
        {
            if (_selectedSlot < 2)
            {
                _selectedSlot++;
                UpdateSlotVisuals();
                return;
            }
            // Last slot - if pressing a letter, finish automatically.
            ConfirmInitials();
        }

        /// <summary>
        /// At slot 0 this does nothing, including no visual refresh.
        /// </summary>
        private void RetreatSlot()
        {
            if (_selectedSlot > 0)
            {
                _selectedSlot--;
                UpdateSlotVisuals();
            }
        }

        /// <summary>
        /// Submits the initials, hides the prompt and switches to the leaderboard phase.
        /// </summary>
        private void ConfirmInitials()
        {
            // The score is requested from ScoreTracker again here rather than kept from Show.
            int score = ScoreTracker.FinalizeScore();
            // new string copies the three chars, so later edits to _initials cannot change the
            // submitted name; the returned rank is kept and passed on to the leaderboard.
            _achievedRank = HighScoreStore.Submit(new string(_initials), score);
            _initialsGroup.SetActive(false);
            _leaderboard.SetActive(true);
            _leaderboard.Refresh(_achievedRank);
            _hintText.text = Localization.Get("gameover.restart");
            _phase = Phase.Leaderboard;
        }

        /// <summary>
        /// Restores the prompt to its starting state; callers refresh the visuals afterwards.
        /// </summary>
        private void ResetInitials()
        {
            _initials[0] = 'A';
            _initials[1] = 'A';
            _initials[2] = 'A';
            _selectedSlot = 0;
        }

        /// <summary>
        /// Repaints every slot from _initials and _selectedSlot; called after each change to either
        /// one.
        /// </summary>
        private void UpdateSlotVisuals()
        {
            for (int i = 0; i < 3; i++)
            {
                _slotBackgrounds[i].color =
                    i == _selectedSlot ? slotSelectedColor : slotColor;
                _slotTexts[i].text = _initials[i].ToString();
            }
        }

        /// <summary>
        /// Keyboard Enter, Space, keypad Enter or R restarts and Escape goes to the menu; on a
        /// gamepad, north restarts and east goes to the menu.
        /// </summary>
        private void HandleLeaderboardInput()
        {
            Keyboard kb = Keyboard.current;
            Gamepad gp = Gamepad.current;

            if (kb != null)
            {
                if (kb.enterKey.wasPressedThisFrame ||
                    kb.spaceKey.wasPressedThisFrame ||
                    kb.numpadEnterKey.wasPressedThisFrame ||
                    kb.rKey.wasPressedThisFrame)
                {
                    Restart();
                    return;
                }
                if (kb.escapeKey.wasPressedThisFrame)
                {
                    GoToMenu();
                    return;
                }
            }

            // The else-if means north wins if both face buttons are pressed on the same frame.
            if (gp != null)
            {
                if (gp.buttonNorth.wasPressedThisFrame)
                {
                    Restart();
                }
                else if (gp.buttonEast.wasPressedThisFrame)
                {
                    GoToMenu();
                }
            }
        }

        /// <summary>
        /// Reloads the active scene by build index, which starts a new run.
        /// </summary>
        private void Restart()
        {
            // Setting Done first stops Update from handling more input on the frames before the
            // load takes effect.
            _phase = Phase.Done;
            // timeScale is global and persists across scene loads, so it must be set back to 1 or
            // the reloaded scene would start frozen.
            Time.timeScale = 1f;
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
        }

        /// <summary>
        /// Same shutdown order as Restart, but it loads the menu scene by name.
        /// </summary>
        private void GoToMenu()
        {
            _phase = Phase.Done;
            Time.timeScale = 1f;
            SceneManager.LoadScene(mainMenuSceneName);
        }

        /// <summary>
        /// Maps an index into Alphabet to its Key; 0..25 give A..Z and any other index gives
        /// Key.None, which the caller skips.
        /// </summary>
        private static Key GetAlphaKey(int index)
        {
            switch (index)
            {
                case 0: return Key.A;  case 1: return Key.B;  case 2: return Key.C;
                case 3: return Key.D;  case 4: return Key.E;  case 5: return Key.F;
                case 6: return Key.G;  case 7: return Key.H;  case 8: return Key.I;
                case 9: return Key.J;  case 10: return Key.K; case 11: return Key.L;
                case 12: return Key.M; case 13: return Key.N; case 14: return Key.O;
                case 15: return Key.P; case 16: return Key.Q; case 17: return Key.R;
                case 18: return Key.S; case 19: return Key.T; case 20: return Key.U;
                case 21: return Key.V; case 22: return Key.W; case 23: return Key.X;
                case 24: return Key.Y; case 25: return Key.Z;
                default: return Key.None;
            }
        }

        /// <summary>
        /// Creates a child Image with the given colour; raycastTarget is off so the overlay does
        /// not catch pointer events, because input is read from devices directly.
        /// </summary>
        private Image NewImage(Transform parent, string name, Color color)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(parent, false);
            Image img = obj.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Creates a child TextMeshProUGUI with the given style.
        /// </summary>
        private TMP_Text NewText(Transform parent, string name, string content,
            float size, Color color, TextAlignmentOptions alignment)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform),
                typeof(TextMeshProUGUI));
            obj.transform.SetParent(parent, false);
            TextMeshProUGUI tmp = obj.GetComponent<TextMeshProUGUI>();
            // Without a font set in the inspector, the TextMeshPro default font is kept.
            if (font != null)
            {
                tmp.font = font;
            }
            tmp.text = content;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.alignment = alignment;
            tmp.raycastTarget = false;
            return tmp;
        }

        // Anchors a rect to the panel's top edge. yFromTop is an anchored
        // offset where negative moves down (e.g. -8 puts the rect 8 px below the top).
        private static void PositionAtTop(RectTransform rect, Vector2 panelSize,
            float yFromTop, Vector2 size)
        {
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, yFromTop);
            rect.sizeDelta = size;
        }

        /// <summary>
        /// Fills the parent rect completely: anchors at the corners and zero offsets.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}

/*
 * Builds a settings panel in code that lists the rebindable actions for the keyboard or the
 * gamepad, and lets the player change them with keys, stick or mouse. The owner drives it each
 * frame through HandleInput and HandleMouse, shows or hides it with SetActive, and calls Destroy
 * to tear it down. Rows come from InputBindingStore for the current tab, plus a reset row and a
 * back row. Choosing a binding row starts an interactive rebind. The rebind holds the action,
 * binding index and previous override in fields until its complete or cancel callback runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;
using TopDown.Input;

namespace TopDown.UI
{
    /// <summary>
    /// Runtime controls editor for the settings panel: a keyboard tab and a gamepad
    /// tab, each listing every rebindable action. Built entirely in code.
    /// </summary>
    public sealed class ControlsRebindPanel
    {
        // A held stick scrolls one row per delay window.
        private const float NavReArmDelay = 0.18f;
        /// <summary>
        /// Combined axis magnitude a direction must pass to count as pressed; digital keys give 1,
        /// so only the analog stick is filtered by this.
        /// </summary>
        private const float StickThreshold = 0.5f;

        private readonly TMP_FontAsset font;
        private readonly Color accentColor;
        private readonly Color buttonColor;
        private readonly Color selectedColor;
        private readonly Color textColor;
        private readonly Action backAction;
        private readonly RectTransform root;

        private readonly TMP_Text keyboardTabText;
        private readonly TMP_Text gamepadTabText;
        private readonly Image keyboardTabBackground;
        private readonly Image gamepadTabBackground;
        private readonly RectTransform keyboardTabRect;
        private readonly RectTransform gamepadTabRect;
        private readonly TMP_Text statusText;

        private BindingDevice currentDevice = BindingDevice.Keyboard;
        /// <summary>
        /// Non-null only while a capture is running; IsRebinding and both per-frame handlers key
        /// off this.
        /// </summary>
        private InputActionRebindingExtensions.RebindingOperation rebindOperation;
        private InputAction rebindAction;
        /// <summary>
        /// Whether the action was enabled before the capture, so DisposeRebindOperation puts back
        /// the same state rather than always enabling it.
        /// </summary>
        private bool rebindActionWasEnabled;
        /// <summary>
        /// Override that was in place before the capture; null or empty means the binding had no
        /// override, so restoring removes the override instead of applying one.
        /// </summary>
        private string previousOverridePath;
        /// <summary>
        /// Localization key for the status line; null falls back to the device hint in Refresh.
        /// </summary>
        private string statusKey;
        /// <summary>
        /// Index into rows: binding rows first, then the reset row at bindings.Count and the back
        /// row after it.
        /// </summary>
        private int selectedIndex;
        private Vector2 lastMousePosition;
        /// <summary>
        /// Counts down in unscaled time so navigation still works while the game is paused with
        /// timeScale at zero.
        /// </summary>
        private float navReArmTime;
        private readonly List<RowVisual> rows = new List<RowVisual>();
        /// <summary>
        /// -1 marks that no binding is being captured; RestorePreviousOverride checks it before
        /// touching the action.
        /// </summary>
        private int rebindBindingIndex = -1;

        public ControlsRebindPanel(
            Transform parent,
            TMP_FontAsset panelFont,
            Vector2 size,
            Vector2 position,
            Color panelAccentColor,
            Color panelButtonColor,
            Color panelSelectedColor,
            Color panelTextColor,
            Action onBack)
        {
            font = panelFont;
            accentColor = panelAccentColor;
            buttonColor = panelButtonColor;
            selectedColor = panelSelectedColor;
            textColor = panelTextColor;
            backAction = onBack;

            // The layout below is fixed: tabs on the top 32 px, the status line at 40 px down, and
            // rows from 66 px down.
            root = NewChild(parent, "Controls Settings");
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.anchoredPosition = position;
            root.sizeDelta = size;

            keyboardTabBackground = NewImage(root, "Keyboard Tab", buttonColor);
            keyboardTabRect = keyboardTabBackground.rectTransform;
            PlaceTopTab(keyboardTabRect, -102f);
            keyboardTabText = NewText(keyboardTabRect, "Keyboard Label", string.Empty, 16f, textColor, TextAlignmentOptions.Center);
            Stretch(keyboardTabText.rectTransform);

            gamepadTabBackground = NewImage(root, "Gamepad Tab", buttonColor);
            gamepadTabRect = gamepadTabBackground.rectTransform;
            PlaceTopTab(gamepadTabRect, 102f);
            gamepadTabText = NewText(gamepadTabRect, "Gamepad Label", string.Empty, 16f, textColor, TextAlignmentOptions.Center);
            Stretch(gamepadTabText.rectTransform);

            statusText = NewText(root, "Status", string.Empty, 13f, accentColor, TextAlignmentOptions.Center);
            RectTransform status = statusText.rectTransform;
            status.anchorMin = status.anchorMax = new Vector2(0.5f, 1f);
            status.pivot = new Vector2(0.5f, 1f);
            status.anchoredPosition = new Vector2(0f, -40f);
            status.sizeDelta = new Vector2(size.x, 24f);

            // The store must be loaded before RebuildRows, which sizes the row list from
            // GetBindings.
            Input.InputBindingStore.EnsureLoaded();
            // Subscribed for the panel's lifetime; Destroy removes the handler so the store stops
            // calling into a torn-down panel.
            Input.InputBindingStore.BindingsChanged += OnBindingsChanged;
            RebuildRows();
        }

        public bool IsRebinding => rebindOperation != null;

        /// <summary>
        /// Hiding first cancels any running capture, so the action is re-enabled and the operation
        /// disposed before the panel disappears.
        /// </summary>
        public void SetActive(bool active)
        {
            if (!active)
            {
                CancelRebind();
            }

            root.gameObject.SetActive(active);
            if (active)
            {
                selectedIndex = 0;
                // Starting at the full delay keeps a direction that is still held when the panel
                // opens from moving the selection at once.
                navReArmTime = NavReArmDelay;
                statusKey = null;
                Refresh();
            }
        }

        /// <summary>
        /// Frame handler for keys and stick. Input is ignored while a capture runs, so the keys
        /// pressed for the capture don't also navigate. Vertical input wins over horizontal when
        /// both pass the threshold.
        /// </summary>
        public void HandleInput()
        {
            if (!root.gameObject.activeSelf || IsRebinding)
            {
                return;
            }

            navReArmTime -= Time.unscaledDeltaTime;
            float vertical = ReadVertical();
            float horizontal = ReadHorizontal();

            if (Mathf.Abs(vertical) > StickThreshold)
            {
                if (navReArmTime <= 0f)
                {
                    // Up reads positive but rows run top to bottom with rising index, so up maps
                    // to -1 and down to +1.
                    MoveSelection(vertical < 0f ? 1 : -1);
                    navReArmTime = NavReArmDelay;
                }
            }
            else if (Mathf.Abs(horizontal) > StickThreshold)
            {
                if (navReArmTime <= 0f)
                {
                    // Left and right both toggle between the two tabs.
                    SetDevice(currentDevice == BindingDevice.Keyboard ? BindingDevice.Gamepad : BindingDevice.Keyboard);
                    navReArmTime = NavReArmDelay;
                }
            }
            else
            {
                // With no direction held the delay is dropped to zero or below, so the next press
                // acts at once and only a held direction waits between steps.
                navReArmTime = Mathf.Min(navReArmTime, 0f);
            }

            if (SubmitPressed())
            {
                Activate(selectedIndex);
            }
            else if (CancelPressed())
            {
                backAction?.Invoke();
            }
        }

        /// <summary>
        /// Hit tests are done by hand because every Image and text here has raycastTarget off.
        /// Passing a null camera to RectangleContainsScreenPoint treats the rects as on a
        /// screen-space overlay canvas.
        /// </summary>
        public void HandleMouse()
        {
            if (!root.gameObject.activeSelf || IsRebinding)
            {
                return;
            }

            Mouse mouse = Mouse.current;
            if (mouse == null)
            {
                return;
            }

            // A click on a tab switches device and returns before any row hit test, because
            // SetDevice has just rebuilt the rows.
            Vector2 point = mouse.position.ReadValue();
            if (mouse.leftButton.wasPressedThisFrame)
            {
                if (RectTransformUtility.RectangleContainsScreenPoint(keyboardTabRect, point, null))
                {
                    SetDevice(BindingDevice.Keyboard);
                    return;
                }
                if (RectTransformUtility.RectangleContainsScreenPoint(gamepadTabRect, point, null))
                {
                    SetDevice(BindingDevice.Gamepad);
                    return;
                }
            }

            // Hovering moves the selection without calling Refresh, so the highlight updates on
            // the next Refresh. Only a moving or clicking pointer takes the selection, so one
            // resting over a row doesn't pull it back from the keys or stick every frame.
            bool pointerActive = point != lastMousePosition || mouse.leftButton.wasPressedThisFrame;
            lastMousePosition = point;
            for (int i = 0; i < rows.Count; i++)
            {
                if (!pointerActive || !RectTransformUtility.RectangleContainsScreenPoint(rows[i].Rect, point, null))
                {
                    continue;
                }

                selectedIndex = i;
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    Activate(i);
                }

                break;
            }
        }

        /// <summary>
        /// Writes localized text and highlight colors into the existing rows without creating any.
        /// It expects the row count to equal bindings.Count + 2 for the current device, as
        /// RebuildRows lays them out.
        /// </summary>
        public void Refresh()
        {
            keyboardTabText.text = Loc.Localization.Get("settings.keyboard");
            gamepadTabText.text = Loc.Localization.Get("settings.gamepad");
            keyboardTabBackground.color = currentDevice == BindingDevice.Keyboard ? selectedColor : buttonColor;
            gamepadTabBackground.color = currentDevice == BindingDevice.Gamepad ? selectedColor : buttonColor;

            IReadOnlyList<RebindableBinding> bindings = Input.InputBindingStore.GetBindings(currentDevice);
            for (int i = 0; i < bindings.Count; i++)
            {
                RowVisual row = rows[i];
                row.Label.text = Loc.Localization.Get(bindings[i].LabelKey);
                // During a capture the selected row shows the press-a-control prompt in place of
                // its current binding.
                row.Value.text = IsRebinding && i == selectedIndex
                    ? Loc.Localization.Get("settings.press_control")
                    : Input.InputBindingStore.GetDisplayString(bindings[i]);
                row.Background.color = i == selectedIndex ? selectedColor : buttonColor;
            }

            int resetIndex = bindings.Count;
            rows[resetIndex].Label.text = Loc.Localization.Get("settings.reset");
            rows[resetIndex].Value.text = string.Empty;
            rows[resetIndex].Background.color = resetIndex == selectedIndex ? selectedColor : buttonColor;

            int backIndex = bindings.Count + 1;
            rows[backIndex].Label.text = Loc.Localization.Get("menu.back");
            rows[backIndex].Value.text = string.Empty;
            rows[backIndex].Background.color = backIndex == selectedIndex ? selectedColor : buttonColor;

            statusText.text = string.IsNullOrEmpty(statusKey)
                ? Loc.Localization.Get("settings.device_hint")
                : Loc.Localization.Get(statusKey);
        }

        /// <summary>
        /// Unsubscribing before cancelling means the store's change event no longer reaches this
        /// panel. The cancel callback still runs Refresh on the live root before the root object is
        /// destroyed.
        /// </summary>
        public void Destroy()
        {
            Input.InputBindingStore.BindingsChanged -= OnBindingsChanged;
            CancelRebind();
            if (root != null && root.gameObject != null)
            {
                UnityEngine.Object.Destroy(root.gameObject);
            }
        }

        /// <summary>
        /// Throws away and recreates every row for the current device, because the two tabs can
        /// list different numbers of bindings.
        /// </summary>
        private void RebuildRows()
        {
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Rect != null)
                {
                    // Object.Destroy takes effect only at the end of the frame, so the old row is
                    // hidden first to keep it from drawing beside the new rows.
                    rows[i].Rect.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(rows[i].Rect.gameObject);
                }
            }

            rows.Clear();
            // The two extra rows are reset and back.
            int count = Input.InputBindingStore.GetBindings(currentDevice).Count + 2;
            // 66 px is taken by the tabs and status above the list, and 4 px is kept at the
            // bottom.
            float listHeight = Mathf.Max(1f, root.sizeDelta.y - 66f - 4f);
            // Rows fill the space left after the 3 px gaps, capped at 25 px. For a root 400 px
            // tall and 12 rows: list 330, (330 - 33) / 12 = 24.75 px per row.
            float rowHeight = Mathf.Min(25f, (listHeight - 3f * (count - 1)) / count);
            for (int i = 0; i < count; i++)
            {
                Image background = NewImage(root, $"Control Row {i}", buttonColor);
                RectTransform rect = background.rectTransform;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
                rect.pivot = new Vector2(0.5f, 1f);
                rect.sizeDelta = new Vector2(root.sizeDelta.x - 40f, rowHeight);
                rect.anchoredPosition = new Vector2(0f, -66f - i * (rowHeight + 3f));

                // Label takes the left 58% of the row and the binding text the rest, each padded
                // 12 px from its outer edge.
                TMP_Text label = NewText(rect, "Action", string.Empty, 14f, textColor, TextAlignmentOptions.Left);
                RectTransform labelRect = label.rectTransform;
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = new Vector2(0.58f, 1f);
                labelRect.offsetMin = new Vector2(12f, 0f);
                labelRect.offsetMax = Vector2.zero;

                TMP_Text value = NewText(rect, "Binding", string.Empty, 14f, accentColor, TextAlignmentOptions.Right);
                RectTransform valueRect = value.rectTransform;
                valueRect.anchorMin = new Vector2(0.58f, 0f);
                valueRect.anchorMax = Vector2.one;
                valueRect.offsetMin = Vector2.zero;
                valueRect.offsetMax = new Vector2(-12f, 0f);

                rows.Add(new RowVisual
                {
                    Rect = rect,
                    Background = background,
                    Label = label,
                    Value = value
                });
            }

            // The clamp keeps the selection on a real row when the new list is shorter.
            selectedIndex = Mathf.Clamp(selectedIndex, 0, rows.Count - 1);
            Refresh();
        }

        /// <summary>
        /// Re-selecting the current tab does nothing, so a click on the active tab keeps the
        /// selection and status.
        /// </summary>
        private void SetDevice(BindingDevice device)
        {
            if (currentDevice == device)
            {
                return;
            }

            currentDevice = device;
            selectedIndex = 0;
            statusKey = null;
            RebuildRows();
        }

        private void MoveSelection(int delta)
        {
            if (rows.Count == 0)
            {
                return;
            }

            // Adding rows.Count before the modulo keeps the result non-negative, so moving up from
            // row 0 of 12 gives (0 - 1 + 12) % 12 = 11.
            selectedIndex = (selectedIndex + delta + rows.Count) % rows.Count;
            Refresh();
        }

        /// <summary>
        /// The index decides the action by position: a binding row starts a capture, bindings.Count
        /// resets all bindings, and anything past it acts as back.
        /// </summary>
        private void Activate(int index)
        {
            IReadOnlyList<RebindableBinding> bindings = Input.InputBindingStore.GetBindings(currentDevice);
            if (index < bindings.Count)
            {
                StartRebind(bindings[index], index);
                return;
            }

            if (index == bindings.Count)
            {
                Input.InputBindingStore.ResetToDefaults();
                statusKey = "settings.reset_done";
                Refresh();
                return;
            }

            backAction?.Invoke();
        }

        /// <summary>
        /// TryResolve fills rebindAction and rebindBindingIndex with the action and binding slot to
        /// capture into. The IsRebinding check comes first, so a running capture's fields are not
        /// overwritten.
        /// </summary>
        private void StartRebind(RebindableBinding binding, int rowIndex)
        {
            if (IsRebinding || !Input.InputBindingStore.TryResolve(
                binding,
                out rebindAction,
                out rebindBindingIndex))
            {
                return;
            }

            selectedIndex = rowIndex;
            // The current override is kept so a conflicting result can be undone.
            previousOverridePath = rebindAction.bindings[rebindBindingIndex].overridePath;
            rebindActionWasEnabled = rebindAction.enabled;
            if (rebindActionWasEnabled)
            {
                // The Input System does not allow an interactive rebind on an enabled action, so
                // the action is disabled here and re-enabled in DisposeRebindOperation.
                rebindAction.Disable();
            }

            // "<Device>" stands for the device matching the selected tab, so a capture
            // never silently switches from keyboard to gamepad. Another device's stray
            // input is ignored and simply keeps us listening. The operation holds one
            // cancel control, a later one replacing it, so it is that device's back key.
            string devicePath = binding.Device == BindingDevice.Keyboard ? "<Keyboard>" : "<Gamepad>";
            statusKey = "settings.press_control";
            // Only controls that match the tab's device path and the binding's expected layout are
            // accepted. Escape or the east face button ends the capture as a cancel.
            var operation = rebindAction
                .PerformInteractiveRebinding(rebindBindingIndex)
                .WithControlsHavingToMatchPath(devicePath)
                .WithExpectedControlType(binding.ExpectedControlLayout)
                .WithCancelingThrough(binding.Device == BindingDevice.Keyboard ? "<Keyboard>/escape" : "<Gamepad>/buttonEast");

            if (binding.Device == BindingDevice.Keyboard)
            {
                // The arrow keys stay reserved for menu navigation.
                operation.WithControlsExcluding("<Keyboard>/upArrow")
                    .WithControlsExcluding("<Keyboard>/downArrow")
                    .WithControlsExcluding("<Keyboard>/leftArrow")
                    .WithControlsExcluding("<Keyboard>/rightArrow");
            }
            else if (binding.ExpectedControlLayout == "Button")
            {
                // A button action shouldn't capture the whole D-pad.
                operation.WithControlsExcluding("<Gamepad>/dpad");
            }

            // Both callbacks run from the Input System's update. Each path goes through
            // DisposeRebindOperation, which clears rebindOperation and restores the action.
            rebindOperation = operation
                .OnCancel(_ => FinishCancelledRebind())
                .OnComplete(_ => FinishCompletedRebind(binding));
            rebindOperation.Start();
            Refresh();
        }

        /// <summary>
        /// By now the operation has written the captured control as an override, so effectivePath
        /// is the new path. On a conflict the previous override is put back and nothing is saved.
        /// Otherwise the store saves the new set.
        /// </summary>
        private void FinishCompletedRebind(RebindableBinding binding)
        {
            string newPath = rebindAction.bindings[rebindBindingIndex].effectivePath;
            if (Input.InputBindingStore.HasConflict(binding, newPath))
            {
                RestorePreviousOverride();
                statusKey = "settings.conflict";
            }
            else
            {
                Input.InputBindingStore.Save();
                statusKey = "settings.saved";
            }

            // Disposing comes after the check and restore, because both read rebindAction and
            // rebindBindingIndex, which disposing clears.
            DisposeRebindOperation();
            Refresh();
        }

        private void FinishCancelledRebind()
        {
            statusKey = "settings.cancelled";
            DisposeRebindOperation();
            Refresh();
        }

        /// <summary>
        /// Cancel runs the OnCancel callback set in StartRebind, which disposes the operation and
        /// refreshes; with no capture running this does nothing.
        /// </summary>
        private void CancelRebind()
        {
            if (rebindOperation != null)
            {
                rebindOperation.Cancel();
            }
        }

        private void RestorePreviousOverride()
        {
            if (rebindAction == null || rebindBindingIndex < 0)
            {
                return;
            }

            if (string.IsNullOrEmpty(previousOverridePath))
            {
                rebindAction.RemoveBindingOverride(rebindBindingIndex);
            }
            else
            {
                rebindAction.ApplyBindingOverride(rebindBindingIndex, previousOverridePath);
            }
        }

        private void DisposeRebindOperation()
        {
            // The field is cleared before Dispose so IsRebinding is already false while the rest
            // of the cleanup and any later Refresh run.
            InputActionRebindingExtensions.RebindingOperation operation = rebindOperation;
            rebindOperation = null;
            operation?.Dispose();
            if (rebindActionWasEnabled && rebindAction != null)
            {
                rebindAction.Enable();
            }

            rebindAction = null;
            rebindBindingIndex = -1;
            previousOverridePath = null;
            rebindActionWasEnabled = false;
        }

        /// <summary>
        /// Refreshes text only; the row count stays as last built by RebuildRows.
        /// </summary>
        private void OnBindingsChanged()
        {
            Refresh();
        }

        /// <summary>
        /// Sums keyboard keys, the left stick and the D-pad, then clamps. Opposite inputs cancel:
        /// up held with down held reads 0, so neither moves the selection.
        /// </summary>
        private static float ReadVertical()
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

        /// <summary>
        /// Same summing and clamping as ReadVertical, on the horizontal axis; right is positive.
        /// </summary>
        private static float ReadHorizontal()
        {
            float value = 0f;
            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                if (keyboard.rightArrowKey.isPressed || keyboard.dKey.isPressed)
                {
                    value += 1f;
                }

                if (keyboard.leftArrowKey.isPressed || keyboard.aKey.isPressed)
                {
                    value -= 1f;
                }
            }

            var gamepad = Gamepad.current;
            if (gamepad != null)
            {
                value += gamepad.leftStick.x.ReadValue();
                if (gamepad.dpad.right.isPressed)
                {
                    value += 1f;
                }

                if (gamepad.dpad.left.isPressed)
                {
                    value -= 1f;
                }
            }

            return Mathf.Clamp(value, -1f, 1f);
        }

        private static bool SubmitPressed()
        {
            // && binds tighter than ||, so each clause carries its own null check on the keyboard.
            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard.enterKey.wasPressedThisFrame
                || keyboard != null && keyboard.spaceKey.wasPressedThisFrame
                || keyboard != null && keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                return true;
            }

            var gamepad = Gamepad.current;
            return gamepad != null && gamepad.buttonSouth.wasPressedThisFrame;
        }

        private static bool CancelPressed()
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
        /// Tabs are 196 px wide and centred at ±102 px, which leaves an 8 px gap between them at
        /// the top edge of the root.
        /// </summary>
        private static void PlaceTopTab(RectTransform rect, float x)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(x, 0f);
            rect.sizeDelta = new Vector2(196f, 32f);
        }

        internal static RectTransform NewChild(Transform parent, string objectName)
        {
            var go = new GameObject(objectName, typeof(RectTransform));
            // Passing false keeps the new object's local layout values instead of preserving a
            // world position under the new parent.
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        internal static Image NewImage(Transform parent, string objectName, Color color)
        {
            var go = new GameObject(objectName, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.color = color;
            // Raycasts are off so the EventSystem ignores these graphics; HandleMouse does all hit
            // testing.
            image.raycastTarget = false;
            return image;
        }

        private TMP_Text NewText(Transform parent, string objectName, string content, float size, Color color, TextAlignmentOptions alignment)
        {
            var go = new GameObject(objectName, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var text = go.GetComponent<TextMeshProUGUI>();
            // Without a panel font, TextMeshPro's own default font asset stays in place.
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
        /// Makes the rect fill its parent exactly, with zero offsets on all sides.
        /// </summary>
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// References to one row's objects, so Refresh can update text and color without searching
        /// the hierarchy.
        /// </summary>
        private sealed class RowVisual
        {
            public RectTransform Rect;
            public Image Background;
            public TMP_Text Label;
            public TMP_Text Value;
        }
    }
}

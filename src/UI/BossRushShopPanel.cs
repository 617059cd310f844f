/*
 * Builds a Boss Rush shop overlay from uGUI objects once, at construction. It has one row per
 * catalog card, a Rush Life row, one row per loadout slot, Reset and Back, plus a detail card and
 * a hint line. HandleInput and HandleMouse read this-frame key and button presses, so they are
 * meant to be polled every frame. They move selectedIndex and route activations into
 * BossRushLoadoutStore, and into MetaProgress for Reset. Refresh then repaints every label, color
 * and the detail card from the stores. The fields selectedIndex, assignMode/assignCard and the
 * reset arming are shared by input handling and painting, and Refresh does nothing while the root
 * is inactive.
 */
using System;
using System.Collections.Generic;
using TMPro;
using TopDown.Loc;
using TopDown.Progression;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TopDown.UI
{
    // The Boss Rush meta-shop overlay. Its focus is permanent card purchases plus
    // the 4 equippable starting-loadout slots, and it reads BossRushLoadoutStore.
    //
    // The panel never touches a RunController: every purchase/equip/upgrade mutates
    // only BossRushLoadoutStore (or, for Reset, MetaProgress as well).
    //
    // Layout: a vertical list of rows on the left (one per card in Catalog, a
    // Rush-Life buy row, four slot rows, Reset, then Back), with a detail card on the
    // right previewing whichever row is highlighted. Selecting an unpurchased
    // card buys it, selecting a purchased card enters "assign mode" where a slot
    // row can then be selected to equip it.
    public sealed partial class BossRushShopPanel
    {
        // Muted de-emphasis for a row that can't currently accept input
        // (assign mode disabling non-slot rows).
        private static readonly Color DisabledText = new Color(1f, 1f, 1f, 0.45f);

        private readonly Transform parent;
        private readonly TMP_FontAsset font;
        private readonly float rowHeight;
        private readonly float rowFontSize;
        private readonly Color accentColor;
        private readonly Color rowColor;
        private readonly Color rowSelectedColor;
        private readonly Color textColor;
        private readonly Color ownedColor;
        private readonly Color affordableColor;
        private readonly Color unaffordableColor;
        private readonly Vector2 detailCardPosition;
        /// <summary>
        /// Invoked both by Cancel outside assign mode and by activating the Back row; it may be
        /// null.
        /// </summary>
        private readonly Action onBack;

        /// <summary>
        /// Owns every UI object the panel creates. It is null after Destroy, and Refresh returns
        /// early when it is null or inactive.
        /// </summary>
        private GameObject root;
        private TMP_Text hintText;

        // Detail card (read-only preview of the highlighted row).
        private Image detailCard;
        private Image detailAccentTop;
        private Image detailAccentBottom;
        private TMP_Text detailEvoBadge;
        private TMP_Text detailTitle;
        private TMP_Text detailDescription;
        private TMP_Text detailStatus;

        // Rows, built once in Build — never per-Refresh.
        private readonly List<Row> rows = new List<Row>();

        /// <summary>
        /// Index into rows. It is only ever set to a valid index, and while assignMode is set,
        /// navigation keeps it on Slot rows.
        /// </summary>
        private int selectedIndex;
        /// <summary>
        /// Compared with the current pointer position each HandleMouse call to tell whether the
        /// mouse moved.
        /// </summary>
        private Vector2 lastMousePosition;
        /// <summary>
        /// Countdown in unscaled seconds; a held direction steps only when it reaches zero or
        /// below.
        /// </summary>
        private float navReArmTime;
        private bool assignMode;
        /// <summary>
        /// Meaningful only while assignMode is true; ActivateSlot, ExitAssignMode and RefreshDetail
        /// all read it.
        /// </summary>
        private UpgradeType assignCard;

        // Reset row is two-press: first press arms, a second press within the
        // window confirms. Purely panel-local, nothing persisted.
        private bool resetArmed;
        /// <summary>
        /// Deadline in Time.unscaledTime. ActivateReset and RowLabel both compare against it, so
        /// the confirm label reverts once the window passes even though resetArmed is still true.
        /// </summary>
        private float resetArmedUntil;

        /// <summary>
        /// Repeat interval while a direction is held: 0.16 s gives roughly six steps per second.
        /// </summary>
        private const float NavReArmDelay = 0.16f;
        /// <summary>
        /// Keyboard and d-pad values are whole units and always clear this, while the stick needs
        /// more than half deflection.
        /// </summary>
        private const float StickThreshold = 0.5f;
        private const float ResetConfirmSeconds = 3f;

        public BossRushShopPanel(Transform parent, TMP_FontAsset font, Vector2 panelSize, Vector2 panelPosition,
            Vector2 detailCardPosition, float rowHeight, float rowFontSize, Color accentColor,
            Color rowColor, Color rowSelectedColor, Color textColor, Color ownedColor,
            Color affordableColor, Color unaffordableColor, Action onBack)
        {
            this.parent = parent;
            this.font = font;
            // Floors keep rows usable: a rowHeight of 4 becomes 8, and a font size of 3 becomes 6.
            this.rowHeight = Mathf.Max(8f, rowHeight);
            this.rowFontSize = Mathf.Max(6f, rowFontSize);
            this.accentColor = accentColor;
            this.rowColor = rowColor;
            this.rowSelectedColor = rowSelectedColor;
            this.textColor = textColor;
            this.ownedColor = ownedColor;
            this.affordableColor = affordableColor;
            this.unaffordableColor = unaffordableColor;
            this.detailCardPosition = detailCardPosition;
            this.onBack = onBack;

            // Must come after every field assignment, because Build's row and text helpers read
            // rowHeight, rowColor, textColor and font.
            Build(panelSize, panelPosition);
        }

        /// <summary>
        /// Activating resets the panel to the first row and clears assign and reset state. Setting
        /// navReArmTime to the full delay stops a still-held direction from stepping at once.
        /// Refresh runs after the root is shown because it skips an inactive root. Deactivating
        /// leaves all state untouched.
        /// </summary>
        public void SetActive(bool active)
        {
            if (root != null)
            {
                root.SetActive(active);
            }

            if (active)
            {
                assignMode = false;
                resetArmed = false;
                selectedIndex = 0;
                navReArmTime = NavReArmDelay;
                Refresh();
            }
        }

        /// <summary>
        /// Afterwards Refresh returns early, and Move and Activate return on the empty row list.
        /// </summary>
        public void Destroy()
        {
            if (root != null)
            {
                UnityEngine.Object.Destroy(root);
                root = null;
            }

            rows.Clear();
        }

        public void HandleInput()
        {
            // Unscaled time keeps navigation working while Time.timeScale is 0.
            navReArmTime -= Time.unscaledDeltaTime;
            float vertical = ReadVertical();
            if (Mathf.Abs(vertical) > StickThreshold)
            {
                if (navReArmTime <= 0f)
                {
                    // Positive vertical means up, which steps to a lower index. The down arrow
                    // gives -1, so Move(+1) is called.
                    Move(vertical < 0f ? 1 : -1);
                    navReArmTime = NavReArmDelay;
                }
            }
            else
            {
                // Releasing the input lets the next press step immediately.
                navReArmTime = Mathf.Min(navReArmTime, 0f);
            }

            // Submit takes priority over Cancel in the same frame. Neither branch repaints; the
            // new state appears the next time Refresh runs.
            if (SubmitPressed())
            {
                Activate(selectedIndex);
            }
            else if (CancelPressed())
            {
                // Cancel backs out of assign mode first, so closing the panel from assign mode
                // takes a second cancel.
                if (assignMode)
                {
                    ExitAssignMode();
                }
                else
                {
                    onBack?.Invoke();
                }
            }
        }

        // Mouse hover + click activation for the shop's selectable rows; a no-op
        // when no mouse is attached. In assign mode only slot rows take the hover.
        public void HandleMouse()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null)
            {
                return;
            }

            Vector2 screenPos = mouse.position.ReadValue();
            // Only a moving or clicking pointer takes the selection, so one resting over a row
            // doesn't pull it back from the keys or stick every frame.
            bool pointerActive = screenPos != lastMousePosition || mouse.leftButton.wasPressedThisFrame;
            lastMousePosition = screenPos;
            for (int i = 0; i < rows.Count; i++)
            {
                RectTransform rowRect = rows[i].Rect;
                if (rowRect == null)
                {
                    continue;
                }

                // A null camera tests the point as for a screen-space overlay canvas.
                if (pointerActive && RectTransformUtility.RectangleContainsScreenPoint(rowRect, screenPos, null))
                {
                    if (!assignMode || rows[i].Kind == RowKind.Slot)
                    {
                        selectedIndex = i;
                    }

                    // The click activates selectedIndex. In assign mode, clicking a non-slot row
                    // therefore activates the slot still highlighted.
                    if (mouse.leftButton.wasPressedThisFrame)
                    {
                        Activate(selectedIndex);
                    }

                    // Only the first row under the pointer is considered.
                    break;
                }
            }
        }

        /// <summary>
        /// Steps with wrap-around. The safety counter bounds the search to rows.Count tries, so
        /// selection stays put if no eligible row is found.
        /// </summary>
        private void Move(int delta)
        {
            if (rows.Count == 0)
            {
                return;
            }

            int next = selectedIndex;
            for (int safety = 0; safety < rows.Count; safety++)
            {
                // Adding rows.Count keeps the dividend non-negative, since C# % keeps the sign.
                // With 5 rows at index 0 and delta -1: (0 - 1 + 5) % 5 = 4, which is the last row.
                next = (next + delta + rows.Count) % rows.Count;
                if (!assignMode || rows[next].Kind == RowKind.Slot)
                {
                    // Moving away disarms Reset, while landing on the same row (a lone eligible
                    // slot) keeps it armed.
                    if (next != selectedIndex)
                    {
                        resetArmed = false;
                    }
                    selectedIndex = next;
                    return;
                }
            }
        }

        private void Activate(int index)
        {
            if (index < 0 || index >= rows.Count)
            {
                return;
            }

            Row row = rows[index];
            // Any other activation disarms Reset, so confirming needs two consecutive Reset
            // presses.
            if (row.Kind != RowKind.Reset)
            {
                resetArmed = false;
            }

            switch (row.Kind)
            {
                case RowKind.Card:
                    // Card rows store their position in Catalog, not the card type itself.
                    ActivateCard(BossRushLoadoutStore.Catalog[row.Index].Type);
                    break;
                case RowKind.RushLife:
                    // The result is ignored; a failed purchase simply leaves the label unchanged.
                    BossRushLoadoutStore.TryBuyRushLife();
                    break;
                case RowKind.Slot:
                    ActivateSlot(row.Index);
                    break;
                case RowKind.Reset:
                    ActivateReset();
                    break;
                case RowKind.Back:
                    onBack?.Invoke();
                    break;
            }
        }

        /// <summary>
        /// Example: armed at t=10 gives a deadline of 13. A press at 12.5 wipes both stores, while
        /// a press at 14 re-arms until 17 instead of resetting.
        /// </summary>
        private void ActivateReset()
        {
            if (resetArmed && Time.unscaledTime <= resetArmedUntil)
            {
                resetArmed = false;
                // MetaProgress is reset before the loadout store.
                MetaProgress.ResetAll();
                BossRushLoadoutStore.ResetAll();
            }
            else
            {
                resetArmed = true;
                resetArmedUntil = Time.unscaledTime + ResetConfirmSeconds;
            }
        }

        private void ActivateCard(UpgradeType type)
        {
            // For an unpurchased card the result of TryPurchaseCard is ignored; a failed buy
            // changes nothing here.
            if (!BossRushLoadoutStore.IsPurchased(type))
            {
                BossRushLoadoutStore.TryPurchaseCard(type);
                return;
            }

            // Already purchased → assign mode: the next slot-row activation equips this card.
            assignMode = true;
            assignCard = type;
            for (int i = 0; i < rows.Count; i++)
            {
                // Jumps to the first slot in index order whose level is above 0. Level 0 is what
                // RowLabel shows as locked.
                if (rows[i].Kind == RowKind.Slot && BossRushLoadoutStore.GetSlotLevel(rows[i].Index) > 0)
                {
                    selectedIndex = i;
                    return;
                }
            }

            // No unlocked slot to equip into — abort assign mode rather than strand the player.
            assignMode = false;
        }

        private void ActivateSlot(int slot)
        {
            if (assignMode)
            {
                // Only a successful equip leaves assign mode, so after a refused equip the player
                // can try another slot.
                if (BossRushLoadoutStore.TryEquip(slot, assignCard))
                {
                    ExitAssignMode();
                }
                return;
            }

            // Level-0 slots go through the same upgrade path; RowLabel shows their cost via
            // GetSlotUpgradeCost.
            if (BossRushLoadoutStore.CanUpgradeSlot(slot))
            {
                BossRushLoadoutStore.TryUpgradeSlot(slot);
            }
        }

        /// <summary>
        /// Returns the highlight to the card row being assigned. If no row matches, the selection
        /// stays where it was.
        /// </summary>
        private void ExitAssignMode()
        {
            assignMode = false;
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Kind == RowKind.Card && BossRushLoadoutStore.Catalog[rows[i].Index].Type == assignCard)
                {
                    selectedIndex = i;
                    return;
                }
            }
        }

        public void Refresh()
        {
            if (root == null || !root.activeSelf)
            {
                return;
            }

            // Every label is rebuilt from the stores on each call, so prices, ownership and equip
            // state always reflect the latest purchase.
            for (int i = 0; i < rows.Count; i++)
            {
                Row row = rows[i];
                bool selected = i == selectedIndex;
                // In assign mode only slot rows keep full text color. The selected background is
                // applied independently of dimming.
                bool dimmed = assignMode && !(row.Kind == RowKind.Slot);

                row.Background.color = selected ? rowSelectedColor : rowColor;
                row.Text.color = dimmed ? DisabledText : textColor;
                row.Text.text = RowLabel(row);
            }

            if (hintText != null)
            {
                hintText.text = Localization.Get(assignMode ? "rushshop.assign_hint" : "rushshop.hint");
            }

            RefreshDetail();
        }

        /// <summary>
        /// Emits a TextMeshPro rich-text color tag using RGB only, dropping alpha: Color.red gives
        /// "&lt;color=#FF0000&gt;text&lt;/color&gt;".
        /// </summary>
        private static string Tint(string text, Color color)
        {
            return "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
        }

        /// <summary>
        /// Produces each row's text from the current store state, coloring prices by affordability.
        /// </summary>
        private string RowLabel(Row row)
        {
            switch (row.Kind)
            {
                case RowKind.Card:
                {
                    BossRushLoadoutStore.CardInfo info = BossRushLoadoutStore.Catalog[row.Index];
                    string title = LocalizedTitle(info.Type);
                    if (!BossRushLoadoutStore.IsPurchased(info.Type))
                    {
                        // Affordability is inclusive: 50 souls against a 50-soul cost counts as
                        // affordable.
                        Color costColor = MetaProgress.Souls >= info.SoulCost ? affordableColor : unaffordableColor;
                        return title + "  ·  " + Tint(Localization.Format("rushshop.cost_souls", info.SoulCost), costColor);
                    }

                    int equippedSlot = FindEquippedSlot(info.Type);
                    // Slot numbers are shown 1-based: a card in slot index 2 reads as slot 3.
                    string purchasedLabel = equippedSlot >= 0
                        ? Tint(Localization.Format("rushshop.equipped_in", equippedSlot + 1), accentColor)
                        : Tint("✓ " + Localization.Get("rushshop.purchased"), ownedColor);
                    return title + "  ·  " + purchasedLabel;
                }
                case RowKind.RushLife:
                {
                    Color lifeColor = MetaProgress.Souls >= BossRushLoadoutStore.RushLifeSoulCost ? affordableColor : unaffordableColor;
                    return Localization.Format("rushshop.life_row",
                        Tint(BossRushLoadoutStore.RushLifeSoulCost.ToString(), lifeColor),
                        BossRushLoadoutStore.RushExtraLives);
                }
                case RowKind.Slot:
                {
                    int slot = row.Index;
                    int level = BossRushLoadoutStore.GetSlotLevel(slot);
                    int cost = BossRushLoadoutStore.GetSlotUpgradeCost(slot);
                    bool soulCost = BossRushLoadoutStore.NextSlotStepCostsSouls(slot);
                    // NextSlotStepCostsSouls picks which currency the next step is measured
                    // against; the same flag also picks the locked-row key below.
                    Color costColor = (soulCost ? MetaProgress.Souls : MetaProgress.Crystals) >= cost ? affordableColor : unaffordableColor;
                    if (level <= 0)
                    {
                        return Localization.Format(soulCost ? "rushshop.slot_locked_souls" : "rushshop.slot_locked",
                            slot + 1, Tint(cost.ToString(), costColor));
                    }

                    UpgradeType? equipped = BossRushLoadoutStore.GetEquipped(slot);
                    string equippedLabel = equipped.HasValue
                        ? Tint(LocalizedTitle(equipped.Value), accentColor)
                        : Localization.Get("rushshop.empty_slot");
                    // The upgrade suffix appears only while another step is allowed, so a maxed
                    // slot shows just its level and equipped card.
                    if (BossRushLoadoutStore.CanUpgradeSlot(slot))
                    {
                        return Localization.Format("rushshop.slot_row", slot + 1, level, equippedLabel)
                            + "  ·  "
                            + Localization.Format("rushshop.slot_upgrade", Tint(cost.ToString(), costColor));
                    }

                    return Localization.Format("rushshop.slot_row", slot + 1, level, equippedLabel);
                }
                case RowKind.Reset:
                    // The time check makes the confirm label lapse on its own once the window
                    // ends.
                    return resetArmed && Time.unscaledTime <= resetArmedUntil
                        ? Tint(Localization.Get("rushshop.reset_confirm"), unaffordableColor)
                        : Localization.Get("rushshop.reset");
                // Only Back reaches the default branch.
                default:
                    return Localization.Get("menu.back");
            }
        }

        // Detail preview: shows the highlighted card (the assigned card while in assign
        // mode, the row's own card otherwise) or the card equipped in a highlighted
        // slot; the detail card hides when nothing is relevant (Rush Life / Reset / Back
        // rows, an empty slot with no card selected for assignment).
        private void RefreshDetail()
        {
            // selectedIndex is never negative, so the upper-bound check alone guards the lookup.
            Row row = rows.Count > 0 && selectedIndex < rows.Count ? rows[selectedIndex] : null;

            UpgradeType? shown = null;
            if (assignMode)
            {
                shown = assignCard;
            }
            else if (row != null && row.Kind == RowKind.Card)
            {
                shown = BossRushLoadoutStore.Catalog[row.Index].Type;
            }
            else if (row != null && row.Kind == RowKind.Slot)
            {
                shown = BossRushLoadoutStore.GetEquipped(row.Index);
            }

            // Hides the card for a type with no catalog info, for example an equipped type
            // TryGetCardInfo doesn't recognise.
            bool hasShown = shown.HasValue && BossRushLoadoutStore.TryGetCardInfo(shown.Value, out _);
            detailCard.gameObject.SetActive(hasShown);
            if (!hasShown)
            {
                return;
            }

            // Repeats the lookup to get the info; it is known to succeed here.
            BossRushLoadoutStore.TryGetCardInfo(shown.Value, out BossRushLoadoutStore.CardInfo info);
            // Evolutions replace the accent with one fixed color across the strips, badge, title
            // and equipped status.
            Color evoColor = info.IsEvolution ? new Color(1f, 0.60f, 0.20f, 1f) : accentColor;
            detailAccentTop.color = evoColor;
            detailAccentBottom.gameObject.SetActive(info.IsEvolution);
            detailAccentBottom.color = evoColor;
            detailEvoBadge.gameObject.SetActive(info.IsEvolution);
            detailEvoBadge.color = evoColor;
            // Falls back to the literal "EVO" when the localization key is missing.
            detailEvoBadge.text = Localization.Has("card.evo") ? Localization.Get("card.evo") : "EVO";

            detailTitle.text = LocalizedTitle(info.Type);
            detailTitle.color = evoColor;
            detailDescription.text = LocalizedDescription(info);

            if (BossRushLoadoutStore.IsPurchased(info.Type))
            {
                int equippedSlot = FindEquippedSlot(info.Type);
                if (equippedSlot >= 0)
                {
                    // The stack count is the slot level capped by the card: level 5 with MaxStacks
                    // 3 shows 3.
                    int level = Mathf.Min(BossRushLoadoutStore.GetSlotLevel(equippedSlot), info.MaxStacks);
                    detailStatus.text = Localization.Format("rushshop.equipped_in", equippedSlot + 1)
                        + "  ·  " + Localization.Format("rushshop.stacks", level);
                    detailStatus.color = evoColor;
                }
                else
                {
                    detailStatus.text = "✓ " + Localization.Get("rushshop.purchased");
                    detailStatus.color = ownedColor;
                }
            }
            else
            {
                detailStatus.text = Localization.Format("rushshop.cost_souls", info.SoulCost);
                detailStatus.color = MetaProgress.Souls >= info.SoulCost ? affordableColor : unaffordableColor;
            }
        }

        private static int FindEquippedSlot(UpgradeType type)
        {
            // Scans slots in index order and returns the lowest match, or -1 when the card isn't
            // equipped.
            for (int i = 0; i < BossRushLoadoutStore.SlotCount; i++)
            {
                UpgradeType? equipped = BossRushLoadoutStore.GetEquipped(i);
                if (equipped.HasValue && equipped.Value == type)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Creates the whole hierarchy under parent, centered on panelPosition. Rows grow downward
        /// from the top-left corner and the detail card is pinned to the top-right.
        /// </summary>
        private void Build(Vector2 panelSize, Vector2 panelPosition)
        {
            root = new GameObject("BossRushShopPanel", typeof(RectTransform));
            root.transform.SetParent(parent, false);

            RectTransform rootRect = root.transform as RectTransform;
            rootRect.anchorMin = new Vector2(0.5f, 0.5f);
            rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            rootRect.anchoredPosition = panelPosition;
            rootRect.sizeDelta = panelSize;

            // Left column holds the rows; the detail card sits to its right.
            float listWidth = panelSize.x - 190f;

            // Rows (top → bottom): every card, Rush Life, the 4 slots, Reset, Back.
            float rowY = 0f;

            // Each call appends to rows and lowers rowY, so call order defines both row indices
            // and navigation order. Index is the catalog position for cards, the slot number for
            // slots, and 0 otherwise.
            void AddRow(RowKind kind, int index)
            {
                Image background = NewImage(rootRect, $"Row_{kind}_{index}", rowColor);
                RectTransform bgRect = background.rectTransform;
                bgRect.anchorMin = new Vector2(0f, 1f);
                bgRect.anchorMax = new Vector2(0f, 1f);
                bgRect.pivot = new Vector2(0f, 1f);
                bgRect.anchoredPosition = new Vector2(0f, rowY);
                bgRect.sizeDelta = new Vector2(listWidth, rowHeight);

                // Rows step down by rowHeight plus 2. With rowHeight 20 they sit at 0, -22, -44
                // and so on.
                rowY -= rowHeight + 2f;

                TMP_Text label = NewText(bgRect, "Label", "", rowFontSize, textColor, TextAlignmentOptions.MidlineLeft);
                RectTransform labelRect = label.rectTransform;
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.offsetMin = new Vector2(6f, 0f);
                labelRect.offsetMax = new Vector2(-6f, 0f);

                rows.Add(new Row { Kind = kind, Index = index, Background = background, Text = label, Rect = bgRect });
            }

            for (int i = 0; i < BossRushLoadoutStore.Catalog.Length; i++)
            {
                AddRow(RowKind.Card, i);
            }

            AddRow(RowKind.RushLife, 0);

            rowY -= 4f; // small gap before the slot rows, reads as its own group.

            for (int i = 0; i < BossRushLoadoutStore.SlotCount; i++)
            {
                AddRow(RowKind.Slot, i);
            }

            // The same 4-unit gap sets Reset and Back apart from the slots.
            rowY -= 4f;

            AddRow(RowKind.Reset, 0);
            AddRow(RowKind.Back, 0);

            // Detail card (right column).
            detailCard = NewImage(rootRect, "DetailCard", new Color(0.08f, 0.09f, 0.13f, 0.96f));
            RectTransform detailRect = detailCard.rectTransform;
            detailRect.anchorMin = new Vector2(1f, 1f);
            detailRect.anchorMax = new Vector2(1f, 1f);
            detailRect.pivot = new Vector2(1f, 1f);
            detailRect.anchoredPosition = detailCardPosition;
            detailRect.sizeDelta = new Vector2(168f, 224f);

            detailAccentTop = NewImage(detailRect, "Accent", accentColor);
            RectTransform accentRect = detailAccentTop.rectTransform;
            accentRect.anchorMin = new Vector2(0f, 1f);
            accentRect.anchorMax = new Vector2(1f, 1f);
            accentRect.pivot = new Vector2(0.5f, 1f);
            accentRect.sizeDelta = new Vector2(0f, 8f);
            accentRect.anchoredPosition = Vector2.zero;

            // Bottom accent — only shown for evolutions.
            detailAccentBottom = NewImage(detailRect, "AccentBottom", accentColor);
            RectTransform bottomAccentRect = detailAccentBottom.rectTransform;
            bottomAccentRect.anchorMin = new Vector2(0f, 0f);
            bottomAccentRect.anchorMax = new Vector2(1f, 0f);
            bottomAccentRect.pivot = new Vector2(0.5f, 0f);
            bottomAccentRect.sizeDelta = new Vector2(0f, 12f);
            bottomAccentRect.anchoredPosition = Vector2.zero;

            // The badge sits 14 units up, just above the 12-unit bottom accent.
            detailEvoBadge = NewText(detailRect, "EvoBadge", "EVO", 11f, accentColor, TextAlignmentOptions.Center);
            RectTransform evoBadgeRect = detailEvoBadge.rectTransform;
            evoBadgeRect.anchorMin = new Vector2(0f, 0f);
            evoBadgeRect.anchorMax = new Vector2(1f, 0f);
            evoBadgeRect.pivot = new Vector2(0.5f, 0f);
            evoBadgeRect.anchoredPosition = new Vector2(0f, 14f);
            evoBadgeRect.sizeDelta = new Vector2(0f, 16f);

            detailTitle = NewText(detailRect, "CardTitle", "", 17f, accentColor, TextAlignmentOptions.Center);
            RectTransform titleRect = detailTitle.rectTransform;
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            titleRect.anchoredPosition = new Vector2(0f, -22f);
            titleRect.sizeDelta = new Vector2(-16f, 50f);

            detailDescription = NewText(detailRect, "CardDesc", "", 14f, Color.white, TextAlignmentOptions.Center);
            RectTransform descRect = detailDescription.rectTransform;
            descRect.anchorMin = new Vector2(0f, 0f);
            descRect.anchorMax = new Vector2(1f, 1f);
            descRect.pivot = new Vector2(0.5f, 0.5f);
            // The description stretches between the title area and the status line through these
            // insets.
            descRect.offsetMin = new Vector2(12f, 46f);
            descRect.offsetMax = new Vector2(-12f, -74f);

            detailStatus = NewText(detailRect, "CardStatus", "", 11f, new Color(1f, 1f, 1f, 0.85f), TextAlignmentOptions.Center);
            RectTransform statusRect = detailStatus.rectTransform;
            statusRect.anchorMin = new Vector2(0f, 0f);
            statusRect.anchorMax = new Vector2(1f, 0f);
            statusRect.pivot = new Vector2(0.5f, 0f);
            statusRect.anchoredPosition = new Vector2(0f, 30f);
            statusRect.sizeDelta = new Vector2(-16f, 18f);

            // Hint line along the panel's bottom edge (below Back).
            hintText = NewText(rootRect, "Hint", "", 9f, new Color(1f, 1f, 1f, 0.70f), TextAlignmentOptions.Center);
            RectTransform hintRect = hintText.rectTransform;
            hintRect.anchorMin = new Vector2(0.5f, 0f);
            hintRect.anchorMax = new Vector2(0.5f, 0f);
            hintRect.pivot = new Vector2(0.5f, 0f);
            // A negative offset puts the hint just below the panel's bottom edge.
            hintRect.anchoredPosition = new Vector2(0f, -18f);
            hintRect.sizeDelta = new Vector2(panelSize.x, 16f);

            // A new GameObject starts active, so this Refresh paints the rows at once.
            Refresh();
        }

        private static string LocalizedTitle(UpgradeType type)
        {
            // For type X the key is "upgrade.X.title"; if it is missing, the enum name is shown.
            string key = $"upgrade.{type}.title";
            return Localization.Has(key) ? Localization.Get(key) : type.ToString();
        }

        // Keyboard Up/Down (arrows or W/S) + gamepad stick/d-pad, clamped to [-1, 1].
        private static float ReadVertical()
        {
            float value = 0f;

            Keyboard keyboard = Keyboard.current;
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

            Gamepad gamepad = Gamepad.current;
            if (gamepad != null)
            {
                // Sources are summed and then clamped. The up arrow plus a stick at 0.8 gives 1.8,
                // clamped to 1, while up on both keyboard and d-pad with down held elsewhere can
                // cancel to 0.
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
        /// True on a this-frame press of Enter, Space, numpad Enter or the gamepad south button.
        /// </summary>
        private static bool SubmitPressed()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null
                && (keyboard.enterKey.wasPressedThisFrame
                    || keyboard.spaceKey.wasPressedThisFrame
                    || keyboard.numpadEnterKey.wasPressedThisFrame))
            {
                return true;
            }

            Gamepad gamepad = Gamepad.current;
            return gamepad != null && gamepad.buttonSouth.wasPressedThisFrame;
        }

        /// <summary>
        /// True on a this-frame press of Escape or the gamepad east button.
        /// </summary>
        private static bool CancelPressed()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                return true;
            }

            Gamepad gamepad = Gamepad.current;
            return gamepad != null && gamepad.buttonEast.wasPressedThisFrame;
        }

        // ----- small uGUI helpers -----

        private Image NewImage(Transform parentTransform, string objectName, Color color)
        {
            GameObject go = new GameObject(objectName, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parentTransform, false);
            Image image = go.GetComponent<Image>();
            image.color = color;
            // Images don't catch raycasts. Mouse hover is found by HandleMouse's rectangle test
            // instead of UI events.
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Applies the panel font only when one was supplied, so TextMeshPro otherwise keeps its
        /// default font.
        /// </summary>
        private TMP_Text NewText(Transform parentTransform, string objectName, string content, float size,
            Color color, TextAlignmentOptions alignment)
        {
            GameObject go = new GameObject(objectName, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parentTransform, false);
            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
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
        /// Kind decides how Activate, RowLabel and RefreshDetail treat a row.
        /// </summary>
        private enum RowKind
        {
            Card,
            RushLife,
            Slot,
            Reset,
            Back,
        }

        /// <summary>
        /// Rect is the background's RectTransform and serves as the mouse hit area.
        /// </summary>
        private sealed class Row
        {
            public RowKind Kind;
            public int Index;
            public Image Background;
            public TMP_Text Text;
            public RectTransform Rect;
        }
    }
}

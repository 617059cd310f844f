using System.Collections.Generic;
using TMPro;
using TopDown.Loc;
using TopDown.Progression;
using UnityEngine;
using UnityEngine.UI;

namespace TopDown.UI
{
    /// <summary>
    /// High-score table built entirely in code under a parent: a title, a RANK/NAME/SCORE
    /// header row and one row per <see cref="HighScoreStore"/> slot. Rows are built once and
    /// only rewritten by Refresh, so it can be called every frame.
    /// </summary>
    public sealed class LeaderboardPanel
    {
        private readonly TMP_FontAsset font;
        private readonly Color rowTextColor;
        private readonly Color highlightColor;
        private readonly RectTransform root;
        private readonly TMP_Text titleText;
        private readonly RectTransform headerRow;
        private readonly TMP_Text[] headerCells;
        private readonly List<RowVisual> rows = new List<RowVisual>();

        public LeaderboardPanel(
            Transform parent,
            TMP_FontAsset font,
            Vector2 size,
            Vector2 position,
            Color titleColor,
            Color rowColor,
            Color highlightColor,
            Color textColor,
            float fontSize,
            float headerFontSize,
            Vector2 titlePosition,
            Vector2 headerRowPosition,
            float bodyTopOffset,
            Vector3 columnWidths)
        {
            this.font = font;
            this.highlightColor = highlightColor;
            rowTextColor = textColor;

            root = ControlsRebindPanel.NewChild(parent, "Leaderboard");
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.anchoredPosition = position;
            root.sizeDelta = size;

            titleText = NewText(root, "Title", headerFontSize, titleColor);
            PlaceAtTop(titleText.rectTransform, titlePosition, new Vector2(size.x, headerFontSize * 1.4f));

            headerRow = ControlsRebindPanel.NewChild(root, "Header");
            PlaceAtTop(headerRow, headerRowPosition, new Vector2(size.x, fontSize * 1.4f));
            headerCells = NewCells(headerRow, fontSize, titleColor);

            // The space below the body offset is shared evenly by the rows, with a 2 px gap
            // between them.
            int capacity = HighScoreStore.Capacity;
            float rowHeight = Mathf.Max(1f, (size.y - bodyTopOffset) / capacity);
            for (int i = 0; i < capacity; i++)
            {
                Image background = ControlsRebindPanel.NewImage(root, $"Row {i + 1}", rowColor);
                RectTransform rect = background.rectTransform;
                PlaceAtTop(rect, new Vector2(0f, -bodyTopOffset - i * rowHeight), new Vector2(size.x, Mathf.Max(1f, rowHeight - 2f)));
                rows.Add(new RowVisual { Rect = rect, Cells = NewCells(rect, fontSize, textColor) });
            }

            SetColumnWidths(columnWidths);
        }

        public void SetActive(bool active)
        {
            root.gameObject.SetActive(active);
        }

        /// <summary>
        /// Rewrites every text from the store and the current language. highlightRank is 1-based;
        /// 0 (or any rank not on the board) highlights nothing.
        /// </summary>
        public void Refresh(int highlightRank = 0)
        {
            titleText.text = Localization.Get("scores.title");
            headerCells[0].text = Localization.Get("scores.rank");
            headerCells[1].text = Localization.Get("scores.name");
            headerCells[2].text = Localization.Get("scores.score");

            List<HighScoreStore.Entry> entries = HighScoreStore.GetEntries();
            for (int i = 0; i < rows.Count; i++)
            {
                RowVisual row = rows[i];
                // Slots past the last score stay hidden instead of showing empty rows.
                bool filled = i < entries.Count;
                row.Rect.gameObject.SetActive(filled);
                if (!filled)
                {
                    continue;
                }

                Color color = i + 1 == highlightRank ? highlightColor : rowTextColor;
                row.Cells[0].text = (i + 1).ToString();
                row.Cells[1].text = entries[i].initials;
                row.Cells[2].text = entries[i].score.ToString();
                for (int c = 0; c < row.Cells.Length; c++)
                {
                    row.Cells[c].color = color;
                }
            }
        }

        public void SetTitlePosition(Vector2 position)
        {
            titleText.rectTransform.anchoredPosition = position;
        }

        public void SetHeaderRowPosition(Vector2 position)
        {
            headerRow.anchoredPosition = position;
        }

        /// <summary>
        /// Widths are fractions of the panel width: x = rank, y = name, z = score.
        /// </summary>
        public void SetColumnWidths(Vector3 widths)
        {
            PlaceCells(headerCells, widths);
            for (int i = 0; i < rows.Count; i++)
            {
                PlaceCells(rows[i].Cells, widths);
            }
        }

        public void Destroy()
        {
            if (root != null)
            {
                UnityEngine.Object.Destroy(root.gameObject);
            }
        }

        private TMP_Text[] NewCells(RectTransform row, float size, Color color)
        {
            return new[]
            {
                NewText(row, "Rank", size, color),
                NewText(row, "Name", size, color),
                NewText(row, "Score", size, color)
            };
        }

        // Each cell spans its column's share of the row, side by side from the left edge.
        private static void PlaceCells(TMP_Text[] cells, Vector3 widths)
        {
            float[] ends = { widths.x, widths.x + widths.y, widths.x + widths.y + widths.z };
            float start = 0f;
            for (int c = 0; c < cells.Length; c++)
            {
                RectTransform rect = cells[c].rectTransform;
                rect.anchorMin = new Vector2(start, 0f);
                rect.anchorMax = new Vector2(ends[c], 1f);
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                start = ends[c];
            }
        }

        // Anchored at the panel's top-center; y is downward from the top edge (negative = down).
        private static void PlaceAtTop(RectTransform rect, Vector2 position, Vector2 size)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }

        private TMP_Text NewText(Transform parent, string objectName, float size, Color color)
        {
            var go = new GameObject(objectName, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var text = go.GetComponent<TextMeshProUGUI>();
            // With no font given, TextMeshPro's default font asset is kept.
            if (font != null)
            {
                text.font = font;
            }

            text.text = string.Empty;
            text.fontSize = size;
            text.color = color;
            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            return text;
        }

        private sealed class RowVisual
        {
            public RectTransform Rect;
            public TMP_Text[] Cells;
        }
    }
}

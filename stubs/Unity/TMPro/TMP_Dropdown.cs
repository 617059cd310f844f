// Stand-in for TextMeshPro's TMP_Dropdown. Not the package: a click on the dropdown opens its option
// list (items laid out below it, shown on the textual screen); a click on an option sets value, updates
// the caption and closes the list; a click anywhere else closes it. With a placeholder set, value -1
// means that nothing is chosen yet.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable
    {
        /// <summary>The list's items draw above every canvas, as the real list's own canvas does.</summary>
        internal const int ListSortingOrder = 30000;

        [Serializable]
        public class OptionData
        {
            public string text;

            public OptionData(string text)
            {
                this.text = text;
            }
        }

        private List<OptionData> optionList = new List<OptionData>();
        private int valueIndex;
        private GameObject shownList;

        /// <summary>Shows the chosen option's text.</summary>
        public TMP_Text captionText { get; set; }

        /// <summary>Shown instead of the caption while nothing is chosen; it allows value -1. Set it before value.</summary>
        public Graphic placeholder { get; set; }

        public List<OptionData> options
        {
            get => optionList;
            set
            {
                optionList = value ?? new List<OptionData>();
                RefreshShownValue();
            }
        }

        /// <summary>The chosen option's index; -1 (only with a placeholder) for none.</summary>
        public int value
        {
            get => valueIndex;
            set
            {
                int lowest = placeholder != null ? -1 : 0;
                valueIndex = Mathf.Clamp(value, lowest, Mathf.Max(lowest, optionList.Count - 1));
                RefreshShownValue();
            }
        }

        public void RefreshShownValue()
        {
            bool chosen = valueIndex >= 0 && valueIndex < optionList.Count;
            if (captionText != null) captionText.text = chosen ? optionList[valueIndex].text : "";
            if (placeholder != null) placeholder.enabled = !chosen;
        }

        internal bool IsOpen => shownList != null;

        internal override void OnClick()
        {
            if (IsOpen) Hide();
            else Show();
        }

        private void Show()
        {
            // The list spans the dropdown; item i takes the band of the dropdown's height i+1 heights below it.
            shownList = new GameObject("Dropdown List", typeof(RectTransform));
            shownList.transform.SetParent(transform, false);
            Stretch((RectTransform)shownList.transform, Vector2.zero, Vector2.one);
            for (int i = 0; i < optionList.Count; i++)
            {
                var itemObject = new GameObject($"Item {i}: {optionList[i].text}", typeof(RectTransform));
                itemObject.transform.SetParent(shownList.transform, false);
                Stretch((RectTransform)itemObject.transform, new Vector2(0f, -(i + 1)), new Vector2(1f, -i));
                var item = itemObject.AddComponent<OptionItem>();
                item.dropdown = this;
                item.index = i;
            }
        }

        internal void Hide()
        {
            if (shownList == null) return;
            shownList.SetActive(false);
            Destroy(shownList);
            shownList = null;
        }

        internal void Choose(int index)
        {
            value = index;
            Hide();
        }

        private void OnDisable() => Hide();

        private static void Stretch(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax)
        {
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.sizeDelta = Vector2.zero;
            rect.anchoredPosition = Vector2.zero;
        }

        /// <summary>One option of an open list: a click on it chooses the option.</summary>
        internal sealed class OptionItem : Behaviour, IScreenItem
        {
            internal TMP_Dropdown dropdown;
            internal int index;

            public string Describe()
            {
                if (dropdown == null || index >= dropdown.optionList.Count) return null;
                if (!UILayout.Shown(this, out float groupAlpha) || groupAlpha <= 0f) return null;
                if (!UILayout.TryGetScreenRect((RectTransform)transform, out Rect rect)) return null;
                string chosen = dropdown.valueIndex == index ? " chosen" : "";
                return $"option {UILayout.Quote(dropdown.optionList[index].text ?? "")} {UILayout.Describe(rect)}{chosen}";
            }

            public int Order => ListSortingOrder * 10000 + Mathf.Min(index, 9999);
        }
    }
}

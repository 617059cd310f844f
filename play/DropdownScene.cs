// The `DropdownSample` scene (TextMeshPro's dropdown sample), built in code as its scene file holds it: a
// canvas with a text, a dropdown, a dropdown with a placeholder, a button whose click calls
// DropdownSample.OnButtonClick, and the DropdownSample component pointing at the three.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TopDown.Play
{
    public static partial class Scenes
    {
        /// <summary>
        /// Builds each object straight into the open scene, in this order: camera, overlay canvas,
        /// status text, the two dropdowns, the Submit button, the sample component and then the
        /// event system.
        /// </summary>
        private static void DropdownSampleScene()
        {
            var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            camera.transform.position = new Vector3(0f, 0f, -10f);

            var canvasObject = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            Transform canvas = canvasObject.transform;

            TextMeshProUGUI text = DropdownUi.UiText(canvas, "Text (TMP)", "", 28f);
            // The 600×120 band centred at y 200 spans y 140 to 260, so it sits above the dropdowns
            // at y 40.
            DropdownUi.Place(text.rectTransform, new Vector2(0f, 200f), new Vector2(600f, 120f));
            text.alignment = TextAlignmentOptions.Center;

            // A null placeholder makes the dropdown start at index 0; with placeholder text it
            // starts at -1. The two 240-wide boxes at x ±160 span -280..-40 and 40..280, leaving
            // an 80-unit gap between them.
            TMP_Dropdown plain = DropdownUi.Dropdown(canvas, "Dropdown", new Vector2(-160f, 40f), null);
            TMP_Dropdown withPlaceholder = DropdownUi.Dropdown(canvas, "Dropdown with Placeholder", new Vector2(160f, 40f), "Select an option...");

            var buttonObject = new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button));
            buttonObject.transform.SetParent(canvas, false);
            // Centred at (0, -80) with size 200×50, the button spans y -105 to -55 below the
            // canvas centre.
            DropdownUi.Place((RectTransform)buttonObject.transform, new Vector2(0f, -80f), new Vector2(200f, 50f));
            TextMeshProUGUI label = DropdownUi.UiText(buttonObject.transform, "Text (TMP)", "Submit", 24f);
            label.alignment = TextAlignmentOptions.Center;
            // Zero offsets make the label fill the whole 200×50 button.
            DropdownUi.Stretch(label.rectTransform, Vector2.zero, Vector2.zero);

            // The global:: prefix resolves DropdownSample from the global namespace, not from
            // TopDown.Play.
            var sample = new GameObject("DropdownSample").AddComponent<global::DropdownSample>();
            // Links the component to the status text and the two dropdowns built above, each by
            // its field name.
            sample.Set("text", text)
                .Set("dropdownWithoutPlaceholder", plain)
                .Set("dropdownWithPlaceholder", withPlaceholder);
            // Without this listener, a click on Submit would not reach OnButtonClick.
            buttonObject.GetComponent<Button>().onClick.AddPersistentListener(sample.OnButtonClick);

            // The canvas's GraphicRaycaster finds clicks on the button and dropdowns only when an
            // EventSystem is present.
            new GameObject("EventSystem", typeof(EventSystem));
        }

        /// <summary>The sample scene's UI pieces.</summary>
        private static class DropdownUi
        {
            /// <summary>A dropdown with three options, its caption label, an arrow and, if given, a placeholder (value -1: nothing chosen).</summary>
            internal static TMP_Dropdown Dropdown(Transform canvas, string name, Vector2 position, string placeholderText)
            {
                // The Image is the dropdown's visible and clickable background.
                var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(TMP_Dropdown));
                go.transform.SetParent(canvas, false);
                Place((RectTransform)go.transform, position, new Vector2(240f, 40f));
                var dropdown = go.GetComponent<TMP_Dropdown>();

                TextMeshProUGUI label = UiText(go.transform, "Label", "", 20f);
                // On the 240×40 box, these offsets leave text room 205 wide and 27 tall, with the
                // right 25 units kept free for the arrow.
                Stretch(label.rectTransform, new Vector2(10f, 6f), new Vector2(-25f, -7f));
                dropdown.captionText = label;

                var arrow = new GameObject("Arrow", typeof(RectTransform), typeof(Image));
                arrow.transform.SetParent(go.transform, false);
                var arrowRect = (RectTransform)arrow.transform;
                // Anchoring at the right-middle with x -15 and width 20 puts the arrow from 25 to
                // 5 units left of the right edge, inside the gap the label leaves.
                arrowRect.anchorMin = arrowRect.anchorMax = new Vector2(1f, 0.5f);
                arrowRect.anchoredPosition = new Vector2(-15f, 0f);
                arrowRect.sizeDelta = new Vector2(20f, 20f);
                arrow.GetComponent<Image>().color = new Color(0.2f, 0.2f, 0.2f, 1f);

                if (placeholderText != null)
                {
                    TextMeshProUGUI placeholder = UiText(go.transform, "Placeholder", placeholderText, 20f);
                    Stretch(placeholder.rectTransform, new Vector2(10f, 6f), new Vector2(-25f, -7f));
                    placeholder.color = new Color(0.2f, 0.2f, 0.2f, 0.5f);
                    // The placeholder first: it is what lets value be -1.
                    dropdown.placeholder = placeholder;
                }

                // The options are assigned before value below, so the three entries exist when the
                // index is chosen.
                dropdown.options = new List<TMP_Dropdown.OptionData>
                {
                    new TMP_Dropdown.OptionData("Option A"),
                    new TMP_Dropdown.OptionData("Option B"),
                    new TMP_Dropdown.OptionData("Option C"),
                };
                // With a placeholder, -1 shows the placeholder text; without one, 0 selects
                // "Option A".
                dropdown.value = placeholderText != null ? -1 : 0;
                return dropdown;
            }

            /// <summary>
            /// Every text starts dark grey and left-aligned; callers that need centring change the
            /// alignment afterwards.
            /// </summary>
            internal static TextMeshProUGUI UiText(Transform parent, string name, string content, float size)
            {
                var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
                go.transform.SetParent(parent, false);
                var text = go.GetComponent<TextMeshProUGUI>();
                text.text = content;
                text.fontSize = size;
                text.color = new Color(0.2f, 0.2f, 0.2f, 1f);
                text.alignment = TextAlignmentOptions.Left;
                // With raycasting off, clicks pass through the text to the button or dropdown
                // Image underneath.
                text.raycastTarget = false;
                return text;
            }

            /// <summary>Centred on the canvas, at a pixel offset.</summary>
            internal static void Place(RectTransform rect, Vector2 position, Vector2 size)
            {
                // Because the anchors and pivot share the centre point, position offsets the
                // rect's centre and sizeDelta equals its width and height.
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = position;
                rect.sizeDelta = size;
            }

            /// <summary>Fills the parent, inset by the given offsets.</summary>
            internal static void Stretch(RectTransform rect, Vector2 offsetMin, Vector2 offsetMax)
            {
                // With anchors at 0 and 1 the rect follows its parent's size, and the two offsets
                // are insets from the bottom-left and top-right corners.
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = offsetMin;
                rect.offsetMax = offsetMax;
            }
        }
    }
}

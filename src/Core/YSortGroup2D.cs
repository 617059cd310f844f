using System;
using System.Collections.Generic;
using UnityEngine;

namespace TopDown.Core
{
    /// <summary>
    /// Ordena como un bloque los sprites hijos de un prop (árbol, farol, cualquier
    /// objeto con varias piezas) frente al resto de la escena según la Y del ancla.
    ///
    /// Cada hijo conserva su orden relativo (p. ej. el tocón debajo de la copa), y todo
    /// el grupo se mueve al mismo sorting layer y se desplaza en función de la Y del ancla.
    /// </summary>
    public class YSortGroup2D : MonoBehaviour
    {
        private enum UpdateMode
        {
            LateUpdate,
            WhenMoved,
            Manual
        }

        [SerializeField] private int orderScale = 100;
        [SerializeField] private int orderOffset = 10000;

        [Tooltip("All child sprites are moved onto this sorting layer so they interleave with characters.")]
        [SerializeField] private string targetSortingLayer = "Default";

        [Tooltip("Transform whose Y drives sorting. Defaults to this object's transform (place it at the base of the prop).")]
        [SerializeField] private Transform sortingAnchor;

        [Tooltip("Added to the anchor Y before computing the order. Use to fine-tune the ground contact point.")]
        [SerializeField] private float anchorYOffset;

        [SerializeField] private bool includeInactiveRenderers = true;
        [SerializeField] private UpdateMode updateMode = UpdateMode.LateUpdate;

        private SpriteRenderer[] sortedRenderers;
        private int[] relativeOrders;
        private int targetLayerId;
        private Vector3 lastAnchorPosition;
        private bool hasLastAnchorPosition;
        private bool initialized;

        private void Awake()
        {
            Initialize();
            ApplySorting(true);
        }

        private void OnEnable()
        {
            ApplySorting(true);
        }

        private void LateUpdate()
        {
            if (updateMode == UpdateMode.Manual)
            {
                return;
            }

            ApplySorting(updateMode == UpdateMode.LateUpdate);
        }

        private void OnValidate()
        {
            initialized = false;
            Initialize();
            ApplySorting(true);
        }

        private void Initialize()
        {
            if (initialized)
            {
                return;
            }

            // The layer ID is read once; changing targetSortingLayer at runtime has no effect
            // until Initialize runs again, and OnValidate is what forces that.
            targetLayerId = SortingLayer.NameToID(targetSortingLayer);

            var found = new List<SpriteRenderer>(GetComponentsInChildren<SpriteRenderer>(includeInactiveRenderers));

            // El orden original se lee antes de tocar nada: así se preserva la jerarquía
            // del asset (el tocón delante de la copa, las ramas detrás del tronco, etc.).
            found.Sort((a, b) => EffectiveKey(a).CompareTo(EffectiveKey(b)));
            sortedRenderers = found.ToArray();
            relativeOrders = new int[sortedRenderers.Length];

            for (var i = 0; i < sortedRenderers.Length; i++)
            {
                relativeOrders[i] = i;
            }

            // With no child sprites the group stays uninitialized, so each ApplySorting retries
            // the child search.
            initialized = sortedRenderers.Length > 0;
        }

        // Capa primero y, dentro de la capa, el sortingOrder original.
        private static long EffectiveKey(SpriteRenderer renderer)
        {
            if (renderer == null)
            {
                // A null renderer sorts first, so it ends up at relative order zero.
                return long.MinValue;
            }

            // Each layer gets a band of a million orders, so the original layer always outranks
            // sortingOrder, which stays far smaller than that.
            return SortingLayer.GetLayerValueFromID(renderer.sortingLayerID) * 1000000L
                   + renderer.sortingOrder;
        }

        public void ApplySorting(bool force = false)
        {
            if (!initialized)
            {
                Initialize();
            }

            if (sortedRenderers == null || sortedRenderers.Length == 0)
            {
                return;
            }

            Vector3 anchorPosition = sortingAnchor != null ? sortingAnchor.position : transform.position;

            // Sin forzar, se reutiliza el último orden calculado mientras el ancla
            // no se mueva. LateUpdate siempre fuerza el recálculo.
            if (!force && hasLastAnchorPosition)
            {
                // The threshold is a squared distance; 0.000001 means the anchor moved less than
                // 0.001 units.
                if ((anchorPosition - lastAnchorPosition).sqrMagnitude < 0.000001f)
                {
                    return;
                }
            }

            // Base del grupo según la Y del ancla; cada hijo suma su orden relativo.
            int groupBase = orderOffset
                            - Mathf.RoundToInt((anchorPosition.y + anchorYOffset) * orderScale);

            for (int i = 0; i < sortedRenderers.Length; i++)
            {
                SpriteRenderer spriteRenderer = sortedRenderers[i];

                if (spriteRenderer == null)
                {
                    continue;
                }

                spriteRenderer.sortingLayerID = targetLayerId;
                spriteRenderer.sortingOrder = groupBase + relativeOrders[i];
            }

            lastAnchorPosition = anchorPosition;
            hasLastAnchorPosition = true;
        }
    }
}

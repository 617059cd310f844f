/*
 * Sets a SpriteRenderer's sorting order from the Y position of an anchor, so sprites higher on
 * screen draw behind lower ones. It also keeps an optional ground shadow just behind on the same
 * sorting layer. ApplySorting does the work and runs on Awake, OnEnable and inspector changes, and
 * every LateUpdate unless the mode is Manual. In WhenMoved mode it recomputes only after the
 * anchor moves, while LateUpdate mode recomputes every frame.
 */
using UnityEngine;

namespace TopDown.Core
{
    public class YSortRenderer2D : MonoBehaviour
    {
        private enum UpdateMode
        {
            LateUpdate,
            WhenMoved,
            Manual
        }

        /// <summary>
        /// Taken from this GameObject when left empty; ApplySorting does nothing while it stays
        /// null.
        /// </summary>
        [SerializeField] private SpriteRenderer targetRenderer;
        [SerializeField] private Transform sortingAnchor;
        [SerializeField] private int orderScale = 100;
        [SerializeField] private float anchorYOffset;
        [SerializeField] private int orderOffset;
        /// <summary>
        /// In Manual mode LateUpdate never sorts, so callers must invoke ApplySorting themselves.
        /// </summary>
        [SerializeField] private UpdateMode updateMode = UpdateMode.LateUpdate;

        [Header("Ground Shadow")]
        [Tooltip("Optional flat ground shadow kept glued just behind the main sprite, so foliage behind the character also sorts behind the shadow. Auto-found from a child whose name contains 'shadow' when left empty.")]
        [SerializeField] private SpriteRenderer shadowRenderer;
        [SerializeField] private bool autoFindShadowChild = true;
        [Tooltip("How many sorting steps the shadow sits behind the main sprite (negative = behind).")]
        [SerializeField] private int shadowRelativeOrder = -1;

        private Vector3 lastAnchorPosition;
        private bool hasLastAnchorPosition;
        /// <summary>
        /// Set once the automatic shadow search has run, so a search that finds nothing is not
        /// repeated every frame.
        /// </summary>
        private bool shadowSearched;

        private void Awake()
        {
            CacheRenderer();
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
            CacheRenderer();
            ApplySorting(true);
        }

        public void SetTargetRenderer(SpriteRenderer newTargetRenderer, bool applyImmediately = true)
        {
            targetRenderer = newTargetRenderer;

            if (applyImmediately)
            {
                ApplySorting(true);
            }
        }

        public void SetSortingAnchor(Transform newSortingAnchor, bool applyImmediately = true)
        {
            sortingAnchor = newSortingAnchor;
            // Forgetting the last position makes the next unforced ApplySorting recompute for the
            // new anchor.
            hasLastAnchorPosition = false;

            if (applyImmediately)
            {
                ApplySorting(true);
            }
        }

        public void ApplySorting(bool force = false)
        {
            CacheRenderer();

            if (targetRenderer == null)
            {
                return;
            }

            Vector3 anchorPosition = sortingAnchor != null ? sortingAnchor.position : transform.position;

            // Sin forzar, se reutiliza el último orden calculado mientras el ancla no se
            // mueva; al mover el ancla se recalcula enseguida. LateUpdate siempre fuerza
            // el recálculo.
            if (!force && hasLastAnchorPosition)
            {
                // The threshold is a squared distance, so moves under 0.001 units count as not
                // moved.
                if ((anchorPosition - lastAnchorPosition).sqrMagnitude < 0.000001f)
                {
                    return;
                }
            }

            // Higher Y gives a lower order: with scale 100 and offset 0, y 1.5 gives -150 and y -2
            // gives 200, so the lower sprite draws in front.
            int order = orderOffset - Mathf.RoundToInt((anchorPosition.y + anchorYOffset) * orderScale);
            targetRenderer.sortingOrder = order;

            CacheShadow();

            // The shadow copies the target's sorting layer and sits shadowRelativeOrder steps
            // away, -1 by default.
            if (shadowRenderer != null && shadowRenderer != targetRenderer)
            {
                shadowRenderer.sortingLayerID = targetRenderer.sortingLayerID;
                shadowRenderer.sortingOrder = order + shadowRelativeOrder;
            }

            lastAnchorPosition = anchorPosition;
            hasLastAnchorPosition = true;
        }

        private void CacheRenderer()
        {
            if (targetRenderer == null)
            {
                TryGetComponent(out targetRenderer);
            }
        }

        private void CacheShadow()
        {
            if (shadowRenderer != null || !autoFindShadowChild || shadowSearched)
            {
                return;
            }

            shadowSearched = true;
            // Inactive children are included. The first renderer whose name contains "shadow" in
            // any letter case is used, skipping the target and any renderer on this GameObject.
            var renderers = GetComponentsInChildren<SpriteRenderer>(true);
            foreach (SpriteRenderer candidate in renderers)
            {
                if (candidate == null || candidate == targetRenderer || candidate.gameObject == gameObject)
                {
                    continue;
                }

                if (candidate.name.ToLowerInvariant().Contains("shadow"))
                {
                    shadowRenderer = candidate;
                    return;
                }
            }
        }
    }
}

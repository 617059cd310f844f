using UnityEngine;

namespace TopDown.Core
{
    /// <summary>
    /// Registers this object's collider bounds as the current room's walkable play area.
    /// Put it on the room's floor/ground object so the floor defines the playable space.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlayAreaBounds : MonoBehaviour
    {
        [Tooltip("Collider whose world bounds define the play area. Defaults to the collider on this object.")]
        [SerializeField] private Collider2D boundsCollider;

        private Rect publishedBounds;

        /// <summary>
        /// The fallback lookup runs in Awake, before OnEnable first publishes the bounds.
        /// </summary>
        private void Awake()
        {
            if (boundsCollider == null)
            {
                TryGetComponent(out boundsCollider);
            }
        }

        /// <summary>
        /// Published on every enable so that re-enabling a room makes it the current play area
        /// again.
        /// </summary>
        private void OnEnable()
        {
            Publish();
        }

        /// <summary>
        /// Published again in Start, after every Awake has run, so that this room's bounds replace
        /// any set by another object during startup.
        /// </summary>
        private void Start()
        {
            Publish();
        }

        /// <summary>
        /// Cleared on disable (and so on destroy), so a room that is gone no longer clamps
        /// positions; left as it is when another room has published its bounds since.
        /// </summary>
        private void OnDisable()
        {
            if (PlayArea.Bounds.Equals(publishedBounds))
            {
                PlayArea.Clear();
            }
        }

        private void Publish()
        {
            if (boundsCollider == null)
            {
                return;
            }

            PlayArea.SetBounds(boundsCollider.bounds);
            publishedBounds = PlayArea.Bounds;
        }
    }
}

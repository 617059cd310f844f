/*
 * Deals an unblockable hit to player targets that overlap this trigger, but only between a
 * BeginWindow call and the next EndWindow call. Awake makes the collider a disabled trigger on a
 * kinematic body. BeginWindow stores the target layers and direction and enables the collider.
 * OnTriggerEnter2D then filters each overlap by open window, layer, health component and
 * per-window entity id before applying the hit. Each accepted hit spawns optional impact VFX,
 * raises combat feedback and plays the impact sound at the contact point.
 */
using System.Collections.Generic;
using TopDown.Audio;
using TopDown.Core;
using UnityEngine;

namespace TopDown.Combat
{
    [RequireComponent(typeof(Collider2D))]
    [RequireComponent(typeof(Rigidbody2D))]
    public class EnemyUnblockableHitbox : MonoBehaviour
    {
        [SerializeField]
        private GameObject impactVfxPrefab;

        [SerializeField]
        private float impactVfxLifetime = 0.4f;

        [Header("Impact Feedback")]
        [SerializeField]
        private bool emitFeedbackOnHit = true;

        [SerializeField]
        private float hitStopDuration = 0.05f;

        [SerializeField]
        private float hitStopTimeScale = 0.1f;

        [SerializeField]
        private float shakeDuration = 0.16f;

        [SerializeField]
        private float shakeMagnitude = 0.16f;

        [SerializeField]
        private Color screenFlashColor = new Color(1f, 0.25f, 0.18f, 1f);

        [SerializeField]
        private float screenFlashDuration = 0.12f;

        [SerializeField]
        private float screenFlashAlpha = 0.4f;

        [Header("Audio")]
        [SerializeField]
        private AudioCue impactCue;

        /// <summary>
        /// Stays null when Awake finds no Collider2D; BeginWindow and EndWindow check for that
        /// before toggling it.
        /// </summary>
        private Collider2D triggerCollider;
        private Rigidbody2D triggerRigidbody;
        private LayerMask targetLayers;
        private readonly HashSet<EntityId> alreadyHitTargetIds = new HashSet<EntityId>();
        private Vector2 hitDirection = Vector2.down;
        private bool isActiveWindow;

        private void Awake()
        {
            if (!TryGetComponent(out triggerCollider))
            {
                Debug.LogError("EnemyUnblockableHitbox requires a Collider2D.", this);
                return;
            }

            // The collider starts disabled, so no overlaps are reported until BeginWindow turns it
            // on.
            triggerCollider.isTrigger = true;
            triggerCollider.enabled = false;

            if (!TryGetComponent(out triggerRigidbody))
            {
                triggerRigidbody = gameObject.AddComponent<Rigidbody2D>();
            }

            // A kinematic, simulated body lets this trigger report overlaps with colliders that
            // have no rigidbody of their own, without gravity or collisions moving the hitbox.
            triggerRigidbody.bodyType = RigidbodyType2D.Kinematic;
            triggerRigidbody.gravityScale = 0f;
            triggerRigidbody.simulated = true;
        }

        public void BeginWindow(LayerMask playerLayers, Vector2 direction)
        {
            targetLayers = playerLayers;
            // A zero vector falls back to straight down; any other vector is normalized, so (0, 3)
            // becomes (0, 1).
            hitDirection = Mathf.Approximately(direction.sqrMagnitude, 0f) ? Vector2.down : direction.normalized;
            // Clearing here lets every target be hit once again in each new window.
            alreadyHitTargetIds.Clear();
            isActiveWindow = true;

            if (triggerCollider != null)
            {
                triggerCollider.enabled = true;
            }
        }

        public void EndWindow()
        {
            isActiveWindow = false;
            alreadyHitTargetIds.Clear();

            if (triggerCollider != null)
            {
                triggerCollider.enabled = false;
            }
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            if (!isActiveWindow)
            {
                return;
            }

            // Tests the target's layer bit in the mask: a collider on layer 8 passes only if bit
            // value 256 is set in targetLayers.
            if ((targetLayers.value & (1 << other.gameObject.layer)) == 0)
            {
                return;
            }

            if (!TryGetPlayerHealth(other, out OneHitHealth playerHealth))
            {
                return;
            }

            // HashSet.Add returns false for an id already hit in this window, so a player with
            // several colliders takes one hit per window.
            if (!alreadyHitTargetIds.Add(playerHealth.GetEntityId()))
            {
                return;
            }

            // This is the point on the player's collider nearest the hitbox centre, and both the
            // VFX and the sound use it.
            Vector2 contactPoint = other.ClosestPoint(transform.position);
            playerHealth.TakeUnblockableHit(hitDirection, transform.root);
            SpawnImpactVfx(contactPoint);
            EmitFeedback();
            GameAudio.PlaySfx(impactCue, contactPoint);
        }

        private static bool TryGetPlayerHealth(Collider2D other, out OneHitHealth playerHealth)
        {
            // Looks on the collider's own object first, then on the object holding its attached
            // rigidbody, then up the parent chain; the first match wins.
            if (other.TryGetComponent(out playerHealth))
            {
                return true;
            }

            Rigidbody2D targetRigidbody = other.attachedRigidbody;

            if (targetRigidbody != null && targetRigidbody.TryGetComponent(out playerHealth))
            {
                return true;
            }

            playerHealth = other.GetComponentInParent<OneHitHealth>();
            return playerHealth != null;
        }

        private void SpawnImpactVfx(Vector2 spawnPosition)
        {
            if (impactVfxPrefab == null)
            {
                return;
            }

            GameObject impactInstance = Instantiate(impactVfxPrefab, spawnPosition, Quaternion.identity);
            // The spawned effect is removed after impactVfxLifetime seconds, which is 0.4 by
            // default.
            Destroy(impactInstance, impactVfxLifetime);
        }

        private void EmitFeedback()
        {
            // Turning off emitFeedbackOnHit skips hit-stop, shake and flash, but the VFX and the
            // sound still play.
            if (!emitFeedbackOnHit)
            {
                return;
            }

            CombatImpactFeedback.Raise(
                ShakeAction.EnemyUnblockableHit,
                new CombatImpactFeedback.Request(
                    hitStopDuration,
                    hitStopTimeScale,
                    shakeDuration,
                    shakeMagnitude,
                    screenFlashDuration,
                    screenFlashAlpha,
                    screenFlashColor));
        }
    }
}

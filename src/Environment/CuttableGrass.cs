/*
 * Makes a grass blade that leans away from colliders on chosen layers while they overlap its
 * trigger, joins a shared wind sway when nothing touches it, and splits apart when hit or slashed.
 * Trigger callbacks add colliders to a set and start a single coroutine. That coroutine eases the
 * visual toward a lean each frame, then eases it back once the set empties. While no bend is
 * running, GrassWindManager drives TickWind. Cutting stops the bend, restores the rest pose and
 * sorting, and can split the sprite into a stump left in place and an upper piece spawned as its
 * own object with a motion component.
 */
using System.Collections;
using System.Collections.Generic;
using TopDown.Combat;
using TopDown.Core;
using UnityEngine;

namespace TopDown.Environment
{
    /// <summary>
    /// Awake forces this collider into a trigger, so benders pass through it and only raise trigger
    /// callbacks.
    /// </summary>
    [RequireComponent(typeof(Collider2D))]
    public class CuttableGrass : MonoBehaviour, IDamageable, ISlashHittable
    {
        [Header("References")]
        [SerializeField] private SpriteRenderer grassRenderer;
        /// <summary>
        /// If left empty, Awake looks for the collider only on this object.
        /// </summary>
        [SerializeField] private Collider2D grassCollider;
        /// <summary>
        /// Bending and wind move this transform; its rest pose is stored in baseVisualLocalPosition
        /// and baseVisualLocalRotation.
        /// </summary>
        [SerializeField] private Transform visualTransform;
        /// <summary>
        /// When present, restoring sorting goes through it, and the stored base sorting values are
        /// not written back.
        /// </summary>
        [SerializeField] private YSortRenderer2D ySortRenderer;

        [Header("Touch Bend")]
        [SerializeField] private float bendDistance = 0.07f;
        /// <summary>
        /// A value of zero or less makes the lean snap fully in a single frame.
        /// </summary>
        [SerializeField] private float bendDuration = 0.08f;
        [SerializeField] private float returnDuration = 0.16f;
        [SerializeField] private float bendRotationDegrees = 6f;
        /// <summary>
        /// If the closest point on the bender lies within this radius of the blade's center, the
        /// previous bend direction is kept instead of normalizing a near-zero vector.
        /// </summary>
        [SerializeField] private float bendDirectionDeadZone = 0.025f;
        /// <summary>
        /// Bitmask tested against each collider's layer; only matching colliders bend the blade.
        /// </summary>
        [SerializeField] private LayerMask bendTriggerLayers;
        [Tooltip("If enabled, the blade also shifts sideways (lifts) while bent. When disabled it only rotates around its pivot.")]
        [SerializeField] private bool bendLiftSprite;

        [Header("Wind Sway")]
        [Tooltip("Continuous idle sway that gives the grass a sense of volume and life. Disabled while the blade is being stepped on or cut.")]
        [SerializeField] private bool enableWindSway = true;
        [Tooltip("Peak sway rotation in degrees (pivots at the planted base).")]
        [SerializeField] private float windRotationDegrees = 3.5f;
        [Tooltip("Sideways tip drift in local units at peak sway.")]
        [SerializeField] private float windSwayDistance = 0.015f;
        [Tooltip("Base oscillation speed of the sway.")]
        [SerializeField] private float windSpeed = 1.6f;
        [Tooltip("Adds a slow global gust swell on top of the base sine so the field breathes together.")]
        [SerializeField] private float windGustInfluence = 0.4f;
        /// <summary>
        /// Used only when raiseSortingWhileSteppedOn is set: the blade draws this many orders above
        /// the highest bending sprite.
        /// </summary>
        [SerializeField] private int sortingOrderAboveBender = 1;

        [Header("Depth Experiment")]
        [SerializeField] private bool raiseSortingWhileSteppedOn;

        [Header("Cut Piece")]
        [SerializeField] private bool spawnCutPiece = true;
        [SerializeField] private bool leaveLowerHalfAnchored = true;
        [Range(0.1f, 0.9f)]
        [SerializeField] private float anchoredLowerHeightRatio = 0.5f;
        [SerializeField] private float launchDistance = 0.18f;
        [SerializeField] private float liftHeight = 0.16f;
        [SerializeField] private float fallDistance = 0.36f;
        [SerializeField] private float cutHangDuration = 0.12f;
        [SerializeField] private float cutFallDuration = 0.45f;
        [SerializeField] private float cutSpinDegrees = 75f;
        [SerializeField] private bool fadeCutPieceOut = true;
        /// <summary>
        /// Added to the stump's sorting order so the flying piece draws above it.
        /// </summary>
        [SerializeField] private int cutPieceSortingOrderOffset = 1;

        /// <summary>
        /// A set, so OnTriggerStay2D can add the same collider every physics step without creating
        /// duplicates.
        /// </summary>
        private readonly HashSet<Collider2D> activeBenders = new();
        /// <summary>
        /// Non-null for the whole lean-and-return cycle; it also blocks wind while set.
        /// </summary>
        private Coroutine bendRoutine;
        private Vector3 baseVisualLocalPosition;
        private Quaternion baseVisualLocalRotation;
        private int baseSortingLayerId;
        private int baseSortingOrder;
        /// <summary>
        /// Only the x component drives rotation, so the initial up direction produces no tilt.
        /// </summary>
        private Vector2 currentBendDirection = Vector2.up;
        private bool isCut;
        /// <summary>
        /// Set from world position in Awake; a blade at (1, 2) gets 1.7 + 1.8 = 3.5 radians, so
        /// neighbors sway out of step with each other.
        /// </summary>
        private float windPhase;

        /// <summary>
        /// Grass reports that it wants no slash feedback from the slasher.
        /// </summary>
        public bool ShouldEmitSlashFeedback => false;

        private void Awake()
        {
            if (grassRenderer == null)
            {
                TryGetComponent(out grassRenderer);
                if (grassRenderer == null)
                {
                    grassRenderer = GetComponentInChildren<SpriteRenderer>();
                }
            }

            if (grassCollider == null)
            {
                TryGetComponent(out grassCollider);
            }

            if (ySortRenderer == null)
            {
                TryGetComponent(out ySortRenderer);
            }

            // Runs before RefreshBasePose so the rest pose is read from the final visual
            // transform, which may be a newly made proxy.
            EnsureStableVisualTransform();

            if (grassCollider != null)
            {
                grassCollider.isTrigger = true;
            }

            // Deterministic per-blade phase so the field sways organically instead of in lockstep.
            windPhase = (transform.position.x * 1.7f + transform.position.y * 0.9f) % (Mathf.PI * 2f);

            RefreshBasePose();
        }

        private void Start()
        {
            // Re-capture the base pose once before the grass begins moving or reacting.
            if (!isCut && activeBenders.Count == 0)
            {
                // Skipped if the blade is already cut or bent, so that a displaced pose is never
                // stored as the rest pose.
                RefreshBasePose();
            }
        }

        public Vector3 WorldPosition => transform.position;

        // Wind participation consumed by the GrassWindManager. We only yield while grass is
        // actually stepped on or cut, so untouched grass joins the field-wide wind wave.
        public bool WantsWind => enableWindSway && !isCut && visualTransform != null && bendRoutine == null && activeBenders.Count == 0;

        // Writes the full sway, so it must only be called while WantsWind is true.
        public void TickWind(float time, float gustPhase)
        {
            if (visualTransform == null)
            {
                return;
            }

            // Negative speeds are clamped to zero, which holds the base sine at a fixed phase.
            var speed = Mathf.Max(0f, windSpeed) * Mathf.Max(0f, GrassWind.SpeedMultiplier);
            // With defaults the gust adds up to ±0.4, so sway stays within ±1.4 and the angle
            // within ±4.9 degrees before strength scaling.
            var gust = Mathf.Sin(gustPhase + windPhase) * windGustInfluence;
            var sway = Mathf.Sin(time * speed + windPhase) + gust;

            var strength = Mathf.Max(0f, GrassWind.StrengthMultiplier);
            var angle = sway * windRotationDegrees * strength;
            var lift = sway * windSwayDistance * strength;

            // Both values are written from the base pose on every tick, so nothing accumulates.
            // The negative angle tilts clockwise while the lift moves +x, so the tilt and the
            // drift point the same way.
            visualTransform.localRotation = baseVisualLocalRotation * Quaternion.Euler(0f, 0f, -angle);
            visualTransform.localPosition = baseVisualLocalPosition + new Vector3(lift, 0f, 0f);
        }

        private void OnEnable()
        {
            GrassWindManager.Register(this);
        }

        /// <summary>
        /// Clearing the benders and nulling the routine lets a re-enabled blade start with no
        /// benders and be eligible for wind again.
        /// </summary>
        private void OnDisable()
        {
            GrassWindManager.Unregister(this);
            activeBenders.Clear();
            RestoreBaseSorting();

            if (bendRoutine != null)
            {
                StopCoroutine(bendRoutine);
                bendRoutine = null;
            }
        }

        /// <summary>
        /// Public so spawners can re-read the rest pose after moving the blade. It also captures
        /// the current sorting as the base.
        /// </summary>
        public void RefreshBasePose()
        {
            if (visualTransform == null)
            {
                visualTransform = grassRenderer != null ? grassRenderer.transform : transform;
            }

            baseVisualLocalPosition = visualTransform.localPosition;
            baseVisualLocalRotation = visualTransform.localRotation;
            CaptureBaseSorting();
        }

        /// <summary>
        /// The flip toggles rather than sets, so two calls restore the original. After a sorting
        /// change, the new order is re-captured so restores keep the delta.
        /// </summary>
        public void ApplySpawnVariation(bool flipX, int sortingOrderDelta)
        {
            if (grassRenderer == null)
            {
                return;
            }

            if (flipX)
            {
                grassRenderer.flipX = !grassRenderer.flipX;
                MirrorColliderOffsetX();
            }

            if (sortingOrderDelta != 0)
            {
                grassRenderer.sortingOrder += sortingOrderDelta;
                CaptureBaseSorting();
            }
        }

        /// <summary>
        /// Only box, capsule and circle colliders are mirrored; other collider types are left
        /// unchanged.
        /// </summary>
        private void MirrorColliderOffsetX()
        {
            if (grassCollider == null)
            {
                return;
            }

            switch (grassCollider)
            {
                case BoxCollider2D box:
                    box.offset = new Vector2(-box.offset.x, box.offset.y);
                    break;
                case CapsuleCollider2D capsule:
                    capsule.offset = new Vector2(-capsule.offset.x, capsule.offset.y);
                    break;
                case CircleCollider2D circle:
                    circle.offset = new Vector2(-circle.offset.x, circle.offset.y);
                    break;
            }
        }

        /// <summary>
        /// A plain hit has no direction, so the cut piece is launched as if slashed upward.
        /// </summary>
        public void TakeHit()
        {
            Cut(Vector2.up);
        }

        /// <summary>
        /// Only the slash direction reaches Cut.
        /// </summary>
        public void OnSlashHit(Vector2 slashDirection, Vector2 hitPoint)
        {
            Cut(slashDirection);
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            TryRegisterBender(other);
        }

        /// <summary>
        /// Re-registering each step keeps the bend direction following a moving bender. It also
        /// restarts bending when a bender is still inside after a return phase has finished.
        /// </summary>
        private void OnTriggerStay2D(Collider2D other)
        {
            TryRegisterBender(other);
        }

        /// <summary>
        /// Sorting is only refreshed when the collider really was in the set.
        /// </summary>
        private void OnTriggerExit2D(Collider2D other)
        {
            if (!IsBender(other))
            {
                return;
            }

            if (activeBenders.Remove(other))
            {
                UpdateSteppedSorting();
            }
        }

        /// <summary>
        /// Once cut, the blade accepts no new benders.
        /// </summary>
        private void TryRegisterBender(Collider2D other)
        {
            if (isCut || !IsBender(other))
            {
                return;
            }

            // A routine that is already running, including one in its return phase, is not
            // restarted here; the next Stay call restarts bending after the return ends.
            activeBenders.Add(other);
            UpdateBendDirectionFrom(other);
            UpdateSteppedSorting();

            if (bendRoutine == null)
            {
                bendRoutine = StartCoroutine(BendRoutine());
            }
        }

        /// <summary>
        /// For example, a collider on layer 8 matches only if bit 256 is set in the mask.
        /// </summary>
        private bool IsBender(Collider2D other)
        {
            return other != null && (bendTriggerLayers.value & (1 << other.gameObject.layer)) != 0;
        }

        private void UpdateBendDirectionFrom(Collider2D other)
        {
            // If the blade's center is inside the bender, ClosestPoint returns the center itself.
            // The result is a zero vector, and the dead zone keeps the old direction.
            var awayFromBender = (Vector2)transform.position - other.ClosestPoint(transform.position);
            if (awayFromBender.sqrMagnitude < bendDirectionDeadZone * bendDirectionDeadZone)
            {
                return;
            }

            currentBendDirection = awayFromBender.normalized;
        }

        /// <summary>
        /// Runs in two phases: it leans while any bender remains, then it eases back to rest and
        /// clears bendRoutine.
        /// </summary>
        private IEnumerator BendRoutine()
        {
            while (!isCut && activeBenders.Count > 0)
            {
                // Benders that are destroyed, disabled or deactivated are dropped here each frame
                // instead of waiting for an exit callback.
                PruneInactiveBenders();
                if (activeBenders.Count == 0)
                {
                    break;
                }

                // Rotation alone reads as the blade leaning, not folding, so it also shifts sideways
                // a little when enabled. Keep that look opt-in per prefab for planted grass.
                Vector3 targetPosition = bendLiftSprite
                    ? baseVisualLocalPosition + (Vector3)(currentBendDirection * bendDistance)
                    : baseVisualLocalPosition;
                // A bender on the left gives direction x = 1 and a -6 degree (clockwise) tilt with
                // defaults. A bender straight above or below gives no tilt.
                var targetRotation = baseVisualLocalRotation
                    * Quaternion.Euler(0f, 0f, -currentBendDirection.x * bendRotationDegrees);

                // The step is a fixed speed: 0.07 / 0.08 = 0.875 units per second, or about 0.014
                // per frame at 60 fps. Rotation uses 6 / 0.08 = 75 degrees per second, so a full
                // lean takes about bendDuration.
                var maxPositionStep = bendDuration <= 0f ? float.MaxValue : (bendDistance / bendDuration) * Time.deltaTime;
                var maxRotationStep = bendDuration <= 0f ? float.MaxValue : (bendRotationDegrees / bendDuration) * Time.deltaTime;
                visualTransform.localPosition = Vector3.MoveTowards(visualTransform.localPosition, targetPosition, maxPositionStep);
                visualTransform.localRotation = Quaternion.RotateTowards(
                    visualTransform.localRotation,
                    targetRotation,
                    maxRotationStep);

                yield return null;
            }

            // The return starts from wherever the lean stopped. If returnDuration is zero or less,
            // the loop is skipped and the pose snaps.
            Vector3 returnStartPosition = visualTransform.localPosition;
            Quaternion returnStartRotation = visualTransform.localRotation;
            var elapsed = 0f;

            while (elapsed < returnDuration)
            {
                elapsed += Time.deltaTime;
                var progress = Mathf.Clamp01(elapsed / returnDuration);
                visualTransform.localPosition = Vector3.Lerp(returnStartPosition, baseVisualLocalPosition, Mathf.SmoothStep(0f, 1f, progress));
                visualTransform.localRotation = Quaternion.Slerp(returnStartRotation, baseVisualLocalRotation, Mathf.SmoothStep(0f, 1f, progress));
                yield return null;
            }

            // Setting the exact base values removes leftover interpolation error before wind takes
            // over again.
            visualTransform.localPosition = baseVisualLocalPosition;
            visualTransform.localRotation = baseVisualLocalRotation;
            RestoreBaseSorting();
            bendRoutine = null;
        }

        /// <summary>
        /// Moving a renderer that sits on the root would also move the collider and this
        /// transform's position, so in that case a child proxy is created. Without any renderer,
        /// the root itself becomes the visual.
        /// </summary>
        private void EnsureStableVisualTransform()
        {
            if (grassRenderer == null)
            {
                visualTransform = transform;
                return;
            }

            if (visualTransform == null)
            {
                visualTransform = grassRenderer.transform;
            }

            if (visualTransform != transform)
            {
                return;
            }

            CreateRuntimeVisualProxy();
        }

        /// <summary>
        /// The child keeps a zero local offset from the root, so it starts exactly where the
        /// original renderer drew. The original renderer is only disabled, not destroyed.
        /// </summary>
        private void CreateRuntimeVisualProxy()
        {
            var sourceRenderer = grassRenderer;
            var visualObject = new GameObject("Grass Visual");
            visualObject.transform.SetParent(transform, false);

            var proxyRenderer = visualObject.AddComponent<SpriteRenderer>();
            CopyRendererState(sourceRenderer, proxyRenderer);

            sourceRenderer.enabled = false;
            grassRenderer = proxyRenderer;
            visualTransform = visualObject.transform;

            if (ySortRenderer != null)
            {
                // Repoints the y-sorter to the proxy so later sorting updates act on the visible
                // renderer.
                ySortRenderer.SetTargetRenderer(grassRenderer, true);
            }
        }

        /// <summary>
        /// Only the listed renderer properties are carried over to the proxy.
        /// </summary>
        private static void CopyRendererState(SpriteRenderer source, SpriteRenderer target)
        {
            target.sprite = source.sprite;
            target.color = source.color;
            target.flipX = source.flipX;
            target.flipY = source.flipY;
            target.drawMode = source.drawMode;
            target.size = source.size;
            target.tileMode = source.tileMode;
            target.adaptiveModeThreshold = source.adaptiveModeThreshold;
            target.sortingLayerID = source.sortingLayerID;
            target.sortingOrder = source.sortingOrder;
            target.maskInteraction = source.maskInteraction;
            target.spriteSortPoint = source.spriteSortPoint;
            target.sharedMaterial = source.sharedMaterial;
        }

        private void PruneInactiveBenders()
        {
            // Sorting is recomputed only when at least one bender was removed.
            if (activeBenders.RemoveWhere(bender => bender == null || !bender.enabled || !bender.gameObject.activeInHierarchy) > 0)
            {
                UpdateSteppedSorting();
            }
        }

        private void CaptureBaseSorting()
        {
            if (grassRenderer == null)
            {
                return;
            }

            baseSortingLayerId = grassRenderer.sortingLayerID;
            baseSortingOrder = grassRenderer.sortingOrder;
        }

        /// <summary>
        /// With the experiment off, this only re-applies y-sorting. With it on, the blade moves
        /// onto the sorting layer of the bender with the highest order, one step above it: benders
        /// at orders 10 and 14 put the grass at 15 with defaults.
        /// </summary>
        private void UpdateSteppedSorting()
        {
            if (!raiseSortingWhileSteppedOn)
            {
                if (ySortRenderer != null)
                {
                    ySortRenderer.ApplySorting(true);
                }

                return;
            }

            if (grassRenderer == null || activeBenders.Count == 0)
            {
                RestoreBaseSorting();
                return;
            }

            SpriteRenderer highestBendingSprite = null;
            foreach (Collider2D bender in activeBenders)
            {
                if (bender == null)
                {
                    continue;
                }

                SpriteRenderer benderRenderer = bender.GetComponentInParent<SpriteRenderer>();
                if (benderRenderer == null)
                {
                    continue;
                }

                // Only sortingOrder is compared; sorting layers of different benders are not
                // ranked.
                if (highestBendingSprite == null || benderRenderer.sortingOrder > highestBendingSprite.sortingOrder)
                {
                    highestBendingSprite = benderRenderer;
                }
            }

            if (highestBendingSprite == null)
            {
                RestoreBaseSorting();
                return;
            }

            grassRenderer.sortingLayerID = highestBendingSprite.sortingLayerID;
            grassRenderer.sortingOrder = highestBendingSprite.sortingOrder + sortingOrderAboveBender;
        }

        /// <summary>
        /// The y-sorter takes precedence. The captured layer and order are written back only when
        /// there is no y-sorter.
        /// </summary>
        private void RestoreBaseSorting()
        {
            if (grassRenderer == null)
            {
                return;
            }

            if (ySortRenderer != null)
            {
                ySortRenderer.ApplySorting(true);
                return;
            }

            grassRenderer.sortingLayerID = baseSortingLayerId;
            grassRenderer.sortingOrder = baseSortingOrder;
        }

        /// <summary>
        /// Returns early after the first call, so a blade is cut only once.
        /// </summary>
        private void Cut(Vector2 slashDirection)
        {
            if (isCut)
            {
                return;
            }

            isCut = true;

            if (bendRoutine != null)
            {
                StopCoroutine(bendRoutine);
                bendRoutine = null;
            }

            activeBenders.Clear();
            // The pose is reset before splitting because the piece positions are computed from the
            // renderer transform as it currently stands.
            ResetVisualToBasePose();
            RestoreBaseSorting();

            // If the sprite can't be split, the whole sprite flies off and the renderer is hidden
            // instead of leaving a stump.
            if (TryCreateAnchoredCutSprites(out SplitSpritePiece anchoredLowerSprite, out SplitSpritePiece flyingUpperSprite))
            {
                SpawnCutPiece(slashDirection, flyingUpperSprite);
                ApplyAnchoredLowerSprite(anchoredLowerSprite);
            }
            else
            {
                SpawnCutPiece(slashDirection);
                if (grassRenderer != null)
                {
                    grassRenderer.enabled = false;
                }
            }

            // Disabling the collider stops further trigger contacts with this blade.
            if (grassCollider != null)
            {
                grassCollider.enabled = false;
            }
        }

        private void ResetVisualToBasePose()
        {
            if (visualTransform == null)
            {
                return;
            }

            visualTransform.localPosition = baseVisualLocalPosition;
            visualTransform.localRotation = baseVisualLocalRotation;
        }

        /// <summary>
        /// The whole sprite keeps its pivot, so it needs no offset.
        /// </summary>
        private void SpawnCutPiece(Vector2 slashDirection)
        {
            if (grassRenderer == null)
            {
                return;
            }

            SpawnCutPiece(slashDirection, new SplitSpritePiece(grassRenderer.sprite, Vector3.zero));
        }

        private void SpawnCutPiece(Vector2 slashDirection, SplitSpritePiece spritePiece)
        {
            if (!spawnCutPiece || grassRenderer == null || spritePiece.Sprite == null)
            {
                return;
            }

            // The piece is a root-level object, so it copies the world position and rotation and
            // uses lossyScale as its local scale.
            var pieceObject = new GameObject(gameObject.name + "_CutPiece");
            pieceObject.transform.SetPositionAndRotation(
                grassRenderer.transform.position + GetWorldPivotOffset(spritePiece.LocalPivotOffset),
                grassRenderer.transform.rotation);
            pieceObject.transform.localScale = grassRenderer.transform.lossyScale;

            var pieceRenderer = pieceObject.AddComponent<SpriteRenderer>();
            pieceRenderer.sprite = spritePiece.Sprite;
            pieceRenderer.color = grassRenderer.color;
            pieceRenderer.flipX = grassRenderer.flipX;
            pieceRenderer.flipY = grassRenderer.flipY;
            pieceRenderer.sortingLayerID = grassRenderer.sortingLayerID;
            pieceRenderer.sortingOrder = grassRenderer.sortingOrder + cutPieceSortingOrderOffset;
            pieceRenderer.sharedMaterial = grassRenderer.sharedMaterial;

            var motion = pieceObject.AddComponent<CutGrassPieceMotion>();
            motion.Initialize(
                slashDirection,
                launchDistance,
                liftHeight,
                fallDistance,
                cutSpinDegrees,
                cutHangDuration,
                cutFallDuration,
                fadeCutPieceOut);
        }

        /// <summary>
        /// For a 32x48 sprite at ratio 0.5, the stump and the top are each 24 pixels tall. At ratio
        /// 0.3, floor(14.4) gives a 14-pixel stump and a 34-pixel top.
        /// </summary>
        private bool TryCreateAnchoredCutSprites(out SplitSpritePiece anchoredLowerSprite, out SplitSpritePiece flyingUpperSprite)
        {
            anchoredLowerSprite = default;
            flyingUpperSprite = default;

            if (!leaveLowerHalfAnchored || grassRenderer == null || grassRenderer.sprite == null)
            {
                return false;
            }

            Sprite sourceSprite = grassRenderer.sprite;
            Rect sourceRect = sourceSprite.rect;
            // Sprites narrower or shorter than 2 pixels can't give each half at least one pixel,
            // so they are not split.
            if (sourceRect.width < 2f || sourceRect.height < 2f)
            {
                return false;
            }

            var lowerHeight = Mathf.Floor(sourceRect.height * Mathf.Clamp01(anchoredLowerHeightRatio));
            // The clamp keeps both halves at least one pixel tall whatever the ratio.
            lowerHeight = Mathf.Clamp(lowerHeight, 1f, sourceRect.height - 1f);

            var upperHeight = sourceRect.height - lowerHeight;
            var lowerRect = new Rect(sourceRect.x, sourceRect.y, sourceRect.width, lowerHeight);
            var upperRect = new Rect(sourceRect.x, sourceRect.y + lowerHeight, sourceRect.width, upperHeight);

            var sourcePivot = sourceSprite.pivot;
            // Pivots are in pixels relative to each rect. A bottom-center pivot (16, 0) stays (16,
            // 0) for the stump, and clamps to (16, 0) for the top, whose raw value would be -24.
            var lowerPivot = new Vector2(Mathf.Clamp(sourcePivot.x, 0f, sourceRect.width), Mathf.Clamp(sourcePivot.y, 0f, lowerHeight));
            var upperPivot = new Vector2(Mathf.Clamp(sourcePivot.x, 0f, sourceRect.width), Mathf.Clamp(sourcePivot.y - lowerHeight, 0f, upperHeight));

            Sprite lowerSprite = CreateSpritePiece(sourceSprite, lowerRect, lowerPivot);
            Sprite upperSprite = CreateSpritePiece(sourceSprite, upperRect, upperPivot);

            if (lowerSprite == null || upperSprite == null)
            {
                return false;
            }

            anchoredLowerSprite = new SplitSpritePiece(
                lowerSprite,
                GetLocalPivotOffset(sourcePivot, lowerPivot, 0f, sourceSprite.pixelsPerUnit));
            flyingUpperSprite = new SplitSpritePiece(
                upperSprite,
                GetLocalPivotOffset(sourcePivot, upperPivot, lowerHeight, sourceSprite.pixelsPerUnit));
            return true;
        }

        /// <summary>
        /// The renderer is shifted first so the stump's pixels stay where they were drawn once the
        /// new pivot takes effect. The offset is zero when the source pivot lies inside the lower
        /// piece.
        /// </summary>
        private void ApplyAnchoredLowerSprite(SplitSpritePiece anchoredLowerSprite)
        {
            if (grassRenderer == null || anchoredLowerSprite.Sprite == null)
            {
                return;
            }

            // Move the persistent half along with its own local pivot before the renderer pivot
            // changes. The stump remains in the world; only the upper bunch leaves.
            grassRenderer.transform.position += GetWorldPivotOffset(anchoredLowerSprite.LocalPivotOffset);
            grassRenderer.sprite = anchoredLowerSprite.Sprite;
            grassRenderer.enabled = true;
        }

        /// <summary>
        /// Flips mirror the sprite around its pivot, so the matching offset components are negated.
        /// TransformVector applies rotation and scale but not translation.
        /// </summary>
        private Vector3 GetWorldPivotOffset(Vector3 localPivotOffset)
        {
            if (grassRenderer == null)
            {
                return Vector3.zero;
            }

            Vector3 pivotOffset = localPivotOffset;
            if (grassRenderer.flipX)
            {
                pivotOffset.x *= -1f;
            }

            if (grassRenderer.flipY)
            {
                pivotOffset.y *= -1f;
            }

            return grassRenderer.transform.TransformVector(pivotOffset);
        }

        /// <summary>
        /// For the top piece above, (16, 24 + 0) - (16, 0) = (0, 24) pixels, or (0, 1.5) units at
        /// 16 pixels per unit. A pixels-per-unit of zero yields no offset.
        /// </summary>
        private static Vector3 GetLocalPivotOffset(Vector2 sourcePivot, Vector2 piecePivotPixels, float pieceBottomPixels, float pixelsPerUnit)
        {
            if (Mathf.Approximately(pixelsPerUnit, 0f))
            {
                return Vector3.zero;
            }

            var pieceSpritePivot = new Vector2(piecePivotPixels.x, pieceBottomPixels + piecePivotPixels.y);
            return (pieceSpritePivot - sourcePivot) / pixelsPerUnit;
        }

        /// <summary>
        /// The rect is in texture pixels. The pivot is normalized by the piece's own size and
        /// clamped to 0..1. The piece keeps the source's pixels per unit and border, with no
        /// extrusion and a full-rect mesh.
        /// </summary>
        private static Sprite CreateSpritePiece(Sprite sourceSprite, Rect rect, Vector2 pivotPixels)
        {
            Vector2 normalizedPivot = new Vector2(
                Mathf.Clamp01(pivotPixels.x / rect.width),
                Mathf.Clamp01(pivotPixels.y / rect.height));

            return Sprite.Create(
                sourceSprite.texture,
                rect,
                normalizedPivot,
                sourceSprite.pixelsPerUnit,
                0,
                SpriteMeshType.FullRect,
                sourceSprite.border);
        }

        /// <summary>
        /// Pairs a split sprite with the local offset that moves its new pivot to where that point
        /// sat in the original sprite.
        /// </summary>
        private readonly struct SplitSpritePiece
        {
            public SplitSpritePiece(Sprite sprite, Vector3 localPivotOffset)
            {
                Sprite = sprite;
                LocalPivotOffset = localPivotOffset;
            }

            public Sprite Sprite { get; }
            public Vector3 LocalPivotOffset { get; }
        }
    }
}

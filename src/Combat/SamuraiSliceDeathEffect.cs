/*
 * Cuts a dying character's sprite into two halves, sends them flying apart and hides the original
 * renderer. TryPlay picks a cut axis from the attack direction, corrects it for the renderer's
 * flip flags, then builds the two half sprites. Straight cuts reuse the source texture through
 * sub-rects. Diagonal cuts read the sprite's pixels, falling back to a GPU readback when a direct
 * read throws, and mask them into two new full-size textures. Each half becomes a new, unparented
 * GameObject whose SamuraiSlicePieceMotion animates it and destroys the runtime sprite, texture
 * and materials it was given; a hasPlayed flag, also set by Suppress, limits the effect to one
 * run.
 */
using UnityEngine;

namespace TopDown.Combat
{
    public class SamuraiSliceDeathEffect : MonoBehaviour
    {
        /// <summary>
        /// Named after the cut line: Vertical yields left and right halves, Horizontal yields
        /// bottom and top, and the diagonals cut corner to corner in normalized sprite space.
        /// </summary>
        private enum SplitAxis { Vertical, Horizontal, DiagonalUpRight, DiagonalDownRight }

        [SerializeField] private SpriteRenderer targetRenderer;
        [SerializeField] private bool chooseSplitAxisFromAttackDirection = true;
        [SerializeField] private SplitAxis splitAxis = SplitAxis.Vertical;
        /// <summary>
        /// Seconds each piece animates for; burn kills add burnDurationBonus on top, while
        /// EffectDuration reports only this base value.
        /// </summary>
        [SerializeField] private float effectDuration = 0.85f;

        /// <summary>
        /// World offsets each half travels over the effect, one pair per axis, defined for an
        /// unflipped sprite; TryPlay mirrors them to match flipX/flipY. The first piece is the left
        /// half, the bottom half, or for diagonals the half on the upper side of the cut.
        /// </summary>
        [Header("Piece Movement")]
        [SerializeField] private Vector2 firstPieceOffset = new Vector2(-0.35f, 0.08f);
        [SerializeField] private Vector2 secondPieceOffset = new Vector2(0.35f, -0.08f);
        [SerializeField] private Vector2 horizontalFirstPieceOffset = new Vector2(-0.08f, -0.28f);
        [SerializeField] private Vector2 horizontalSecondPieceOffset = new Vector2(0.08f, 0.28f);
        [SerializeField] private Vector2 diagonalUpRightFirstPieceOffset = new Vector2(-0.26f, 0.26f);
        [SerializeField] private Vector2 diagonalUpRightSecondPieceOffset = new Vector2(0.26f, -0.26f);
        [SerializeField] private Vector2 diagonalDownRightFirstPieceOffset = new Vector2(0.26f, 0.26f);
        [SerializeField] private Vector2 diagonalDownRightSecondPieceOffset = new Vector2(-0.26f, -0.26f);
        /// <summary>
        /// Z spins in degrees reached by the end of the flight, added on top of the target's
        /// rotation.
        /// </summary>
        [SerializeField] private float firstPieceRotationDegrees = -8f;
        [SerializeField] private float secondPieceRotationDegrees = 8f;
        /// <summary>
        /// When false, non-burning pieces keep full alpha until they are destroyed.
        /// </summary>
        [SerializeField] private bool fadePiecesOut = true;
        /// <summary>
        /// Added to the target's sortingOrder so the pieces draw above sprites sorted level with
        /// it.
        /// </summary>
        [SerializeField] private int sortingOrderOffset = 2;

        [Header("Fire Burn (counter kills)")]
        [Tooltip("Dissolve material used when the kill requests a burn-away (e.g. the fire counter). Leave empty to fall back to a normal fade.")]
        [SerializeField] private Material burnMaterialTemplate;
        /// <summary>
        /// Negative values are treated as zero when the burn duration is computed in SpawnPiece.
        /// </summary>
        [Tooltip("Extra seconds the burn pieces linger so the dissolve is readable.")]
        [SerializeField] private float burnDurationBonus = 0.35f;

        /// <summary>
        /// Set once both halves have been spawned or Suppress is called, and never cleared, so a
        /// component plays at most once.
        /// </summary>
        private bool hasPlayed;
        public float EffectDuration => effectDuration;

        /// <summary>
        /// Marks the effect as already played so any later (or overlapping) death
        /// sequence can't fire it.
        /// </summary>
        public void Suppress()
        {
            hasPlayed = true;
        }

        private void Awake()
        {
            // Falls back to a renderer on the same GameObject; TryPlay repeats this lookup if the
            // field is still empty.
            if (targetRenderer == null) TryGetComponent(out targetRenderer);
        }

        public bool TryPlay()
        {
            // A zero direction makes GetSplitAxis use the serialized splitAxis.
            return TryPlay(Vector2.zero, false);
        }

        public bool TryPlay(Vector2 attackDirection)
        {
            return TryPlay(attackDirection, false);
        }

        /// <summary>
        /// Plays the slice; when burnAway is set (a fire-counter hit) the pieces use the
        /// dissolve template so they crumble into ash instead of fading.
        /// </summary>
        public bool TryPlay(Vector2 attackDirection, bool burnAway)
        {
            // A replay, or any call after Suppress, is refused.
            if (hasPlayed)
            {
                return false;
            }

            if (targetRenderer == null)
            {
                TryGetComponent(out targetRenderer);
            }

            // Without a sprite there is nothing to cut; hasPlayed stays false so a later call can
            // still succeed.
            if (targetRenderer == null || targetRenderer.sprite == null)
            {
                return false;
            }

            Sprite sourceSprite = targetRenderer.sprite;
            SplitAxis selectedSplitAxis = GetSplitAxis(attackDirection);
            // The axis chosen here drives both the pixel cut and the piece offsets, so the flip
            // correction must happen before either.
            selectedSplitAxis = AdjustSplitAxisForRendererFlip(selectedSplitAxis);

            // If the cut fails (a sprite under 2 px in either dimension, or sprites that could not
            // be built), the target stays visible and the effect stays playable.
            if (!TryCreateSplitSprites(sourceSprite, selectedSplitAxis, out Sprite firstSprite, out Sprite secondSprite,
                    out Texture2D firstTexture, out Texture2D secondTexture))
            {
                return false;
            }

            // Marked as played only after both halves exist, so failures above never use up the
            // single play.
            hasPlayed = true;
            // A burn request without a template takes the normal fade path.
            bool useBurn = burnAway && burnMaterialTemplate != null;
            GetPieceOffsets(selectedSplitAxis, out Vector2 firstOffset, out Vector2 secondOffset);
            // The offsets are set for the unflipped texture, so a flip mirrors them with the
            // drawn halves.
            Vector2 flipScale = new Vector2(targetRenderer.flipX ? -1f : 1f, targetRenderer.flipY ? -1f : 1f);
            // Example: with flipX on, the vertical first offset (-0.35, 0.08) becomes (0.35,
            // 0.08), because the left texture half is drawn on the right.
            firstOffset = Vector2.Scale(firstOffset, flipScale);
            secondOffset = Vector2.Scale(secondOffset, flipScale);
            SpawnPiece("Slice_First", firstSprite, firstTexture, firstOffset, firstPieceRotationDegrees, useBurn);
            SpawnPiece("Slice_Second", secondSprite, secondTexture, secondOffset, secondPieceRotationDegrees, useBurn);
            // Hidden rather than destroyed; the pieces are separate root objects, so they keep
            // animating independently of the target.
            targetRenderer.enabled = false;
            return true;
        }

        private SplitAxis GetSplitAxis(Vector2 attackDirection)
        {
            // The serialized axis is used when direction choice is off or the direction is zero.
            if (!chooseSplitAxisFromAttackDirection || Mathf.Approximately(attackDirection.sqrMagnitude, 0f))
            {
                return splitAxis;
            }

            // The cut runs along the attack: each axis scores how parallel its line is to the
            // direction, ignoring sign. Example: (0.6, 0.8) scores vertical 0.8, horizontal 0.6,
            // up-right about 0.99 and down-right about 0.14, so DiagonalUpRight wins.
            Vector2 normalizedDirection = attackDirection.normalized;
            float verticalDot = Mathf.Abs(Vector2.Dot(normalizedDirection, Vector2.up));
            float horizontalDot = Mathf.Abs(Vector2.Dot(normalizedDirection, Vector2.right));
            float upRightDot = Mathf.Abs(Vector2.Dot(normalizedDirection, new Vector2(1f, 1f).normalized));
            float downRightDot = Mathf.Abs(Vector2.Dot(normalizedDirection, new Vector2(1f, -1f).normalized));

            SplitAxis selectedAxis = SplitAxis.Vertical;
            float bestDot = verticalDot;

            // Strict comparisons mean a tie keeps the earlier axis, in the order vertical,
            // horizontal, up-right, down-right.
            if (horizontalDot > bestDot)
            {
                selectedAxis = SplitAxis.Horizontal;
                bestDot = horizontalDot;
            }

            if (upRightDot > bestDot)
            {
                selectedAxis = SplitAxis.DiagonalUpRight;
                bestDot = upRightDot;
            }

            if (downRightDot > bestDot)
            {
                selectedAxis = SplitAxis.DiagonalDownRight;
            }

            return selectedAxis;
        }

        private SplitAxis AdjustSplitAxisForRendererFlip(SplitAxis selectedSplitAxis)
        {
            // Straight cuts look the same when mirrored, so only diagonals may need swapping.
            if (selectedSplitAxis != SplitAxis.DiagonalUpRight && selectedSplitAxis != SplitAxis.DiagonalDownRight)
            {
                return selectedSplitAxis;
            }

            // A single flip mirrors the drawn image and turns a / cut into a \ cut, so the texture
            // must be cut along the other diagonal; flipping both axes is a 180° turn that keeps
            // the slope.
            bool hasOneFlag = targetRenderer.flipX ^ targetRenderer.flipY;
            if (!hasOneFlag)
            {
                return selectedSplitAxis;
            }

            return selectedSplitAxis == SplitAxis.DiagonalUpRight ? SplitAxis.DiagonalDownRight : SplitAxis.DiagonalUpRight;
        }

        private void GetPieceOffsets(SplitAxis selectedSplitAxis, out Vector2 selectedFirstOffset, out Vector2 selectedSecondOffset)
        {
            // Vertical falls through to default and uses the plain first/second offsets.
            switch (selectedSplitAxis)
            {
                case SplitAxis.Horizontal:
                    selectedFirstOffset = horizontalFirstPieceOffset;
                    selectedSecondOffset = horizontalSecondPieceOffset;
                    return;
                case SplitAxis.DiagonalUpRight:
                    selectedFirstOffset = diagonalUpRightFirstPieceOffset;
                    selectedSecondOffset = diagonalUpRightSecondPieceOffset;
                    return;
                case SplitAxis.DiagonalDownRight:
                    selectedFirstOffset = diagonalDownRightFirstPieceOffset;
                    selectedSecondOffset = diagonalDownRightSecondPieceOffset;
                    return;
                default:
                    selectedFirstOffset = firstPieceOffset;
                    selectedSecondOffset = secondPieceOffset;
                    return;
            }
        }

        private bool TryCreateSplitSprites(Sprite sourceSprite, SplitAxis selectedSplitAxis, out Sprite firstSprite, out Sprite secondSprite,
            out Texture2D firstTexture, out Texture2D secondTexture)
        {
            firstSprite = null;
            secondSprite = null;
            firstTexture = null;
            secondTexture = null;

            Rect sourceRect = sourceSprite.rect;
            // Each half must end up at least 1 px wide or tall.
            if (sourceRect.width < 2f || sourceRect.height < 2f)
            {
                return false;
            }

            if (selectedSplitAxis == SplitAxis.Horizontal)
            {
                return TryCreateHorizontalSplit(sourceSprite, sourceRect, out firstSprite, out secondSprite);
            }

            if (selectedSplitAxis == SplitAxis.DiagonalUpRight || selectedSplitAxis == SplitAxis.DiagonalDownRight)
            {
                if (TryCreateDiagonalSplit(sourceSprite, sourceRect, selectedSplitAxis, out firstSprite, out secondSprite, out firstTexture, out secondTexture))
                {
                    return true;
                }

                // If the diagonal pixel copy fails, the sprite is cut vertically instead, while
                // selectedSplitAxis, and with it the piece offsets, stays diagonal.
                return TryCreateVerticalSplit(sourceSprite, sourceRect, out firstSprite, out secondSprite);
            }

            // Vertical, and any other value, takes a left/right cut.
            return TryCreateVerticalSplit(sourceSprite, sourceRect, out firstSprite, out secondSprite);
        }

        private static bool TryCreateVerticalSplit(Sprite sourceSprite, Rect sourceRect, out Sprite leftSprite, out Sprite rightSprite)
        {
            // The split column is rounded down, so an odd width gives the extra column to the
            // right half: 33 px splits into 16 and 17.
            float splitXOffset = Mathf.Floor(sourceRect.width * 0.5f);
            leftSprite = null;
            rightSprite = null;
            if (splitXOffset < 1f)
            {
                return false;
            }

            float rightWidth = sourceRect.width - splitXOffset;
            Rect leftRect = new Rect(sourceRect.x, sourceRect.y, splitXOffset, sourceRect.height);
            Rect rightRect = new Rect(sourceRect.x + splitXOffset, sourceRect.y, rightWidth, sourceRect.height);

            // Pivots are rescaled into each half's own 0–1 range so the halves overlay the
            // original. Example: 32 px wide with pivot x 16 gives the left half 16/16 = 1 and the
            // right half 0/16 = 0, both on the cut line; a pivot outside a half is clamped to that
            // half's nearest edge.
            Vector2 leftPivot = new Vector2(
                Mathf.Clamp01(sourceSprite.pivot.x / splitXOffset),
                Mathf.Clamp01(sourceSprite.pivot.y / sourceRect.height));

            Vector2 rightPivot = new Vector2(
                Mathf.Clamp01((sourceSprite.pivot.x - splitXOffset) / rightWidth),
                Mathf.Clamp01(sourceSprite.pivot.y / sourceRect.height));

            leftSprite = CreatePieceSprite(sourceSprite, leftRect, leftPivot);
            rightSprite = CreatePieceSprite(sourceSprite, rightRect, rightPivot);
            return leftSprite != null && rightSprite != null;
        }

        private static bool TryCreateHorizontalSplit(Sprite sourceSprite, Rect sourceRect, out Sprite bottomSprite, out Sprite topSprite)
        {
            // Same scheme as the vertical cut on the Y axis: an odd height puts the extra row in
            // the top half.
            float splitYOffset = Mathf.Floor(sourceRect.height * 0.5f);
            bottomSprite = null;
            topSprite = null;
            if (splitYOffset < 1f)
            {
                return false;
            }

            float topHeight = sourceRect.height - splitYOffset;
            Rect bottomRect = new Rect(sourceRect.x, sourceRect.y, sourceRect.width, splitYOffset);
            Rect topRect = new Rect(sourceRect.x, sourceRect.y + splitYOffset, sourceRect.width, topHeight);

            Vector2 bottomPivot = new Vector2(
                Mathf.Clamp01(sourceSprite.pivot.x / sourceRect.width),
                Mathf.Clamp01(sourceSprite.pivot.y / splitYOffset));

            Vector2 topPivot = new Vector2(
                Mathf.Clamp01(sourceSprite.pivot.x / sourceRect.width),
                Mathf.Clamp01((sourceSprite.pivot.y - splitYOffset) / topHeight));

            bottomSprite = CreatePieceSprite(sourceSprite, bottomRect, bottomPivot);
            topSprite = CreatePieceSprite(sourceSprite, topRect, topPivot);
            return bottomSprite != null && topSprite != null;
        }

        private static bool TryCreateDiagonalSplit(Sprite sourceSprite, Rect sourceRect, SplitAxis selectedSplitAxis,
            out Sprite firstSprite, out Sprite secondSprite, out Texture2D firstTexture, out Texture2D secondTexture)
        {
            firstSprite = null;
            secondSprite = null;
            firstTexture = null;
            secondTexture = null;

            int width = Mathf.RoundToInt(sourceRect.width);
            int height = Mathf.RoundToInt(sourceRect.height);
            // Dimensions are rounded to whole pixels for the readback and the new textures.
            if (width < 2 || height < 2)
            {
                return false;
            }

            if (!TryReadSourcePixels(sourceSprite, sourceRect, width, height, out Color[] sourcePixels))
            {
                return false;
            }

            // Two full-size textures; any pixel not copied into one keeps the default (0,0,0,0)
            // colour, leaving that side transparent.
            firstTexture = CreateRuntimeTexture(sourceSprite.texture, width, height);
            secondTexture = CreateRuntimeTexture(sourceSprite.texture, width, height);

            Color[] firstPixels = new Color[sourcePixels.Length];
            Color[] secondPixels = new Color[sourcePixels.Length];

            for (int y = 0; y < height; y++)
            {
                // Pixel centres are mapped into [-0.5, 0.5], so the cut always joins opposite
                // corners whatever the aspect ratio.
                float normalizedY = (y + 0.5f) / height - 0.5f;
                for (int x = 0; x < width; x++)
                {
                    float normalizedX = (x + 0.5f) / width - 0.5f;
                    // Up-right keeps y − x ≥ 0, the upper-left side of the / diagonal; down-right
                    // keeps y + x ≥ 0, the upper-right side of the \ diagonal. Example: in a 4×4
                    // sprite pixel (0,3) maps to (-0.375, 0.375), giving 0.75 for up-right, so it
                    // joins the first piece; pixels exactly on the line also join the first.
                    float diagonalValue = selectedSplitAxis == SplitAxis.DiagonalUpRight
                        ? normalizedY - normalizedX
                        : normalizedY + normalizedX;

                    // Row-major from the bottom row, the same layout GetPixels returns and
                    // SetPixels expects.
                    int index = y * width + x;
                    if (diagonalValue >= 0f)
                    {
                        firstPixels[index] = sourcePixels[index];
                    }
                    else
                    {
                        secondPixels[index] = sourcePixels[index];
                    }
                }
            }

            firstTexture.SetPixels(firstPixels);
            firstTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            secondTexture.SetPixels(secondPixels);
            secondTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);

            // Both pieces span the whole source rect, so reusing the source's normalized pivot
            // lines them up exactly with the original.
            Vector2 normalizedPivot = new Vector2(
                Mathf.Clamp01(sourceSprite.pivot.x / sourceRect.width),
                Mathf.Clamp01(sourceSprite.pivot.y / sourceRect.height));

            firstSprite = CreatePieceSprite(firstTexture, sourceSprite, width, height, normalizedPivot);
            secondSprite = CreatePieceSprite(secondTexture, sourceSprite, width, height, normalizedPivot);
            return firstSprite != null && secondSprite != null;
        }

        private static bool TryReadSourcePixels(Sprite sourceSprite, Rect sourceRect, int width, int height, out Color[] sourcePixels)
        {
            sourcePixels = null;
            try
            {
                // Reads only the sprite's rect from its texture; either caught exception below
                // retries through a RenderTexture readback.
                sourcePixels = sourceSprite.texture.GetPixels(
                    Mathf.RoundToInt(sourceRect.x),
                    Mathf.RoundToInt(sourceRect.y),
                    width,
                    height);
                return true;
            }
            catch (UnityException)
            {
                return TryReadSourcePixelsFromRenderTexture(sourceSprite, sourceRect, width, height, out sourcePixels);
            }
            catch (System.ArgumentException)
            {
                return TryReadSourcePixelsFromRenderTexture(sourceSprite, sourceRect, width, height, out sourcePixels);
            }
        }

        private static bool TryReadSourcePixelsFromRenderTexture(Sprite sourceSprite, Rect sourceRect, int width, int height, out Color[] sourcePixels)
        {
            sourcePixels = null;

            Texture2D sourceTexture = sourceSprite.texture;
            RenderTexture previousActive = RenderTexture.active;
            // The whole texture is blitted so the sprite rect can be read back at its original
            // coordinates.
            RenderTexture readableSource = RenderTexture.GetTemporary(
                sourceTexture.width,
                sourceTexture.height,
                0,
                RenderTextureFormat.ARGB32);

            Texture2D readbackTexture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = sourceTexture.filterMode,
                wrapMode = TextureWrapMode.Clamp
            };

            try
            {
                Graphics.Blit(sourceTexture, readableSource);
                // ReadPixels reads from the active RenderTexture, which is why it is swapped in
                // here and restored in finally.
                RenderTexture.active = readableSource;
                readbackTexture.ReadPixels(
                    new Rect(
                        Mathf.RoundToInt(sourceRect.x),
                        Mathf.RoundToInt(sourceRect.y),
                        width,
                        height),
                    0,
                    0);
                readbackTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                sourcePixels = readbackTexture.GetPixels();
                return sourcePixels != null && sourcePixels.Length > 0;
            }
            catch (UnityException)
            {
                return false;
            }
            catch (System.ArgumentException)
            {
                return false;
            }
            finally
            {
                // Runs on success and failure alike, restoring the previous active target and
                // freeing both the temporary render texture and the readback texture.
                RenderTexture.active = previousActive;
                RenderTexture.ReleaseTemporary(readableSource);
                Destroy(readbackTexture);
            }
        }

        private static Sprite CreatePieceSprite(Sprite sourceSprite, Rect rect, Vector2 pivot)
        {
            // Sub-rect pieces share the source texture; only the Sprite object is new, so
            // SamuraiSlicePieceMotion destroys the sprite but never this texture.
            return Sprite.Create(
                sourceSprite.texture,
                rect,
                pivot,
                sourceSprite.pixelsPerUnit,
                0u,
                SpriteMeshType.FullRect,
                sourceSprite.border);
        }

        private static Texture2D CreateRuntimeTexture(Texture sourceTexture, int width, int height)
        {
            // The filter mode is copied to keep the source's pixel look; Clamp keeps opposite
            // edges from bleeding in when sampled.
            return new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = sourceTexture.filterMode,
                wrapMode = TextureWrapMode.Clamp
            };
        }

        private static Sprite CreatePieceSprite(Texture2D texture, Sprite sourceSprite, int width, int height, Vector2 pivot)
        {
            return Sprite.Create(
                texture,
                new Rect(0f, 0f, width, height),
                pivot,
                sourceSprite.pixelsPerUnit,
                0u,
                SpriteMeshType.FullRect,
                sourceSprite.border);
        }

        private void SpawnPiece(string suffix, Sprite pieceSprite, Texture2D pieceTexture, Vector2 moveOffset, float rotationDegrees, bool useBurn)
        {
            // Created unparented at the target's world pose, so the piece does not follow the
            // target afterwards.
            GameObject piece = new GameObject($"{targetRenderer.gameObject.name}_{suffix}");
            piece.transform.SetPositionAndRotation(targetRenderer.transform.position, targetRenderer.transform.rotation);
            // With no parent, localScale equals world scale, so the target's lossyScale reproduces
            // its on-screen size.
            piece.transform.localScale = targetRenderer.transform.lossyScale;

            SpriteRenderer pieceRenderer = piece.AddComponent<SpriteRenderer>();
            pieceRenderer.sprite = pieceSprite;
            pieceRenderer.color = targetRenderer.color;
            // Flip flags are copied because the halves were cut and offset in unflipped texture
            // space.
            pieceRenderer.flipX = targetRenderer.flipX;
            pieceRenderer.flipY = targetRenderer.flipY;
            pieceRenderer.sortingLayerID = targetRenderer.sortingLayerID;
            pieceRenderer.sortingOrder = targetRenderer.sortingOrder + sortingOrderOffset;

            Material burnMaterial = null;
            Material ownedMaterial = null;
            if (useBurn)
            {
                // Each piece gets its own burn material instance so its dissolve amount can be
                // driven separately.
                burnMaterial = new Material(burnMaterialTemplate);
                pieceRenderer.sharedMaterial = burnMaterial;
            }
            else if (pieceTexture != null)
            {
                // Diagonal pieces own a texture, so the target's material is cloned with that
                // texture as main texture; the clone is destroyed with the piece.
                ownedMaterial = new Material(targetRenderer.sharedMaterial)
                {
                    mainTexture = pieceTexture
                };
                pieceRenderer.sharedMaterial = ownedMaterial;
            }
            else
            {
                // Straight cuts share the target's material, which is not passed on as owned, so
                // the piece never destroys it.
                pieceRenderer.sharedMaterial = targetRenderer.sharedMaterial;
            }

            // Example: the 0.85 s base plus a 0.35 s bonus gives a burn piece 1.2 s.
            float duration = useBurn ? effectDuration + Mathf.Max(0f, burnDurationBonus) : effectDuration;

            SamuraiSlicePieceMotion motion = piece.AddComponent<SamuraiSlicePieceMotion>();
            // Ownership of the runtime sprite, texture and material instances passes to the motion
            // component, which destroys them when the piece goes.
            motion.Initialize(moveOffset, rotationDegrees, duration, fadePiecesOut, pieceSprite, pieceTexture, burnMaterial, ownedMaterial);
        }
    }
}

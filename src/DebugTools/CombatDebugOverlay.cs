/*
 * Each LateUpdate while the overlay is toggled on, it redraws everything from scratch: it looks up
 * the player's dodge components, draws the ghost-detection circle and the hurtbox, then draws each
 * active slash hitbox plus fading copies from recent frames. Every shape takes a LineRenderer from
 * a pool through GetLine, which hands them out in index order and counts them in activeLineCount.
 * HideUnusedLines then disables every pooled line the frame did not claim. The counter therefore
 * has to be reset before any drawing, and the hide pass has to run last even when hidden, which is
 * what clears the lines after toggling off.
 */
using System.Collections.Generic;
using TopDown.Combat;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDown.DebugTools
{
    // Draws the player's guarded hit shapes with LineRenderers so an animator can see
    // exactly what a frame can hit: the slash hitbox (using the collider's real angle,
    // which tracks direction and flip), the player hurtbox, and the perfect-dodge
    // ghost-circle detection.
    public class CombatDebugOverlay : MonoBehaviour
    {
        [Header("Toggle")]
        [SerializeField] private Key toggleKey = Key.F1;
        [SerializeField] private bool visibleOnStart;

        [Header("Style")]
        [SerializeField] private float lineWidth = 0.04f;
        /// <summary>
        /// Every use clamps this to at least 8, so a smaller value still draws an 8-sided outline.
        /// </summary>
        [SerializeField] private int circleSegments = 40;
        [SerializeField] private Color ghostIdleColor = new Color(0.2f, 0.7f, 1f, 0.35f);
        [SerializeField] private Color ghostActiveColor = new Color(0.3f, 1f, 1f, 0.95f);
        [SerializeField] private Color hurtboxColor = new Color(1f, 0.85f, 0.2f, 0.85f);
        [SerializeField] private Color enemyHitboxColor = new Color(1f, 0.25f, 0.2f, 0.95f);
        [SerializeField] private Color playerHitboxColor = new Color(0.4f, 1f, 0.4f, 0.95f);
        [SerializeField] private Color neutralHitboxColor = new Color(1f, 0.95f, 0.3f, 0.95f);

        /// <summary>
        /// A value of zero or less turns off both recording and drawing of the trail, and any old
        /// snapshots are pruned on the next visible frame because their age exceeds it.
        /// </summary>
        [Header("Hitbox Trail")]
        [Tooltip("Seconds a fading copy of each hitbox lingers so fast-moving hitboxes (e.g. the Iaido dash) leave a visible swept path.")]
        [SerializeField] private float hitboxLingerDuration = 0.4f;

        /// <summary>
        /// The pool only grows, to the largest number of shapes drawn in one frame; indices below
        /// activeLineCount are the lines claimed this frame.
        /// </summary>
        private readonly List<LineRenderer> linePool = new List<LineRenderer>();
        /// <summary>
        /// Gets one snapshot per drawn hitbox per frame, oldest first, so at 60 fps with a 0.4 s
        /// linger a single hitbox keeps about 24 copies.
        /// </summary>
        private readonly List<HitboxSnapshot> hitboxTrail = new List<HitboxSnapshot>();
        private Material lineMaterial;
        private PlayerDodgeCounter dodgeCounter;
        private PlayerDodgeRoll dodgeRoll;
        private int activeLineCount;
        private bool visible;

        /// <summary>
        /// Points are world-space corners captured when the hitbox was drawn, so the trail stays
        /// where the hitbox was. GetColliderPoints builds a new array on every call, which means
        /// later frames never alter a stored array.
        /// </summary>
        private struct HitboxSnapshot
        {
            public Vector3[] Points;
            public Color Color;
            public float Time;
        }

        private void Awake()
        {
            visible = visibleOnStart;
            // A single material is shared by every pooled line, and OnDestroy releases it.
            lineMaterial = new Material(Shader.Find("Sprites/Default"));
        }

        private void OnDestroy()
        {
            if (lineMaterial != null)
            {
                Destroy(lineMaterial);
            }
        }

        /// <summary>
        /// LateUpdate runs after every Update, so the outlines show collider positions already
        /// moved this frame.
        /// </summary>
        private void LateUpdate()
        {
            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard[toggleKey].wasPressedThisFrame)
            {
                visible = !visible;
            }

            activeLineCount = 0;

            if (visible)
            {
                EnsurePlayerRefs();
                DrawPlayerShapes();
                DrawActiveHitboxes();
            }

            // This also runs while hidden, and that disables every pooled line.
            HideUnusedLines();
        }

        /// <summary>
        /// References are searched for again whenever they read as null, including after the player
        /// object is destroyed.
        /// </summary>
        private void EnsurePlayerRefs()
        {
            if (dodgeCounter == null)
            {
                dodgeCounter = FindFirstObjectByType<PlayerDodgeCounter>();
            }

            if (dodgeRoll == null)
            {
                dodgeRoll = FindFirstObjectByType<PlayerDodgeRoll>();
            }
        }

        private void DrawPlayerShapes()
        {
            if (dodgeCounter != null && dodgeCounter.GhostDetectionEnabled)
            {
                // The circle uses the bright colour only while the perfect-dodge window is open.
                var perfectActive = dodgeRoll != null && dodgeRoll.IsPerfectDodgeWindowActive;
                DrawCircle(dodgeCounter.GhostCenter, dodgeCounter.GhostRadius,
                    perfectActive ? ghostActiveColor : ghostIdleColor);
            }

            if (dodgeRoll != null && dodgeRoll.HurtboxCollider != null)
            {
                DrawCollider(dodgeRoll.HurtboxCollider, hurtboxColor);
            }
        }

        private void DrawActiveHitboxes()
        {
            // Unscaled time keeps the trail aging and fading even when Time.timeScale is 0.
            var now = Time.unscaledTime;

            // Iterating backwards keeps RemoveAt from skipping the element that shifts into the
            // freed index.
            for (int i = hitboxTrail.Count - 1; i >= 0; i--)
            {
                if (now - hitboxTrail[i].Time > hitboxLingerDuration)
                {
                    hitboxTrail.RemoveAt(i);
                }
            }

            // Draw the fading trail first so the live hitbox and its current position stack on top of the recent path.
            if (hitboxLingerDuration > 0f)
            {
                for (int i = 0; i < hitboxTrail.Count; i++)
                {
                    var snapshot = hitboxTrail[i];
                    // Fade is the snapshot's age as a fraction of the linger time. With a 0.4 s
                    // linger and an age of 0.1 s, fade is 0.25 and alpha is scaled by 0.75 × 0.55
                    // ≈ 0.41. The 0.01 floor keeps the division finite.
                    var fade = Mathf.Clamp01((now - snapshot.Time) / Mathf.Max(0.01f, hitboxLingerDuration));
                    var color = snapshot.Color;
                    color.a *= (1f - fade) * 0.55f;
                    DrawPolygon(color, snapshot.Points);
                }
            }

            var activeHitboxes = SlashHitbox.ActiveHitboxes;
            for (int i = 0; i < activeHitboxes.Count; i++)
            {
                var hitbox = activeHitboxes[i];
                // A hitbox is drawn only while its active window is open and its clash collider
                // exists and is enabled.
                if (hitbox == null || !hitbox.IsActiveWindow || hitbox.ClashCollider == null || !hitbox.ClashCollider.enabled)
                {
                    continue;
                }

                var color = hitbox.ClashTeam switch
                {
                    WeaponClashTeam.Player => playerHitboxColor,
                    WeaponClashTeam.Enemy => enemyHitboxColor,
                    _ => neutralHitboxColor,
                };

                // The same array is both drawn now and stored in the trail.
                var points = GetColliderPoints(hitbox.ClashCollider);
                DrawPolygon(color, points);

                if (hitboxLingerDuration > 0f)
                {
                    hitboxTrail.Add(new HitboxSnapshot
                    {
                        Points = points,
                        Color = color,
                        Time = now,
                    });
                }
            }
        }

        private void DrawCollider(Collider2D collider, Color color)
        {
            DrawPolygon(color, GetColliderPoints(collider));
        }

        private Vector3[] GetColliderPoints(Collider2D collider)
        {
            if (collider is CircleCollider2D circle)
            {
                var scale = circle.transform.lossyScale;
                // Under non-uniform scale the radius uses the larger absolute axis. For example,
                // radius 0.5 at scale (2, 1) draws a circle of radius 1, not an ellipse.
                var radius = circle.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y));
                var center = circle.transform.TransformPoint(circle.offset);
                var segments = Mathf.Max(8, circleSegments);
                var points = new Vector3[segments];
                for (int i = 0; i < segments; i++)
                {
                    var angle = (float)i / segments * Mathf.PI * 2f;
                    points[i] = new Vector3(center.x + Mathf.Cos(angle) * radius, center.y + Mathf.Sin(angle) * radius, center.z);
                }

                return points;
            }

            if (collider is BoxCollider2D box)
            {
                // Use the collider's real transform so a box angled to a direction lines up.
                var halfX = box.size.x * 0.5f;
                var halfY = box.size.y * 0.5f;
                var t = collider.transform;
                // Corners go around the box in order in local space. TransformPoint then applies
                // position, rotation and scale, including a negative scale from a flip.
                return new[]
                {
                    t.TransformPoint(box.offset + new Vector2(-halfX, -halfY)),
                    t.TransformPoint(box.offset + new Vector2(halfX, -halfY)),
                    t.TransformPoint(box.offset + new Vector2(halfX, halfY)),
                    t.TransformPoint(box.offset + new Vector2(-halfX, halfY)),
                };
            }

            // Fallback: axis-aligned approximation for collider types we don't draw exactly.
            var bounds = collider.bounds;
            // The fallback corners have z = 0, unlike the transformed shapes, which keep their
            // transform's depth.
            return new[]
            {
                new Vector3(bounds.min.x, bounds.min.y),
                new Vector3(bounds.max.x, bounds.min.y),
                new Vector3(bounds.max.x, bounds.max.y),
                new Vector3(bounds.min.x, bounds.max.y),
            };
        }

        /// <summary>
        /// Draws directly from a centre and radius, used for the ghost circle, which comes from the
        /// dodge counter's values rather than from a collider.
        /// </summary>
        private void DrawCircle(Vector3 center, float radius, Color color)
        {
            var segments = Mathf.Max(8, circleSegments);
            var line = GetLine(segments, color);
            for (int i = 0; i < segments; i++)
            {
                var angle = (float)i / segments * Mathf.PI * 2f;
                line.SetPosition(i, new Vector3(center.x + Mathf.Cos(angle) * radius, center.y + Mathf.Sin(angle) * radius, center.z));
            }
        }

        private void DrawPolygon(Color color, params Vector3[] corners)
        {
            var line = GetLine(corners.Length, color);
            for (int i = 0; i < corners.Length; i++)
            {
                line.SetPosition(i, corners[i]);
            }
        }

        /// <summary>
        /// Reuses the pooled line at activeLineCount, or creates and configures a new child object
        /// when the pool is exhausted. In both cases it advances the counter and sets width, point
        /// count and colour.
        /// </summary>
        private LineRenderer GetLine(int pointCount, Color color)
        {
            LineRenderer line;
            if (activeLineCount < linePool.Count)
            {
                line = linePool[activeLineCount];
            }
            else
            {
                var go = new GameObject($"DebugLine_{linePool.Count}");
                go.transform.SetParent(transform, false);
                line = go.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.loop = true;
                line.material = lineMaterial;
                line.numCornerVertices = 0;
                line.numCapVertices = 0;
                line.textureMode = LineTextureMode.Stretch;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                // The very high sorting order puts the outlines above ordinary sprites.
                line.sortingOrder = 9999;
                linePool.Add(line);
            }

            activeLineCount++;
            line.enabled = true;
            // Loop is set again on every claim, so each shape is drawn closed back to its first
            // point.
            line.loop = true;
            line.widthMultiplier = lineWidth;
            line.positionCount = pointCount;
            line.startColor = color;
            line.endColor = color;
            return line;
        }

        private void HideUnusedLines()
        {
            for (int i = activeLineCount; i < linePool.Count; i++)
            {
                // The null check skips pooled lines whose objects have already been destroyed.
                if (linePool[i] != null)
                {
                    linePool[i].enabled = false;
                }
            }
        }
    }
}

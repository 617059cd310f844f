// Stand-in for the Unity engine's 2D colliders (Collider2D, CircleCollider2D, BoxCollider2D,
// CapsuleCollider2D) and their query results. Not the engine: a plain version written from the calls the
// game makes. Each collider is a shape in world space (its transform's position, rotation and lossy scale).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Collider2D : Behaviour
    {
        public Vector2 offset { get; set; }
        public bool isTrigger { get; set; }

        /// <summary>The Rigidbody2D on this object or the nearest parent, or null for a static collider.</summary>
        public Rigidbody2D attachedRigidbody => owner != null ? owner.GetComponentInParent<Rigidbody2D>() : null;

        public Bounds bounds
        {
            get
            {
                Shape2D s = WorldShape();
                Vector3 center = (Vector3)((s.Min + s.Max) * 0.5f);
                center.z = transform.position.z;
                return new Bounds(center, (Vector3)(s.Max - s.Min));
            }
        }

        /// <summary>In the physics world: enabled on an active object, and its body (if any) simulated.</summary>
        internal bool InWorld
        {
            get
            {
                if (!isActiveAndEnabled) return false;
                Rigidbody2D rb = attachedRigidbody;
                return rb == null || rb.simulated;
            }
        }

        /// <summary>The shape in world space.</summary>
        internal abstract Shape2D WorldShape();

        /// <summary>The transform's world pose, read once per shape; points map as Transform.TransformPoint does.</summary>
        private protected readonly struct Pose
        {
            public readonly Vector3 Position;
            public readonly Quaternion Rotation;
            public readonly Vector3 Scale;

            public Pose(Transform t)
            {
                Position = t.position;
                Rotation = t.rotation;
                Scale = t.lossyScale;
            }

            public Vector2 Point(Vector2 local) => Position + Rotation * Vector3.Scale(Scale, local);
        }

        /// <summary>The point of the collider nearest <paramref name="position"/>; the position itself when inside.</summary>
        public Vector2 ClosestPoint(Vector2 position) => Geometry2D.ClosestPoint(WorldShape(), position);

        /// <summary>The separation from this collider to <paramref name="collider"/> (negative when they overlap).</summary>
        public ColliderDistance2D Distance(Collider2D collider)
        {
            if (collider == null) return default;
            Geometry2D.Separation sep = Geometry2D.Distance(WorldShape(), collider.WorldShape());
            return new ColliderDistance2D(sep.distance);
        }

        /// <summary>
        /// Sweeps this shape along <paramref name="direction"/> for <paramref name="distance"/> and fills
        /// <paramref name="results"/> with the colliders it meets, nearest first (those overlapped at the start at
        /// distance 0). This collider and those attached to its own body are left out.
        /// </summary>
        public int Cast(Vector2 direction, ContactFilter2D contactFilter, RaycastHit2D[] results, float distance)
        {
            if (results == null || results.Length == 0 || direction.sqrMagnitude < 1e-12f) return 0;
            direction = direction.normalized;
            distance = Mathf.Max(0f, distance);
            Shape2D self = WorldShape();
            Rigidbody2D body = attachedRigidbody;
            var hits = new List<RaycastHit2D>();
            foreach (Collider2D other in Physics2D.LiveColliders())
            {
                if (ReferenceEquals(other, this) || !contactFilter.Accepts(other)) continue;
                if (body != null && ReferenceEquals(other.attachedRigidbody, body)) continue;
                if (Geometry2D.Sweep(self, direction, distance, other.WorldShape(), out float t))
                {
                    hits.Add(new RaycastHit2D(other, t));
                }
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = hits[i];
            return count;
        }
    }

    public sealed class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        internal override Shape2D WorldShape()
        {
            Pose pose = new Pose(transform);
            float scale = Mathf.Max(Mathf.Abs(pose.Scale.x), Mathf.Abs(pose.Scale.y));
            return new Shape2D(new[] { pose.Point(offset) }, Mathf.Abs(radius) * scale);
        }
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;

        internal override Shape2D WorldShape()
        {
            float hx = size.x * 0.5f, hy = size.y * 0.5f;
            Pose pose = new Pose(transform);
            Vector2[] corners =
            {
                pose.Point(offset + new Vector2(-hx, -hy)),
                pose.Point(offset + new Vector2(hx, -hy)),
                pose.Point(offset + new Vector2(hx, hy)),
                pose.Point(offset + new Vector2(-hx, hy)),
            };
            return new Shape2D(corners, 0f);
        }
    }

    /// <summary>A capsule: its longer side (in world units) is the axis, the shorter one the diameter of its ends.</summary>
    public sealed class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(0.5f, 1f);

        internal override Shape2D WorldShape()
        {
            Pose pose = new Pose(transform);
            float w = Mathf.Abs(size.x * pose.Scale.x), h = Mathf.Abs(size.y * pose.Scale.y);
            Vector2 center = pose.Point(offset);
            bool vertical = h >= w;
            float radius = (vertical ? w : h) * 0.5f;
            float half = Mathf.Max(0f, (vertical ? h : w) * 0.5f - radius);
            if (half <= 0f) return new Shape2D(new[] { center }, radius);
            Vector2 axis = (Vector2)(pose.Rotation * (vertical ? Vector3.up : Vector3.right)) * half;
            return new Shape2D(new[] { center - axis, center + axis }, radius);
        }
    }

    /// <summary>The separation of two colliders: negative distance when they overlap.</summary>
    public struct ColliderDistance2D
    {
        internal ColliderDistance2D(float distance)
        {
            this.distance = distance;
        }

        public float distance { get; }
        public bool isOverlapped => distance < 0f;
    }

    /// <summary>One hit of a cast: the collider met and how far along.</summary>
    public struct RaycastHit2D
    {
        internal RaycastHit2D(Collider2D collider, float distance)
        {
            this.collider = collider;
            this.distance = distance;
        }

        public Collider2D collider { get; }
        public float distance { get; }
    }
}

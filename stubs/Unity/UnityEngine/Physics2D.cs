// Stand-in for the Unity engine's 2D physics (Physics2D queries, ContactFilter2D, the fixed-step
// simulation and the trigger/collision messages). Not the engine: a plain version written from the calls
// the game makes. There is no solver: bodies move by MovePosition or velocity and pass through each other;
// overlapping colliders get OnTrigger*2D / OnCollision*2D messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Which colliders a query accepts.</summary>
    public struct ContactFilter2D
    {
        public bool useTriggers;
        public bool useLayerMask;
        /// <summary>
        /// Accepts never reads this flag, and the struct has no depth range, so a filter with
        /// useDepth set still accepts colliders at every depth. In Unity, useDepth keeps only
        /// colliders whose z position lies between minDepth and maxDepth.
        /// </summary>
        public bool useDepth;
        public LayerMask layerMask;

        internal bool Accepts(Collider2D c)
        {
            if (!useTriggers && c.isTrigger) return false;
            return !useLayerMask || (layerMask.value & (1 << c.gameObject.layer)) != 0;
        }
    }

    public static class Physics2D
    {
        private sealed class Contact
        {
            public Collider2D A, B;
            public Rigidbody2D BodyA, BodyB;
            public bool Trigger;
        }

        private static readonly HashSet<(int, int)> ignoredPairs = new HashSet<(int, int)>();
        private static Dictionary<(int, int), Contact> contacts = new Dictionary<(int, int), Contact>();
        private static int lastStep;

        private static (int, int) Key(Collider2D a, Collider2D b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        /// <summary>The colliders now in the physics world, in scene order.</summary>
        internal static List<Collider2D> LiveColliders()
        {
            var list = new List<Collider2D>();
            foreach (Collider2D c in PlayerLoop.SceneObjects<Collider2D>(false))
            {
                if (c.InWorld) list.Add(c);
            }
            return list;
        }

        private static bool InMask(Collider2D c, int layerMask) => (layerMask & (1 << c.gameObject.layer)) != 0;

        private static int OverlapShape(Shape2D shape, Collider2D except, Func<Collider2D, bool> accept, Collider2D[] results)
        {
            if (results == null) return 0;
            int count = 0;
            foreach (Collider2D c in LiveColliders())
            {
                if (count >= results.Length) break;
                if (ReferenceEquals(c, except) || !accept(c)) continue;
                Shape2D other = c.WorldShape();
                if (!Geometry2D.BoundsTouch(shape, other)) continue;
                if (Geometry2D.Distance(shape, other).distance < 0f) results[count++] = c;
            }
            return count;
        }

        /// <summary>The first collider on <paramref name="layerMask"/> that overlaps the circle, or null.</summary>
        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask)
        {
            var one = new Collider2D[1];
            return OverlapShape(new Shape2D(new[] { point }, radius), null, c => InMask(c, layerMask), one) > 0 ? one[0] : null;
        }

        public static int OverlapCircle(Vector2 point, float radius, ContactFilter2D contactFilter, Collider2D[] results) =>
            OverlapShape(new Shape2D(new[] { point }, radius), null, contactFilter.Accepts, results);

        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask) =>
            OverlapShape(new Shape2D(new[] { point }, radius), null, c => InMask(c, layerMask), results);

        /// <summary>The colliders that overlap <paramref name="collider"/> (itself left out).</summary>
        public static int OverlapCollider(Collider2D collider, ContactFilter2D contactFilter, Collider2D[] results)
        {
            if (collider == null || !collider.InWorld) return 0;
            return OverlapShape(collider.WorldShape(), collider, contactFilter.Accepts, results);
        }

        /// <summary>A pair that is ignored neither collides nor triggers (queries still find both).</summary>
        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) ignoredPairs.Add(Key(collider1, collider2));
            else ignoredPairs.Remove(Key(collider1, collider2));
        }

        // ---- the fixed step ----

        /// <summary>One physics step: moves the bodies, then sends the contact messages.</summary>
        internal static void Simulate(float dt)
        {
            if (Time.fixedStepCount <= lastStep)
            {
                // The clock went back: the host reset the player loop, so the old contacts are gone.
                // (Ignored pairs are kept: they name colliders by instance id, which never repeats.)
                contacts.Clear();
            }
            lastStep = Time.fixedStepCount;

            foreach (Rigidbody2D body in PlayerLoop.SceneObjects<Rigidbody2D>(false).ToArray())
            {
                body.Integrate(dt);
            }
            UpdateContacts();
        }

        private static void UpdateContacts()
        {
            List<Collider2D> live = LiveColliders();
            int n = live.Count;
            var shapes = new Shape2D[n];
            var bodies = new Rigidbody2D[n];
            for (int i = 0; i < n; i++)
            {
                shapes[i] = live[i].WorldShape();
                bodies[i] = live[i].attachedRigidbody;
            }

            // Sort and sweep along x, then test each pair whose bounds meet and that has a body.
            var order = new int[n];
            var minX = new float[n];
            var hasBody = new bool[n];
            for (int i = 0; i < n; i++)
            {
                order[i] = i;
                minX[i] = shapes[i].Min.x;
                hasBody[i] = !(bodies[i] is null);
            }
            Array.Sort((float[])minX.Clone(), order);
            var now = new Dictionary<(int, int), Contact>();
            for (int oi = 0; oi < n; oi++)
            {
                int i = order[oi];
                float maxX = shapes[i].Max.x;
                for (int oj = oi + 1; oj < n; oj++)
                {
                    int j = order[oj];
                    if (minX[j] > maxX) break;
                    // Any pair with at least one body gets a contact here, whatever that body's
                    // type, and a pair that does not involve a trigger is sent OnCollision
                    // messages. In Unity, by default, a Kinematic body makes no collision contacts
                    // with static colliders or with other Kinematic bodies unless
                    // useFullKinematicContacts is set.
                    if (!hasBody[i] && !hasBody[j]) continue;
                    if (hasBody[i] && ReferenceEquals(bodies[i], bodies[j])) continue;
                    if (!Geometry2D.BoundsTouch(shapes[i], shapes[j])) continue;
                    (int, int) key = Key(live[i], live[j]);
                    if (ignoredPairs.Contains(key) || now.ContainsKey(key)) continue;
                    if (Geometry2D.Distance(shapes[i], shapes[j]).distance >= 0f) continue;
                    bool iFirst = live[i].GetInstanceID() < live[j].GetInstanceID();
                    int a = iFirst ? i : j, b = iFirst ? j : i;
                    now[key] = new Contact
                    {
                        A = live[a],
                        B = live[b],
                        BodyA = bodies[a],
                        BodyB = bodies[b],
                        Trigger = live[a].isTrigger || live[b].isTrigger,
                    };
                }
            }

            Dictionary<(int, int), Contact> before = contacts;
            contacts = now;
            foreach (KeyValuePair<(int, int), Contact> pair in now)
            {
                if (!before.TryGetValue(pair.Key, out Contact old))
                {
                    Deliver(pair.Value, "Enter");
                }
                else if (old.Trigger == pair.Value.Trigger)
                {
                    Deliver(pair.Value, "Stay");
                }
                else
                {
                    Deliver(old, "Exit");
                    Deliver(pair.Value, "Enter");
                }
            }
            foreach (KeyValuePair<(int, int), Contact> pair in before)
            {
                if (!now.ContainsKey(pair.Key)) Deliver(pair.Value, "Exit");
            }
        }

        private static void Deliver(Contact c, string phase)
        {
            string message = (c.Trigger ? "OnTrigger" : "OnCollision") + phase + "2D";
            DeliverSide(c.A, c.BodyA, c.B, message, c.Trigger);
            DeliverSide(c.B, c.BodyB, c.A, message, c.Trigger);
        }

        /// <summary>Sends the message to the scripts on the collider's object, and on its body's object if another.</summary>
        private static void DeliverSide(Collider2D self, Rigidbody2D body, Collider2D other, string message, bool trigger)
        {
            object arg = trigger ? (object)other : new Collision2D(other);
            GameObject own = self.owner;
            SendTo(own, message, arg);
            GameObject bodyObject = body?.owner;
            if (bodyObject != null && !ReferenceEquals(bodyObject, own)) SendTo(bodyObject, message, arg);
        }

        private static void SendTo(GameObject go, string message, object arg)
        {
            if (go is null || go.destroyed || !go.activeInHierarchy) return;
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
            {
                if (!mb.destroyed) Messages.Send(mb, message, arg);
            }
        }
    }

    public static partial class PlayerLoop
    {
        static partial void SimulatePhysics() => Physics2D.Simulate(Time.fixedDeltaTime);
    }

    /// <summary>A convex shape in world space: a point, segment or convex polygon core, grown by a radius.</summary>
    internal sealed class Shape2D
    {
        public readonly Vector2[] Points;
        public readonly float Radius;
        public readonly Vector2 Min;
        public readonly Vector2 Max;

        public Shape2D(Vector2[] points, float radius)
        {
            Points = Normalize(points);
            Radius = Mathf.Max(0f, radius);
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (Vector2 p in points)
            {
                minX = Mathf.Min(minX, p.x);
                minY = Mathf.Min(minY, p.y);
                maxX = Mathf.Max(maxX, p.x);
                maxY = Mathf.Max(maxY, p.y);
            }
            Min = new Vector2(minX - Radius, minY - Radius);
            Max = new Vector2(maxX + Radius, maxY + Radius);
        }

        public Shape2D Moved(Vector2 delta) => new Shape2D(Points.Select(p => p + delta).ToArray(), Radius);

        /// <summary>A polygon counter-clockwise; a flat one as the segment it spans, a zero-length segment as a point.</summary>
        private static Vector2[] Normalize(Vector2[] pts)
        {
            if (pts.Length >= 3)
            {
                float area = SignedArea(pts);
                if (area < 0f) Array.Reverse(pts);
                if (Mathf.Abs(area) > 1e-10f) return pts;
                Vector2 a = pts[0], b = pts[0];
                float far = 0f;
                foreach (Vector2 p in pts)
                {
                    foreach (Vector2 q in pts)
                    {
                        float d = (p - q).sqrMagnitude;
                        if (d > far)
                        {
                            far = d;
                            a = p;
                            b = q;
                        }
                    }
                }
                pts = new[] { a, b };
            }
            if (pts.Length == 2 && (pts[1] - pts[0]).sqrMagnitude < 1e-12f) return new[] { pts[0] };
            return pts;
        }

        private static float SignedArea(Vector2[] pts)
        {
            float area = 0f;
            for (int i = 0; i < pts.Length; i++)
            {
                Vector2 a = pts[i], b = pts[(i + 1) % pts.Length];
                area += a.x * b.y - b.x * a.y;
            }
            return area;
        }
    }

    /// <summary>The geometry of <see cref="Shape2D"/>: closest points, separation and sweeps.</summary>
    internal static class Geometry2D
    {
        public struct Separation
        {
            public float distance;
        }

        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        public static bool BoundsTouch(Shape2D a, Shape2D b) =>
            a.Min.x <= b.Max.x && a.Max.x >= b.Min.x && a.Min.y <= b.Max.y && a.Max.y >= b.Min.y;

        private static Vector2 ClosestOnSegment(Vector2 a, Vector2 b, Vector2 p)
        {
            Vector2 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 < 1e-12f) return a;
            return a + ab * Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2);
        }

        private static bool InsidePolygon(Vector2[] pts, Vector2 p)
        {
            for (int i = 0; i < pts.Length; i++)
            {
                Vector2 a = pts[i], b = pts[(i + 1) % pts.Length];
                if (Cross(b - a, p - a) < 0f) return false;
            }
            return true;
        }

        /// <summary>The point of the core (no radius) nearest p; p itself inside a polygon.</summary>
        private static Vector2 ClosestOnCore(Shape2D s, Vector2 p)
        {
            Vector2[] pts = s.Points;
            if (pts.Length == 1) return pts[0];
            if (pts.Length == 2) return ClosestOnSegment(pts[0], pts[1], p);
            if (InsidePolygon(pts, p)) return p;
            Vector2 best = pts[0];
            float bestD = float.MaxValue;
            for (int i = 0; i < pts.Length; i++)
            {
                Vector2 q = ClosestOnSegment(pts[i], pts[(i + 1) % pts.Length], p);
                float d = (q - p).sqrMagnitude;
                if (d < bestD)
                {
                    bestD = d;
                    best = q;
                }
            }
            return best;
        }

        public static Vector2 ClosestPoint(Shape2D s, Vector2 p)
        {
            Vector2 q = ClosestOnCore(s, p);
            Vector2 d = p - q;
            float len = d.magnitude;
            if (len <= s.Radius) return p;
            return q + d / len * s.Radius;
        }

        /// <summary>Projects both cores on the axis; false when it separates them, else keeps the smallest push.</summary>
        private static bool TestAxis(Shape2D a, Shape2D b, Vector2 n, ref float depth)
        {
            Project(a, n, out float minA, out float maxA);
            Project(b, n, out float minB, out float maxB);
            if (maxA < minB || maxB < minA) return false;
            float pushForward = maxA - minB;
            float pushBack = maxB - minA;
            float push = Mathf.Min(pushForward, pushBack);
            if (push < depth) depth = push;
            return true;
        }

        /// <summary>Tests the axes of <paramref name="owner"/>'s core: edge normals, and a segment's direction too.</summary>
        private static bool TestAxesOf(Shape2D owner, Shape2D a, Shape2D b, ref float depth)
        {
            Vector2[] pts = owner.Points;
            if (pts.Length == 1)
            {
                return TestAxis(a, b, Vector2.right, ref depth) && TestAxis(a, b, Vector2.up, ref depth);
            }
            int edges = pts.Length == 2 ? 1 : pts.Length;
            for (int i = 0; i < edges; i++)
            {
                Vector2 e = pts[(i + 1) % pts.Length] - pts[i];
                if (e.sqrMagnitude < 1e-12f) continue;
                e = e.normalized;
                if (!TestAxis(a, b, new Vector2(-e.y, e.x), ref depth)) return false;
                if (pts.Length == 2 && !TestAxis(a, b, e, ref depth)) return false;
            }
            return true;
        }

        private static void Project(Shape2D s, Vector2 axis, out float min, out float max)
        {
            min = float.MaxValue;
            max = float.MinValue;
            foreach (Vector2 p in s.Points)
            {
                float d = p.x * axis.x + p.y * axis.y;
                if (d < min) min = d;
                if (d > max) max = d;
            }
        }

        /// <summary>Whether the cores meet; if so the smallest push of b out of a.</summary>
        private static bool CoresOverlap(Shape2D a, Shape2D b, out float depth)
        {
            depth = float.MaxValue;
            return TestAxesOf(a, a, b, ref depth) && TestAxesOf(b, a, b, ref depth);
        }

        /// <summary>The separation of a and b: negative when they overlap.</summary>
        public static Separation Distance(Shape2D a, Shape2D b)
        {
            if (CoresOverlap(a, b, out float depth))
            {
                return new Separation
                {
                    distance = -depth - a.Radius - b.Radius,
                };
            }

            // Apart: the nearest pair has a vertex of one core at one end.
            float best = float.MaxValue;
            foreach (Vector2 p in a.Points)
            {
                Vector2 q = ClosestOnCore(b, p);
                float d = (q - p).sqrMagnitude;
                if (d < best) best = d;
            }
            foreach (Vector2 p in b.Points)
            {
                Vector2 q = ClosestOnCore(a, p);
                float d = (q - p).sqrMagnitude;
                if (d < best) best = d;
            }
            float dist = Mathf.Sqrt(best);
            return new Separation
            {
                distance = dist - a.Radius - b.Radius,
            };
        }

        /// <summary>Sweeps a along the unit direction for up to maxDistance; on a hit gives how far it went.</summary>
        public static bool Sweep(Shape2D a, Vector2 direction, float maxDistance, Shape2D b, out float travelled)
        {
            const float Skin = 1e-3f;
            travelled = 0f;
            Vector2 end = direction * maxDistance;
            Vector2 min = new Vector2(Mathf.Min(a.Min.x, a.Min.x + end.x), Mathf.Min(a.Min.y, a.Min.y + end.y));
            Vector2 max = new Vector2(Mathf.Max(a.Max.x, a.Max.x + end.x), Mathf.Max(a.Max.y, a.Max.y + end.y));
            if (min.x > b.Max.x || max.x < b.Min.x || min.y > b.Max.y || max.y < b.Min.y) return false;

            // Conservative advancement: moving by the current gap can never pass through b.
            float t = 0f;
            for (int i = 0; i < 100; i++)
            {
                Separation s = Distance(t > 0f ? a.Moved(direction * t) : a, b);
                if (s.distance <= Skin)
                {
                    travelled = t;
                    return true;
                }
                t += s.distance;
                if (t > maxDistance) return false;
            }
            return false;
        }
    }
}

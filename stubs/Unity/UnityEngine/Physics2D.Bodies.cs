// Stand-in for the Unity engine's Rigidbody2D and Collision2D. Not the engine: a plain version written
// from the calls the game makes. There is no solver: a body is moved by MovePosition or by its velocity
// each fixed step, and its transform is its position.
using System;

namespace UnityEngine
{
    public enum RigidbodyType2D
    {
        Dynamic = 0,
        Kinematic = 1,
    }

    public sealed class Rigidbody2D : Component
    {
        [NonSerialized] private bool hasPendingMove;
        [NonSerialized] private Vector2 pendingMove;

        public RigidbodyType2D bodyType { get; set; } = RigidbodyType2D.Dynamic;

        /// <summary>Kept as data: the game plays top-down, and no gravity is simulated.</summary>
        public float gravityScale { get; set; } = 1f;

        public bool freezeRotation { get; set; }

        /// <summary>A body that is not simulated takes no part in physics, nor do the colliders attached to it.</summary>
        public bool simulated { get; set; } = true;

        /// <summary>Units per second; moves the body by velocity times the fixed step each fixed step.</summary>
        public Vector2 linearVelocity { get; set; }

        /// <summary>Degrees per second; kept as data (the game only clears it).</summary>
        public float angularVelocity { get; set; }

        /// <summary>The body's current position; setting it moves the body (and its transform) at once.</summary>
        public Vector2 position
        {
            get => transform.position;
            set
            {
                hasPendingMove = false;
                SetPosition(value);
            }
        }

        /// <summary>Moves the body to <paramref name="target"/> at the next physics step.</summary>
        public void MovePosition(Vector2 target)
        {
            pendingMove = target;
            hasPendingMove = true;
        }

        private void SetPosition(Vector2 p)
        {
            Vector3 old = transform.position;
            transform.position = new Vector3(p.x, p.y, old.z);
        }

        /// <summary>One fixed step of motion: a pending MovePosition, else the velocity.</summary>
        internal void Integrate(float dt)
        {
            if (!simulated)
            {
                hasPendingMove = false;
                return;
            }
            if (hasPendingMove)
            {
                hasPendingMove = false;
                SetPosition(pendingMove);
            }
            else if (linearVelocity.x != 0f || linearVelocity.y != 0f)
            {
                SetPosition(position + linearVelocity * dt);
            }
        }
    }

    /// <summary>The details of a solid contact, sent with OnCollisionEnter2D/Stay2D/Exit2D.</summary>
    public class Collision2D
    {
        internal Collision2D(Collider2D other)
        {
            collider = other;
        }

        /// <summary>The other collider of the contact.</summary>
        public Collider2D collider { get; }
    }
}

using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>
    /// A melee attack that a parry can cancel.
    /// </summary>
    public interface IParryableAttack
    {
        void Parry(Vector2 direction);
    }
}

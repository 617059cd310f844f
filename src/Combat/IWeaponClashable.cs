using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>
    /// A weapon hitbox that can meet another blade; registered with <see cref="WeaponClashGuard"/>.
    /// </summary>
    public interface IWeaponClashable
    {
        bool CanWeaponClash { get; }
        WeaponClashTeam ClashTeam { get; }
        Transform ClashRoot { get; }
        Collider2D ClashCollider { get; }
        void ResolveWeaponClash(Vector2 knockbackDirection);
    }
}

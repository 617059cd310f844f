using UnityEngine;

namespace TopDown.Combat
{
    /// <summary>
    /// A projectile that a parry sends back, now hitting <c>newHittableLayers</c>.
    /// </summary>
    public interface IParryableProjectile
    {
        void Deflect(Vector2 direction, LayerMask newHittableLayers);
        void Deflect(Vector2 direction, LayerMask newHittableLayers, Transform newOwner);
    }
}

/*
 * Forwards the melee-hitbox and attack-tell animation events to an EnemySwordsmanDuelist, either
 * set in the inspector or found on this object or a parent.
 */
using UnityEngine;

namespace TopDown.Enemies
{
    public class EnemySwordsmanAnimationEvents : MonoBehaviour
    {
        [SerializeField] private EnemySwordsmanDuelist swordsman;

        private void Awake()
        {
            if (swordsman == null)
            {
                swordsman = GetComponentInParent<EnemySwordsmanDuelist>();
            }
        }

        public void AnimationEvent_BeginMeleeHitbox()
        {
            // Each relay does nothing while no duelist is set.
            swordsman?.AnimationEvent_BeginMeleeHitbox();
        }

        public void AnimationEvent_SpawnAttackTellVfx()
        {
            swordsman?.AnimationEvent_SpawnAttackTellVfx();
        }

        public void AnimationEvent_EndMeleeHitbox()
        {
            swordsman?.AnimationEvent_EndMeleeHitbox();
        }
    }
}

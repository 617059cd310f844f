/*
 * Routes each chosen upgrade to the player subsystem that handles it. Awake keeps any references
 * assigned in the inspector and fills the empty ones from components on the same GameObject. Every
 * per-player call goes through ?., so an upgrade whose subsystem is absent does nothing.
 * SoulMagnet and Determination change static state on SoulPickup and ScoreTracker instead of a
 * player component. That is why Awake resets the global magnet bonus.
 */
namespace TopDown.Progression
{
    using TopDown.Combat;
    using TopDown.Core;
    using UnityEngine;

    /// <summary>
    /// Applies upgrade drafts to the live player stack. Caches subsystem
    /// references in Awake. Safe if a reference is missing inside a scene where
    /// the corresponding subsystem isn't wired yet.
    /// </summary>
    public class PlayerUpgrades : MonoBehaviour
    {
        [SerializeField] OneHitHealth health;
        [SerializeField] PlayerController controller;
        [SerializeField] PlayerParry parry;
        [SerializeField] PlayerDodgeRoll dodgeRoll;
        [SerializeField] PlayerDodgeCounter dodgeCounter;

        void Awake()
        {
            // TryGetComponent is only tried for fields left empty, so references assigned in the
            // inspector take priority.
            if (health == null) TryGetComponent(out health);
            if (controller == null) TryGetComponent(out controller);
            if (parry == null) TryGetComponent(out parry);
            if (dodgeRoll == null) TryGetComponent(out dodgeRoll);
            if (dodgeCounter == null) TryGetComponent(out dodgeCounter);
            // Reset the static magnet bonus at scene entry so stale bonuses from
            // a prior session can't leak in.
            SoulPickup.ResetGlobalMagnetRange();
        }

        public void Apply(UpgradeType type, float magnitude)
        {
            // An UpgradeType without a case here falls through the switch and has no effect.
            switch (type)
            {
                case UpgradeType.ExtraLife:
                    // Whole-number upgrades round the magnitude and raise it to at least 1: 0.4
                    // rounds to 0 and becomes 1, while 2.6 becomes 3.
                    health?.AddMaxLives(Mathf.Max(1, Mathf.RoundToInt(magnitude)), true);
                    break;
                case UpgradeType.Heal:
                    health?.RestoreLives(Mathf.Max(1, Mathf.RoundToInt(magnitude)));
                    break;
                case UpgradeType.MoveSpeed:
                    // Speed, window, cooldown and slow-mo upgrades pass the float magnitude
                    // through unrounded.
                    controller?.AddMoveSpeedPercent(magnitude);
                    break;
                case UpgradeType.ParryWindow:
                    parry?.AddPerfectParryWindowBonus(magnitude);
                    break;
                case UpgradeType.DodgeWindow:
                    dodgeRoll?.AddPerfectDodgeWindowBonus(magnitude);
                    break;
                case UpgradeType.DodgeCooldown:
                    dodgeRoll?.ReduceDodgeCooldown(magnitude);
                    break;
                case UpgradeType.CounterChain:
                    dodgeCounter?.AddChainTargets(Mathf.Max(1, Mathf.RoundToInt(magnitude)));
                    break;
                case UpgradeType.CounterBurningGround:
                    // This upgrade ignores magnitude entirely.
                    dodgeCounter?.EnableBurningGround();
                    break;
                case UpgradeType.ParryRiposte:
                    parry?.EnableRiposte(Mathf.Max(1, Mathf.RoundToInt(magnitude)));
                    break;
                case UpgradeType.SlowMoMaster:
                    dodgeCounter?.AddSlowMoHold(magnitude);
                    break;
                case UpgradeType.SoulMagnet:
                    // This bonus is static rather than per player. It is cleared only by the
                    // ResetGlobalMagnetRange call in Awake.
                    SoulPickup.AddGlobalMagnetRangeBonus(magnitude);
                    break;
                case UpgradeType.Determination:
                    // The magnitude is passed through unchanged as the combo fraction.
                    ScoreTracker.SetKeepComboFractionOnHit(magnitude);
                    break;
            }
        }
    }
}

namespace TopDown.Combat
{
    /// <summary>
    /// Combat moments that raise hit-stop, camera shake or slow motion; each can be tuned or
    /// turned off per action in <see cref="TopDown.Core.HitStopAndCameraShake2D"/>.
    /// </summary>
    public enum ShakeAction
    {
        EnemyParriedVulnerable,
        EnemyPhaseChange,
        EnemyReactiveParry,
        EnemyShurikenHit,
        EnemySpecialTell,
        EnemyUnblockableHit,
        MinibossDashTell,
        PlayerCounterKill,
        PlayerPerfectParry,
        PlayerSliceHit,
        PlayerWitchTime,
        TurretDestroyed,
        WeaponClash
    }
}

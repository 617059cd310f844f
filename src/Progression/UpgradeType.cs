namespace TopDown.Progression
{
    /// <summary>
    /// Upgrade cards. Saved as ints, so new values go at the end; the names build the
    /// "upgrade.&lt;Name&gt;.title|desc" localization keys.
    /// </summary>
    public enum UpgradeType
    {
        ExtraLife,
        Heal,
        MoveSpeed,
        ParryWindow,
        DodgeWindow,
        DodgeCooldown,
        SoulMagnet,
        Determination,
        CounterBurningGround,
        ParryRiposte,
        CounterChain,
        SlowMoMaster
    }
}

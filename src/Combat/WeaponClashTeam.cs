namespace TopDown.Combat
{
    /// <summary>
    /// Side a weapon fights for. Weapons of the same team pass through each other; Neutral
    /// clashes with any team.
    /// </summary>
    public enum WeaponClashTeam
    {
        Neutral = 0,
        Player,
        Enemy
    }
}

namespace TopDown.Combat
{
    /// <summary>
    /// Marks an enemy as a target of the player's dodge counter.
    /// </summary>
    public interface IDodgeCounterTarget
    {
    }
}

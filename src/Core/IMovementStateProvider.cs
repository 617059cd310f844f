namespace TopDown.Core
{
    /// <summary>
    /// Tells footstep audio whether its owner is walking under its own control right now.
    /// </summary>
    public interface IMovementStateProvider
    {
        bool IsActivelyMoving { get; }
    }
}

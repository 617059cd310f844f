namespace TopDown.Combat
{
    /// <summary>
    /// A slash target that pushes the attacker back, like a solid prop.
    /// </summary>
    public interface ISlashAttackerKnockback
    {
        float AttackerKnockbackDistance { get; }
        float AttackerKnockbackDuration { get; }
    }
}

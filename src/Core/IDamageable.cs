namespace TopDown.Core
{
    /// <summary>
    /// Anything a slash, shuriken or counter can hit without knowing its concrete type.
    /// </summary>
    public interface IDamageable
    {
        void TakeHit();
    }
}

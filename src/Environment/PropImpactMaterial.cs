namespace TopDown.Environment
{
    /// <summary>
    /// What a slashable prop is made of.
    /// </summary>
    public enum PropImpactMaterial
    {
        Wood,
        Stone,
        Metal
    }
}

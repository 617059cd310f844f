namespace TopDown.Loc
{
    /// <summary>
    /// The value is the string table's column and is saved in PlayerPrefs, so the order is fixed.
    /// </summary>
    public enum Language
    {
        English = 0,
        Spanish = 1,
        Russian = 2
    }
}

namespace TopDown.Input
{
    /// <summary>
    /// Device a rebindable binding belongs to; the controls panel shows one tab for each.
    /// </summary>
    public enum BindingDevice
    {
        Keyboard,
        Gamepad
    }
}

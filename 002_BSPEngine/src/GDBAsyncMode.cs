namespace BSPEngine
{
    /// <summary>
    /// Whether GDB runs the target in the background while it keeps taking commands.
    /// </summary>
    public enum GDBAsyncMode
    {
        Disabled,
        Enabled,
    }
}

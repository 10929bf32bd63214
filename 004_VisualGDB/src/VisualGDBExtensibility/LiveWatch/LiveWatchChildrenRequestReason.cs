namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// Why the window asks a node for its children.
    /// </summary>
    public enum LiveWatchChildrenRequestReason
    {
        Unspecified,
    }
}

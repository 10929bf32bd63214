namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// What a node shows after an update: its value text.
    /// </summary>
    public struct LiveWatchNodeState
    {
        public string Value;
    }
}

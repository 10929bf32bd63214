namespace VisualGDBExtensibility.LiveWatch
{
    public struct LiveWatchUpdateContext
    {
        public readonly LiveWatchUpdateMode Mode;
        /// <summary>
        /// True if the node's row is expanded, so that its children are shown too.
        /// </summary>
        public readonly bool IsExpanded;

        public LiveWatchUpdateContext(LiveWatchUpdateMode mode, bool isExpanded)
        {
            Mode = mode;
            IsExpanded = isExpanded;
        }
    }
}

namespace VisualGDBExtensibility.LiveWatch
{
    public enum LiveWatchUpdateMode
    {
        Normal,
        /// <summary>
        /// Values are read for plotting only; the rows keep what they show.
        /// </summary>
        FreezeWatches,
    }
}

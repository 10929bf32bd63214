namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// A plug-in that adds its own page to the live watch window. The core creates it through its
    /// public parameterless constructor and calls CreateNodeSource once the page is first shown.
    /// </summary>
    public interface ILiveWatchPlugin
    {
        string UniqueID { get; }
        string Name { get; }
        LiveWatchNodeIcon Icon { get; }

        ILiveWatchNodeSource CreateNodeSource(ILiveWatchEngine engine);
    }
}

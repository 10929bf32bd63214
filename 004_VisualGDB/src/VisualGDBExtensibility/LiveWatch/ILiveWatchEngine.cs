namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// What the core hands to a live watch plug-in: the debug symbols of the program and the
    /// memory of the running target.
    /// </summary>
    public interface ILiveWatchEngine
    {
        ILiveSymbolParser Symbols { get; }
        ILiveMemoryManager Memory { get; }
    }
}

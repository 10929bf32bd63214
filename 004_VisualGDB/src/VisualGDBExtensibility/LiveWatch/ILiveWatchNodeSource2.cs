namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// A node source that is told whether its page is shown, so that it can stop reading memory
    /// for nodes nobody sees.
    /// </summary>
    public interface ILiveWatchNodeSource2 : ILiveWatchNodeSource
    {
        bool IsActive { get; set; }
    }
}

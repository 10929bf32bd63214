using System;

namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// Produces the top-level nodes of a plug-in's page.
    /// </summary>
    public interface ILiveWatchNodeSource : IDisposable
    {
        /// <summary>
        /// Called periodically on a background thread; returns the nodes to show now. Returning
        /// the same node objects as last time leaves the tree unchanged.
        /// </summary>
        ILiveWatchNode[] PerformPeriodicUpdatesFromBackgroundThread();
    }
}

using System;

namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// One row of the live watch tree. UniqueID stays the same for the same object across updates,
    /// so the window can keep the row's expansion state.
    /// </summary>
    public interface ILiveWatchNode : IDisposable
    {
        string UniqueID { get; }
        string Name { get; }
        string RawType { get; }
        LiveWatchNodeIcon Icon { get; }

        /// <summary>
        /// Returns null for a node without children.
        /// </summary>
        ILiveWatchNode[] GetChildren(LiveWatchChildrenRequestReason reason);

        /// <summary>
        /// Reads the node's current value from the target.
        /// </summary>
        LiveWatchNodeState UpdateState(LiveWatchUpdateContext context);
    }
}

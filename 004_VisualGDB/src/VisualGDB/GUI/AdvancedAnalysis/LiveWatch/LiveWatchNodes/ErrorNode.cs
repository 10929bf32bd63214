/*
 * Stands in a live watch tree for a node that failed to be created. It keeps the name and ID it
 * was given and shows the exception's message as its value, with no type, icon or children.
 */
using System;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch.LiveWatchNodes
{
    /// <summary>
    /// The node that stands for one that could not be made: it shows why.
    /// </summary>
    public class ErrorNode : ILiveWatchNode
    {
        readonly Exception _Error;

        public ErrorNode(string name, string uniqueID, Exception error)
        {
            Name = name;
            UniqueID = uniqueID;
            _Error = error;
        }

        public string UniqueID { get; }
        public string Name { get; }
        public string RawType => null;
        public LiveWatchNodeIcon Icon => LiveWatchNodeIcon.None;

        /// <summary>
        /// Returning null means no children; LiveWatchNodeAdapter replaces a null result with an
        /// empty array.
        /// </summary>
        public ILiveWatchNode[] GetChildren(LiveWatchChildrenRequestReason reason) => null;

        /// <summary>
        /// The message is taken from the stored exception on every update, so the row's value never
        /// changes.
        /// </summary>
        public LiveWatchNodeState UpdateState(LiveWatchUpdateContext context) => new LiveWatchNodeState { Value = _Error.Message };

        public void Dispose()
        {
        }
    }
}

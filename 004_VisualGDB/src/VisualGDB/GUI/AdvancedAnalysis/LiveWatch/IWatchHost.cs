using System;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
    /// <summary>
    /// What the rows of a live watch tree report to, and ask of, the view that shows them.
    /// </summary>
    public interface IWatchHost
    {
        void MarkVariablesAsChanged();
        void OnAnnotationLabelAttached(LiveWatchNodeAdapter node, bool attached);
        /// <summary>
        /// The saved settings of the row with the given ID; null when none are saved.
        /// </summary>
        LiveVariable GetPersistentConfiguration(string uniqueID);
        void ReplaceNode(NodeBase node, string expression, string preprocessedExpression = null);
        void OnDynamicChildGroupLoaded(DynamicChildGroup group, WatchEntry[] children);
        /// <summary>
        /// Rows are not redrawn until the result is disposed; null when the view does not batch.
        /// </summary>
        IDisposable HoldRowUpdating();
        IScalarVariableGraphHandle StartPlottingVariable(IScalarLiveWatchNode node);
    }
}

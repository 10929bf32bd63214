using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch.LiveWatchNodes
{
    /// <summary>
    /// The node of one element of an array whose length the program sets at run time: the
    /// element's variable, with its index in the array.
    /// </summary>
    public class DynamicArrayElementNode : PinnedVariableNode
    {
        public readonly int Index;

        public DynamicArrayElementNode(IPinnedVariable variable, ILiveWatchEngine engine, LiveWatchNodeOverrides overrides, int index)
            : base(variable, engine, overrides)
        {
            Index = index;
        }
    }
}

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
    /// <summary>
    /// What the view showing a live watch tree allows and knows: whether the program has reached
    /// its entry point, whether variables can be added by hand, the breakpoints on variables, and
    /// which rows start collapsed.
    /// </summary>
    public interface IHostCapabilities
    {
        bool EntryPointReached { get; }
        bool IsDefaultCollapsed(bool hasParent);
        BreakpointController BreakpointController { get; }
        bool CanCreateVariblesManually { get; }
    }
}

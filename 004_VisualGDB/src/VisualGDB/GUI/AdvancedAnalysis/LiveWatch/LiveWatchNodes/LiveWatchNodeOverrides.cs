namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch.LiveWatchNodes
{
    /// <summary>
    /// What a pane changes in how it shows the node of a variable; the panes here change nothing.
    /// </summary>
    public struct LiveWatchNodeOverrides
    {
    }
}

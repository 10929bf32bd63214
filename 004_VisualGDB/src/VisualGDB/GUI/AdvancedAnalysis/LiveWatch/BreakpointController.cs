namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
    /// <summary>
    /// The breakpoints that stop the program when a watched variable meets its condition
    /// (LiveVariable.Breakpoint); a live watch host without one gives null.
    /// </summary>
    public class BreakpointController
    {
    }
}

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    /// <summary>
    /// What a trace data window is opened for: a set of indexes of a trace viewing session, found
    /// again by its unique ID within the session's view manager.
    /// </summary>
    public interface DataViewRequest
    {
        string ManagerName { get; }
        string UniqueID { get; }
        string Title { get; }
    }
}

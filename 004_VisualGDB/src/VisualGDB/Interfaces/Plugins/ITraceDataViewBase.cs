/*
 * Identifies a trace data view by its trace file, persistent ID and window title.
 */
namespace VisualGDB.Interfaces.Plugins
{
    public interface ITraceDataViewBase
    {
        string RelatedTraceFile { get; }

        string PersistentViewID { get; }

        string WindowTitle { get; }
    }
}

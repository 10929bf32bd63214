
/*
 * Formats traced data for an event number with the help of a memory reader, and lists
 * interchangeable views.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
    public interface ITracedDataValueView : ITraceableDataItemView
    {
        string FormatValue(TracedData data, int eventNumber, IMemoryReader annotator);
        ITracedDataValueView[] InterchangeableViews { get; }
    }
}

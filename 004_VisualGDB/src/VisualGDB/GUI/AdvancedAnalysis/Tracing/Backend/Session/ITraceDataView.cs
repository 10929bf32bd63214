/*
 * A named, removable trace data view with a kind, built on an index collection and a data view
 * request.
 */
using ZalmeZa.Debugging.Tracing;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public interface ITraceDataView : ITraceIndexCollection, DataViewRequest
    {
        string Name { get; set; }
        bool IsDefaultName { get; }
        TraceDataViewKind Kind { get; set; }
        void Remove();
    }
}

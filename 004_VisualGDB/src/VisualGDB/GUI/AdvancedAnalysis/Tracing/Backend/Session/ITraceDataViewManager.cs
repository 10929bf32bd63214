/*
 * Observable manager of trace data views that also resolves symbols: it creates and lists views,
 * supplies a key index collection, and loads rows for given indexes. It locates views by unique ID
 * and events matching a recorded variable node, and it controls indexing through a status report,
 * reindexing, stopping and an IndexingCompleted event.
 */
using System;
using System.ComponentModel;
using ZalmeZa.Debugging.Tracing;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public interface ITraceDataViewManager : INotifyPropertyChanged, SymbolResolver
    {
        ITraceDataView[] Views { get; }
        ITraceDataView CreateNewDataView(TraceDataViewKind kind);
        ITraceIndexCollection ProvideKeyIndexCollection();
        IndexedTraceDataRow[] LoadData(TraceIndex2[] indexes);
        StatusReport IndexingStatus { get; }
        void ReindexDataIfNeeded();
        void StopIndexing();
        event EventHandler IndexingCompleted;
        ITraceViewingSession Session { get; }
        void LocateMatchingEvents(VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting.RecordedVariableNode node);
        ITraceIndexCollection LocateViewByUniqueID(string id);
        bool CanRefresh { get; }
    }
}

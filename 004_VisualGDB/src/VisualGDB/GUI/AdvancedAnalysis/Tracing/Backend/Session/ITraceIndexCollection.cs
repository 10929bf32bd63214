/*
 * Index collection: it lists indexes and creates one for a field with a name override, placed
 * before a given index, returning the inserted position through an out parameter.
 */
using ZalmeZa.Debugging.Tracing;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
    public interface ITraceIndexCollection : DataViewRequest
    {
        TraceIndex2[] Indexes { get; }
        TraceIndex2 CreateIndex(TraceFieldReference field, string nameOverride, TraceIndex2 beforeIndex, out int insertedPosition);
        ITraceDataViewManager Manager { get; }
        bool EnsureAllFieldsAreIndexed();
    }
}

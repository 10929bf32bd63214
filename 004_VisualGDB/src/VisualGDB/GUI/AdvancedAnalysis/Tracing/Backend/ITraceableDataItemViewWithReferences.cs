/*
 * Extends a traceable item view with reference descriptors and a settable array of references.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
    public interface ITraceableDataItemViewWithReferences : ITraceableDataItemView
    {
        TraceableDataItemReferenceDescriptor[] ReferenceDescriptors { get; }

        TraceableDataItemReference[] References { get; set; }
    }
}

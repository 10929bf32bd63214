/*
 * Contract for a traceable item: its name, unique ID, type, size and flags, the reason it is
 * untraceable, children returned by LoadChildren, selectable views, a schema node built from
 * references, and a source location.
 */
using System;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
    public interface ITraceableDataItem
    {
        string Name { get; }
        string UniqueID { get; }
        string ReasonIfUntraceable { get; }
        TraceFlags Flags { get; }
        DataSize Size { get; }
        string TypeName { get; }
        ITraceableDataItem[] LoadChildren();

        ITraceableDataItemView[] Views { get; }
        ITraceableDataItemView SelectedView { get; set; }

        ITracedValue GetTraceSchemaNode(SchemaReferences references);
        string ViewPersistenceKey { get; }
        SourceLine SourceLocation { get; }
    }
}

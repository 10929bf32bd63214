/*
 * Read-only view of one traced value: its name, unique id, type, details, children, source
 * location, display view and string value.
 */
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;

public interface ITracedValue
{
    string Name { get; }

    string UniqueID { get; }

    string TypeName { get; }

    TraceDetails Details { get; }

    TraceOperand Children { get; }

    SourceLocation Location { get; }

    ITracedDataValueView ValueView { get; }

    string Value { get; }
}

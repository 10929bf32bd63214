/*
 * Supplies a tracepoint at a persistent location, with its source line and label, and builds a
 * tracepoint node for it.
 */
using VisualGDBExtensibility;
using ZalmeZa.FileFormats.TraceFiles;

public interface ITracepointProvider
{
    SourceLine Context { get; }
    string Label { get; }

    PersistentTracepointLocation Tracepoint { get; }

    TracepointNode Build();
}

/*
 * Turns a trace event's raw data into recorded-variable nodes, laid out by its tracepoint's
 * schema.
 */
using System;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting;
using ZalmeZa.FileFormats.TraceFiles;

public static class TraceEventFormatter
{
    public static RecordedVariableNode[] FormatRecordedVariables(this ITraceEvent traceEvent, ReadSettings settings, VariableReader variableReader, IMemoryReader memoryReader, SymbolResolver symbolResolver)

    {
        // Throws unless the tracepoint carries a TraceSchema; a null schema or another schema type
        // both fail.
        var sch = traceEvent.Tracepoint.Schema as TraceSchema ?? throw new Exception("Missing tracepoint program");
        var builder = new CodeLayoutGraph(settings);
        return builder.BuildList(sch.Variables, traceEvent.Data, variableReader, memoryReader, traceEvent.SerialNumber, symbolResolver, traceEvent.Tracepoint.Postprocessors);
    }
}

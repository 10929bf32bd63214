using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
    /// <summary>
    /// Restores the values of a trace schema from a memory dump of it (MemoryDumpSerializer's
    /// output) rather than from the data its trace programs recorded; like the restore of recorded
    /// data it reads the dump alone (the variable reader adds nothing to it).
    /// </summary>
    public class DirectTracer
    {
        readonly VariableReader _Variables;
        readonly IMemoryReader _Annotator;

        public DirectTracer(VariableReader variables, IMemoryReader annotator)
        {
            _Variables = variables;
            _Annotator = annotator;
        }

        public RecordedVariableNode[] SynchronizeState(DumpNode[] nodes, byte[] dump)
        {
            return new TraceDataDecoder(dump, false, -1, _Annotator).Decode(nodes);
        }
    }
}

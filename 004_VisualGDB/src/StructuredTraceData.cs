using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting;

/// <summary>
/// The recorded variables of one trace event, as a tree of value nodes.
/// </summary>
public class StructuredTraceData
{
	public readonly RecordedVariableNode[] Nodes;

	public StructuredTraceData(RecordedVariableNode[] nodes)
	{
		Nodes = nodes;
	}

	public static StructuredTraceData Wrap(RecordedVariableNode[] nodes)
	{
		return new StructuredTraceData(nodes);
	}
}

using System.Collections.Generic;
using MeldeTia.Tools;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting;

/// <summary>
/// The trace programs of a trace schema and the values restored from what they recorded.
/// </summary>
public partial class CodeLayoutGraph
{
	readonly ReadSettings _Settings;

	public CodeLayoutGraph(ReadSettings settings)
	{
		_Settings = settings;
	}

	/// <summary>
	/// One block a schema node: opened at the node's address (a constant address, the target of a
	/// pointer, an offset from the parent's address or, for an array, each element), reading the
	/// node's data, then its children's blocks. varMap gives where each node's block starts.
	/// </summary>
	public ChainNode[] BuildTracePrograms(DumpNode[] nodes, out Dictionary<DumpNode, int> varMap)
	{
		var program = new List<ChainNode>();
		varMap = new Dictionary<DumpNode, int>();
		foreach (var node in nodes.EnsureNotNull())
			Emit(node, program, varMap);
		return program.ToArray();
	}

	void Emit(DumpNode node, List<ChainNode> program, Dictionary<DumpNode, int> varMap)
	{
		varMap[node] = program.Count;
		var layout = node.Descriptor?.Layout;
		var disposition = node.Descriptor?.Disposition;
		int dataSize = layout is DataLayout.FixedSizeLayout fixedSize ? fixedSize.Size : 1;

		if (disposition is TraceOperand.ArrayOperand array)
		{
			// The walker cannot repeat a block no times; an empty array records nothing.
			if (array.Count == 0)
				return;
			program.Add(new ChainNode.RepeatNode(array.Stride, 0, (int)array.Count));
		}
		else if (disposition is TraceOperand.OffsetOperand offset)
			program.Add(new ChainNode.RepeatNode(0, (uint)offset.Offset, 1));
		else if (disposition is TraceOperand.ConstantOperand || disposition is TraceOperand.PointerOperand)
			program.Add(((ValueOperand)disposition).Compile(0, new TraceContext(0, dataSize)));
		else if (disposition == null)
			program.Add(new ChainNode.RepeatNode(0, 0, 1));
		else
			throw new System.NotSupportedException("A trace schema node cannot be read through " + disposition);

		if (layout is DataLayout.FixedSizeLayout data)
			program.Add(new ChainNode.CopyNode((uint)data.Size));
		else if (layout is DataLayout.NullTerminatedLayout str)
			program.Add(new ChainNode.StringNode(0, str.MaxLength));

		foreach (var child in node.Children.EnsureNotNull())
			Emit(child, program, varMap);
		program.Add(new ChainNode.EndNode());
	}

	/// <summary>
	/// The values of the schema's nodes from the data its trace programs recorded (FlatWalker's
	/// output), each formatted by its node's view for event eventNumber. Only the recorded data is
	/// read: variables, symbols and postprocessors add nothing to the values restored here.
	/// </summary>
	public RecordedVariableNode[] RestoreTracedValues(DumpNode[] nodes, byte[] data, VariableReader variables, IMemoryReader annotator, int eventNumber, SymbolResolver symbols, Postprocessor[] postprocessors)
	{
		return new TraceDataDecoder(data, true, eventNumber, annotator).Decode(nodes);
	}
}

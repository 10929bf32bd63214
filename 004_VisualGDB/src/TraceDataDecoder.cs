using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting;

/// <summary>
/// Turns the recorded bytes of a trace schema back into values: each node's data (its layout's
/// bytes) then its children's, an array node once per element, in schema order. The flattened
/// trace (FlatWalker) puts a byte before a pointer's target saying whether it was readable; the
/// memory dump (MemoryDumpSerializer) has none.
/// </summary>
internal class TraceDataDecoder
{
	readonly byte[] _Data;
	readonly bool _PointerFlags;
	readonly int _EventNumber;
	readonly IMemoryReader _Annotator;
	int _Position;

	public TraceDataDecoder(byte[] data, bool pointerFlags, int eventNumber, IMemoryReader annotator)
	{
		_Data = data ?? new byte[0];
		_PointerFlags = pointerFlags;
		_EventNumber = eventNumber;
		_Annotator = annotator;
	}

	/// <summary>
	/// Data left over after the last node means that it was not recorded with this schema.
	/// </summary>
	public RecordedVariableNode[] Decode(DumpNode[] nodes)
	{
		var result = nodes.EnsureNotNull().Select(DecodeNode).ToArray();
		if (_Position != _Data.Length)
			throw new Exception(string.Format("The trace data does not match its schema: {0} of {1} bytes used", _Position, _Data.Length));
		return result;
	}

	RecordedVariableNode DecodeNode(DumpNode node)
	{
		var disposition = node.Descriptor?.Disposition;
		if (disposition is TraceOperand.ArrayOperand array)
		{
			var elements = new RecordedVariableNode[array.Count];
			for (int i = 0; i < elements.Length; i++)
				elements[i] = DecodeData(node, "[" + i + "]");
			return new RecordedVariableNode(node.Name, node.Node?.TypeName, null, null, elements);
		}

		if (_PointerFlags && disposition is TraceOperand.PointerOperand && ReadByte() == 0)
			return new RecordedVariableNode(node.Name, node.Node?.TypeName, null, "<unreadable>", null);

		return DecodeData(node, node.Name);
	}

	RecordedVariableNode DecodeData(DumpNode node, string name)
	{
		byte[] raw = null;
		var layout = node.Descriptor?.Layout;
		if (layout is DataLayout.FixedSizeLayout fixedSize)
			raw = Take(fixedSize.Size);
		else if (layout is DataLayout.NullTerminatedLayout)
		{
			int end = Array.IndexOf(_Data, (byte)0, _Position);
			if (end < 0)
				throw new Exception("Unterminated string in the trace data");
			raw = Take(end + 1 - _Position);
		}

		string text = null;
		if (raw != null)
			text = node.Node?.ValueView?.FormatValue(new TracedData(raw, 0), _EventNumber, _Annotator) ?? BitConverter.ToString(raw);

		var children = node.Children.EnsureNotNull().Select(DecodeNode).ToArray();
		return new RecordedVariableNode(name, node.Node?.TypeName, raw, text, children);
	}

	byte ReadByte() => Take(1)[0];

	byte[] Take(int count)
	{
		if (count > _Data.Length - _Position)
			throw new Exception("The trace data ends before its schema does");
		var result = new byte[count];
		Array.Copy(_Data, _Position, result, 0, count);
		_Position += count;
		return result;
	}
}

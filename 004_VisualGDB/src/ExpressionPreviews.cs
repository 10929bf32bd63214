using System;
using System.Collections.Generic;
using VisualGDBExpressions;
using ZalmeZa.Debugging;

/// <summary>
/// The ways to look at one value in detail that the watch cells offer: the whole string where the
/// value has one, the memory that a pointer points to. The first is the default (a plain click on
/// the cell); all of them are listed in the cell's drop-down.
/// </summary>
public class ExpressionPreviews
{
	public readonly global::DebuggerValueNode Value;
	public DebuggerValueNode[] AllPreviews { get; }
	public DebuggerValueNode DefaultPreview => AllPreviews.Length > 0 ? AllPreviews[0] : null;

	public ExpressionPreviews(global::DebuggerValueNode value)
	{
		Value = value;
		var previews = new List<DebuggerValueNode>();
		var expression = value.Expression;
		if (expression.HasRawStringValue)
			previews.Add(new DebuggerValueNode("Text", new StringDetail(value)));
		if (expression.IsPointer && expression.Value is ExpressionValue.Integral pointer)
			previews.Add(new DebuggerValueNode("Memory", new MemoryDetail(value, pointer.Value, 0)));
		AllPreviews = previews.ToArray();
	}

	/// <summary>
	/// One preview: its label in the drop-down and the detail that its viewer shows.
	/// </summary>
	public class DebuggerValueNode
	{
		public readonly string Label;
		public readonly ExpressionDetail Detail;

		public DebuggerValueNode(string label, ExpressionDetail detail)
		{
			Label = label;
			Detail = detail;
		}

		/// <summary>
		/// The menu item that hands this preview to the handler.
		/// </summary>
		public ITreeNode2 Command(Action<DebuggerValueNode> handler) => new PreviewCommand(this, handler);

		public override string ToString() => Label;

		class PreviewCommand : ITreeNode2
		{
			readonly DebuggerValueNode _Preview;
			readonly Action<DebuggerValueNode> _Handler;

			public PreviewCommand(DebuggerValueNode preview, Action<DebuggerValueNode> handler)
			{
				_Preview = preview;
				_Handler = handler;
			}

			public string Label => _Preview.Label;
			public object Tag => null;
			public ITreeNode2[] Children => null;
			public void Activate() => _Handler(_Preview);
		}
	}

	class StringDetail : IStringExpressionDetail
	{
		public global::DebuggerValueNode Preview { get; }
		public StringDetail(global::DebuggerValueNode preview) => Preview = preview;
	}

	class MemoryDetail : IMemoryExpressionDetail
	{
		public global::DebuggerValueNode Preview { get; }
		public ulong Address { get; }
		/// <summary>
		/// 0 when the size of what the pointer points to is not known.
		/// </summary>
		public int Size { get; }

		public MemoryDetail(global::DebuggerValueNode preview, ulong address, int size)
		{
			Preview = preview;
			Address = address;
			Size = size;
		}
	}
}

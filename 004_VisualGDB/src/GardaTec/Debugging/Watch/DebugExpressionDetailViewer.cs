using System.Windows;
using System.Windows.Controls;
using GardaTec.Debugging.ToolWindows;
using GardaTec.Debugging.Watch.Details;
using ZalmeZa.Debugging;

namespace GardaTec.Debugging.Watch
{
	/// <summary>
	/// Shows one value in detail: the viewer of its default preview (the string viewer for text,
	/// the memory viewer for what a pointer points to, the graph viewer for a plot), or the
	/// value's text where it has none.
	/// </summary>
	public class DebugExpressionDetailViewer : ContentControl
	{
		public DebugExpressionDetailViewer(DebuggerValueNode node, ExpressionContext context)
		{
			var preview = new ExpressionPreviews(node).DefaultPreview;
			Content = (object)CreateViewer(preview?.Detail, context) ?? node.ToString();
		}

		static FrameworkElement CreateViewer(ExpressionDetail detail, ExpressionContext context)
		{
			switch (detail)
			{
				case IStringExpressionDetail text:
					return new StringDetailViewer { Detail = text };
				case IMemoryExpressionDetail memory:
					return new MemoryDetailViewer { Detail = memory, MemoryController = new DebugMemoryEditingController(context.Debugger) };
				case IPlottableExpressionDetail plot:
					return new GraphDetailViewer { Detail = plot };
				default:
					return null;
			}
		}
	}
}

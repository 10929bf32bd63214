using System;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Services;

namespace GardaTec.Debugging.Watch
{
	/// <summary>
	/// The context menu of a row of an expression view: copying the row's value or expression and,
	/// where a handler for them is given, the value's detail previews.
	/// </summary>
	public class DebugExpressionContextMenuController
	{
		readonly ExpressionContext _Context;

		public DebugExpressionContextMenuController(ExpressionContext context)
		{
			_Context = context;
		}

		public void RebuildContextMenu(ContextMenu menu, DebugExpressionNode node, PortableGUIService service, Action<ExpressionPreviews.DebuggerValueNode> showDetail)
		{
			if (menu == null)
				return;
			menu.Items.Clear();
			if (node == null)
				return;

			AddItem(menu, "Copy Value", node.ValueText != null, () => PortableClipboardAccessor.TrySetText(menu, node.ValueText));
			AddItem(menu, "Copy Expression", true, () => PortableClipboardAccessor.TrySetText(menu, node.Expression?.TryGetFullName() ?? node.Name));
			if (showDetail != null && node.Previews != null && service != null)
				service.PopulateContextMenu(menu, node.Previews.AllPreviews, p => p.Command(showDetail), false);
		}

		static void AddItem(ContextMenu menu, string header, bool enabled, Action action)
		{
			var item = new MenuItem { Header = header, IsEnabled = enabled };
			item.Click += (s, e) => PortableGUIService.WrapExceptions(menu, action);
			menu.Items.Add(item);
		}
	}
}

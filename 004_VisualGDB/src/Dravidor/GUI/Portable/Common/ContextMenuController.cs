/*
 * Calls the given callback with the control's ContextMenu each time it is about to open.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.Common
{
	public class ContextMenuController
	{
		public static void Install(FrameworkElement control, Action<ContextMenu> rebuildCallback)
		{
			control.ContextMenuOpening += (s, e) => { rebuildCallback(control.ContextMenu); };
		}
	}
}

/*
 * Options for automatic focus: none, focus on load, or focus and select all on load.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.WPF.AttachedProperties
{
	public enum AutoFocusMode
	{
		None,
		FocusOnLoad,
		FocusAndSelectAllOnLoad,
	}
}

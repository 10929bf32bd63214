/*
 * Enumerates three selection scrolling options: None, Simple and CenterView.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.WPF.AttachedProperties
{
	public enum SelectionScrollingMode
	{
		None,
		Simple,
		CenterView,
	}
}

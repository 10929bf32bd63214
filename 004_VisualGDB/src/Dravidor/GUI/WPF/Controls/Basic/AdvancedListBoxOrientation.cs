/*
 * Layout choices for the advanced list box: vertical, horizontal or tabular.
 */
using System.Windows.Controls;

namespace Dravidor.GUI.WPF.Controls.Basic
{
	public enum AdvancedListBoxOrientation
	{
		Vertical,
		Horizontal,
		Tabular,
	}
}

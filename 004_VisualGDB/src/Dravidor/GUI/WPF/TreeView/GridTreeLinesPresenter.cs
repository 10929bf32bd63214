/*
 * WPF-side grid tree-lines presenter that adds only a settable DivertMouseClicks flag to the
 * portable base class.
 */
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.SmartTextEditors;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Dravidor.GUI.WPF.TreeView
{
	public class GridTreeLinesPresenter : Portable.Converters.LinearTreePresenterWithEvents.GridTreeLinesPresenter
	{
		public bool DivertMouseClicks { get; set; }
	}
}

/*
 * Stands in for a horizontal scroll bar tray that has no XAML layout. A bare AdvancedScrollBar,
 * created in the constructor, serves as both the bar and the control placed at the bottom edge,
 * and ShouldShow sets its visibility.
 */
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls
{
	public class DummyHorizontalScrollBarTray : IHorizontalScrollBarTray, IAdvancedEditorBar
	{
		public AdvancedScrollBar Bar { get; }
		public DummyHorizontalScrollBarTray() => Bar = new AdvancedScrollBar();
		public System.Windows.FrameworkElement Control => Bar;
		public PortableDirection Edge => PortableDirection.Bottom;
		public int Order => 0;
		public bool ShouldShow { set { Bar.SetVisibilityPortable(value); } }
	}
}

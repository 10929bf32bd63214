using System.Windows;
using System.Windows.Input;

namespace Dravidor.GUI.Portable.Abstractions
{
	/// <summary>
	/// A mouse event passed on by PortableAdvancedControl; Handled is the WPF event's own flag.
	/// </summary>
	public class PointerEventArgs
	{
		public readonly MouseEventArgs WPFEvent;

		public PointerEventArgs(MouseEventArgs e)
		{
			WPFEvent = e;
		}

		public object Source => WPFEvent.Source;

		public bool Handled
		{
			get => WPFEvent.Handled;
			set => WPFEvent.Handled = value;
		}

		public Point GetPosition(IInputElement relativeTo) => WPFEvent.GetPosition(relativeTo);
	}
}

/*
 * Exposes a WPF button press's click count and update kind; the casts succeed because the
 * constructor takes only MouseButtonEventArgs.
 */
using System.Windows.Input;

namespace Dravidor.GUI.Portable.Abstractions
{
	public class PointerPressedEventArgs : PointerEventArgs
	{
		public PointerPressedEventArgs(MouseButtonEventArgs e) : base(e)
		{
		}

		public int ClickCount => ((MouseButtonEventArgs)WPFEvent).ClickCount;

		public PointerUpdateKind GetPointerUpdateKind() => ((MouseButtonEventArgs)WPFEvent).GetPointerUpdateKind();
	}
}

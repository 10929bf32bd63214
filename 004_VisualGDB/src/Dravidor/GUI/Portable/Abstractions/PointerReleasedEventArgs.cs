/*
 * Gives release handlers the update kind of a WPF button event; the cast holds for the same
 * reason.
 */
using System.Windows.Input;

namespace Dravidor.GUI.Portable.Abstractions
{
	public class PointerReleasedEventArgs : PointerEventArgs
	{
		public PointerReleasedEventArgs(MouseButtonEventArgs e) : base(e)
		{
		}

		public PointerUpdateKind GetPointerUpdateKind() => ((MouseButtonEventArgs)WPFEvent).GetPointerUpdateKind();
	}
}

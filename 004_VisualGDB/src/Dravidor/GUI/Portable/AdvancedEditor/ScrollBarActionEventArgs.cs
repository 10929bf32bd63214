using System;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// Offered before the scroll bar takes a step; a handler that performs the step itself sets
	/// Handled, and the bar then leaves its value alone. Delta is the size of a wheel turn in wheel
	/// units (120 a notch), 0 for the other actions.
	/// </summary>
	public class ScrollBarActionEventArgs : EventArgs
	{
		public readonly ScrollBarActions Kind;
		public readonly int Delta;
		public bool Handled { get; set; }

		public ScrollBarActionEventArgs(ScrollBarActions kind, int delta)
		{
			Kind = kind;
			Delta = delta;
		}
	}
}

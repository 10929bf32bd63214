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

		/// <summary>
		/// The action as a number of lines to move (negative: toward the start), at most
		/// maxLines either way: a small step is one line, a page maxLines, a wheel notch (120)
		/// three lines.
		/// </summary>
		public int TakeLines(int maxLines)
		{
			int lines;
			switch (Kind)
			{
				case ScrollBarActions.SmallMinus: lines = -1; break;
				case ScrollBarActions.SmallPlus: lines = 1; break;
				case ScrollBarActions.ViewportMinus: lines = -maxLines; break;
				case ScrollBarActions.ViewportPlus: lines = maxLines; break;
				case ScrollBarActions.WheelMinus: lines = -System.Math.Max(1, Delta / 40); break;
				case ScrollBarActions.WheelPlus: lines = System.Math.Max(1, Delta / 40); break;
				default: lines = 0; break;
			}
			return System.Math.Max(-maxLines, System.Math.Min(maxLines, lines));
		}
	}
}

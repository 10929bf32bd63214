/*
 * Carries the bar's new value to AdvancedScrollBarScrolled handlers after a user scroll or wheel
 * step.
 */
using System;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	public class AdvancedScrollBarScrolledEventArgs : EventArgs
	{
		public readonly double NewValue;

		public AdvancedScrollBarScrolledEventArgs(double newValue)
		{
			NewValue = newValue;
		}
	}
}

using System.Windows;
using System.Windows.Input;

namespace Dravidor.GUI.Portable.Abstractions
{
	public class PointerWheelEventArgs : PointerEventArgs
	{
		public PointerWheelEventArgs(MouseWheelEventArgs e) : base(e)
		{
		}

		/// <summary>
		/// Wheel movement in notches: one notch (120 WPF units) away from the user is (0, 1).
		/// </summary>
		public Vector Delta => new Vector(0, ((MouseWheelEventArgs)WPFEvent).Delta / (double)Mouse.MouseWheelDeltaForOneLine);
	}
}

/*
 * Marks whether a window operation is a show or a close.
 */
using System.Windows;

namespace Dravidor.GUI.WPF
{
	public enum WindowOperation
	{
		WindowShown,
		WindowClosed,
	}
}

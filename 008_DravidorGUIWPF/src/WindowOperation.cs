/*
 * Names the window events reported: a window being shown or closed.
 */
namespace Dravidor.GUI.WPF
{
	public enum WindowOperation
	{
		WindowShown,
		WindowClosed,
	}
}

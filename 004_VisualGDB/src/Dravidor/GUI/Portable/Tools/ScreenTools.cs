using System.Windows;
using System.Windows.Interop;

namespace Dravidor.GUI.Portable.Tools
{
	public static class ScreenTools
	{
		/// <summary>
		/// The working area, in screen pixels, of the monitor that shows the window containing the
		/// element; null when the element is in no window that has a handle yet.
		/// </summary>
		public static Rect? GetScreenRectFromContainingWindow(this UIElement element)
		{
			var window = element == null ? null : Window.GetWindow(element);
			if (window == null)
				return null;
			var handle = new WindowInteropHelper(window).Handle;
			if (handle == System.IntPtr.Zero)
				return null;
			var area = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
			return new Rect(area.Left, area.Top, area.Width, area.Height);
		}
	}
}

using System;
using System.Windows.Forms;

public static partial class AppHost
{
	class MainWindowOwner : IWin32Window
	{
		public IntPtr Handle { get; set; }
	}

	/// <summary>
	/// The main window of the program (the IDE's in the IDE), which the windows of a vendor tool's
	/// task belong to; null without one.
	/// </summary>
	public static IWin32Window MainWindow
	{
		get
		{
			var window = System.Windows.Application.Current?.MainWindow;
			return window == null ? null : new MainWindowOwner { Handle = new System.Windows.Interop.WindowInteropHelper(window).Handle };
		}
	}
}

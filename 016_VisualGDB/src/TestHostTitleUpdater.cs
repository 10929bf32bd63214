/*
 * Every 100 ms on the UI thread, sets the Visual Studio main window title to a fixed text. In
 * design mode, once the active package instance is initialized, it also hides the GDB session tool
 * window if it is visible. Tick failures are swallowed so the timer keeps running.
 */
using System;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using VisualGDB.VSPackage;
using System.Runtime.CompilerServices;

class TestHostTitleUpdater : IDisposable
{
	Timer timer;
	private readonly VisualGDBPackageCommon package;

	[DllImport("user32.dll")]
	static extern int SetWindowText(IntPtr hWnd, string text);

	public TestHostTitleUpdater(VisualGDBPackageCommon package)
	{
		this.package = package;
		timer = new Timer();
		timer.Interval = 100;
		timer.Tick += SafeTimer_Tick;
		timer.Enabled = true;
	}
	public void Dispose()
	{
		if (timer != null)
		{
			timer.Dispose();
			timer = null;
		}
	}
	void SafeTimer_Tick(object sender, EventArgs e)
	{
		try
		{
			timer_Tick(sender, e);
		}
		catch { }
	}
	void timer_Tick(object sender, EventArgs e)
	{
		var dte = package.DTE;
		if (dte == null)
			return;

		var mainWindow = dte.MainWindow;
		var version = dte.Version;
		// Takes the major version before the first dot, so "16.0" gives 16. Version 10 and later
		// set the title on the WPF window reached through private members by reflection; earlier
		// versions set it through the native window handle.
		var dotPos = version.IndexOf('.');
		if (dotPos != -1)
			version = version.Substring(0, dotPos);
		if (int.Parse(version) >= 10)
		{
			object impl = mainWindow.GetType().GetField("_impl", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(mainWindow);
			object wnd = impl.GetType().GetProperty("Window", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(impl, new object[] { });
			wnd.GetType().GetProperty("Title").SetValue(wnd, "Microsoft Visual Studio - Dravidor Test Host", null);
		}
		else
			SetWindowText(mainWindow.HWnd, "Microsoft Visual Studio - Dravidor Test Host");

		if (dte.Debugger.CurrentMode == EnvDTE.dbgDebugMode.dbgDesignMode)
		{
			if (VisualGDBPackageCommon.ProvideActiveInstance(true)?.Initialized == true)
			{
				// Tool windows are looked up by their type GUID wrapped in braces.
				var window = dte.Windows.Item("{" + typeof(GDBSessionToolWindow).GUID.ToString() + "}");
				if (window != null && window.Visible)
					window.Visible = false;
			}
		}
	}
}

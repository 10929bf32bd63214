/*
 * Every 100 ms on the creating thread, sets the main window title to a fixed test-host caption and
 * hides the GDB session tool window while the debugger is in design mode. For a major version
 * below 10 it sets the caption through the window handle. Otherwise it reaches the title through
 * non-public members by reflection. All exceptions are swallowed, so the timer keeps ticking.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using EnvDTE;
using VisualGDB.VSPackage;

internal class TestHostTitleUpdater : IDisposable
{
	System.Windows.Forms.Timer _timer;
	readonly VisualGDBPackageCommon _package;

	[DllImport("user32.dll", EntryPoint = "SetWindowText")]
	static extern int SetWindowText(IntPtr hWnd, string text);

	public TestHostTitleUpdater(VisualGDBPackageCommon package)
	{
		_package = package;
		_timer = new System.Windows.Forms.Timer();
		_timer.Interval = 100;
		_timer.Tick += OnTimerTick;
		_timer.Enabled = true;
	}

	public void Dispose()
	{
		if (_timer != null)
		{
			_timer.Dispose();
			_timer = null;
		}
	}

	void OnTimerTick(object sender, EventArgs e)
	{
		try
		{
			var dte = _package.DTE;
			if (dte == null)
				return;

			var mainWindow = dte.MainWindow;
			var versionString = dte.Version;
			// Example: "17.0" is cut to "17" and parsed as 17; a string without a dot is parsed
			// whole.
			var firstDotPos = versionString.IndexOf('.');
			if (firstDotPos != -1)
				versionString = versionString.Substring(0, firstDotPos);

			var majorVersion = int.Parse(versionString);

			if(majorVersion < 10)
				SetWindowText(new IntPtr(mainWindow.HWnd), "Microsoft Visual Studio - Dravidor Test Host");
			else
			{
				// Reads the non-public _impl field, its non-public Window property, and then sets
				// Title. A missing member throws, and the catch below skips the tool-window step
				// for that tick.
				var impl = mainWindow.GetType().GetField("_impl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mainWindow);
				var window = impl.GetType().GetProperty("Window", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(impl, new object[0]);
				window.GetType().GetProperty("Title").SetValue(window, "Microsoft Visual Studio - Dravidor Test Host", new object[0]);
			}

			if (dte.Debugger.CurrentMode == dbgDebugMode.dbgDesignMode)
			{
				// The session window is hidden only once an active package instance reports it is
				// initialized.
				if (VisualGDBPackageCommon.ProvideActiveInstance(true, null)?.Initialized == true)
				{
					var toolWindow = dte.Windows.Item("{" + typeof(GDBSessionToolWindow).GUID.ToString() + "}");
					if (toolWindow != null && toolWindow.Visible)
						toolWindow.Visible = false;
				}
			}
		}
		catch
		{
		}
	}
}

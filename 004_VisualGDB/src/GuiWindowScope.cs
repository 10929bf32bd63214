using System;
using System.Windows;

/// <summary>
/// Runs a window of the command-line program (/pkgmgr, /about, /qemu, ...): for its lifetime a
/// GUI host is the action runner, and a WPF application and a GUI service exist for the windows
/// to run in.
/// </summary>
internal sealed class GuiWindowScope : IDisposable
{
	readonly GuiServiceHost _Host;

	public GuiWindowScope(GuiServiceHost host)
	{
		_Host = host;
		if (Application.Current == null)
			new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
		if (AppHost.GUIService == null)
			new Dravidor.GUI.WPF.GUIService("VisualGDB", typeof(GuiWindowScope).Assembly, null);
	}

	/// <summary>
	/// Shows the window and returns when the user has closed it.
	/// </summary>
	public void ShowWindow(Window window)
	{
		window.ShowDialog();
	}

	public void Dispose()
	{
		_Host.Dispose();
	}
}

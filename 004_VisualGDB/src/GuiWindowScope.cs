using System;
using System.Windows;

/// <summary>
/// Runs a window of the command-line program (/pkgmgr, /about, /qemu, ...): for its lifetime a
/// GUI host is the action runner, and a WPF application exists for the windows to run in.
/// </summary>
internal sealed class GuiWindowScope : IDisposable
{
	readonly GuiServiceHost _Host;

	public GuiWindowScope(GuiServiceHost host)
	{
		_Host = host;
		if (Application.Current == null)
			new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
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

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

/// <summary>
/// An X display for tests that make Windows Forms controls (Mono draws them through X): the
/// display that the environment names, or an Xvfb server started for the tests. Available is
/// false where neither is there.
/// </summary>
public class XDisplayFixture : IDisposable
{
	readonly Process _Server;

	public bool Available { get; }

	public XDisplayFixture()
	{
		if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) || Environment.OSVersion.Platform != PlatformID.Unix)
		{
			Available = true;
			return;
		}
		if (!File.Exists("/usr/bin/Xvfb"))
			return;

		int display = 90 + Process.GetCurrentProcess().Id % 100;
		// a killed server leaves its lock and socket behind: take a number no server holds
		while (File.Exists("/tmp/.X" + display + "-lock") || File.Exists("/tmp/.X11-unix/X" + display))
			display++;
		_Server = Process.Start(new ProcessStartInfo("/usr/bin/Xvfb", ":" + display + " -nolisten tcp") { UseShellExecute = false, RedirectStandardError = true });
		_Server.ErrorDataReceived += (s, e) => { };
		_Server.BeginErrorReadLine();
		for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + display); i++)
			Thread.Sleep(50);
		Environment.SetEnvironmentVariable("DISPLAY", ":" + display);
		Available = File.Exists("/tmp/.X11-unix/X" + display);
	}

	public void Dispose()
	{
		if (_Server != null && !_Server.HasExited)
			_Server.Kill();
	}
}

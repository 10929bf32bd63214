using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

/// <summary>
/// An X display for tests that make Windows Forms controls (Mono draws them through X): the
/// display that the environment names, or an Xvfb server started for the tests. Available is
/// false where neither is there. Mono's Windows Forms stays connected to the first display it
/// used, so one server serves every test class and ends with the test process.
/// </summary>
public class XDisplayFixture : IDisposable
{
	static readonly object _Lock = new object();
	static bool? _Available;

	public bool Available { get; }

	public XDisplayFixture()
	{
		lock (_Lock)
		{
			if (_Available == null)
				_Available = Start();
			Available = _Available.Value;
		}
	}

	static bool Start()
	{
		if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) || Environment.OSVersion.Platform != PlatformID.Unix)
			return true;
		if (!File.Exists("/usr/bin/Xvfb"))
			return false;

		int display = 90 + Process.GetCurrentProcess().Id % 100;
		// a killed server leaves its lock and socket behind: take a number no server holds
		while (File.Exists("/tmp/.X" + display + "-lock") || File.Exists("/tmp/.X11-unix/X" + display))
			display++;
		var server = Process.Start(new ProcessStartInfo("/usr/bin/Xvfb", ":" + display + " -nolisten tcp") { UseShellExecute = false, RedirectStandardError = true });
		server.ErrorDataReceived += (s, e) => { };
		server.BeginErrorReadLine();
		AppDomain.CurrentDomain.ProcessExit += (s, e) =>
		{
			if (!server.HasExited)
				server.Kill();
		};
		for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + display); i++)
			Thread.Sleep(50);
		Environment.SetEnvironmentVariable("DISPLAY", ":" + display);
		return File.Exists("/tmp/.X11-unix/X" + display);
	}

	public void Dispose()
	{
	}
}

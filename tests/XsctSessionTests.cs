/*
 * Each test instance builds a Vitis installation in its own temporary folder, which Dispose
 * deletes. Its bin/xsct.bat is a shell script that runs tclsh on xsct.tcl. The test checks that
 * the compiler is found by a target name in any case, that GetAppList returns the workspace's apps
 * in sorted order, and that a failed build throws VitisException carrying its output. It also
 * checks that the commands sent are reported through XSCTLineReceived.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using VisualGDB;
using Xunit;

/// <summary>
/// The XSCT session of a Vitis project: a Vitis installation folder made here, whose xsct is a
/// Tcl shell (tclsh) that knows the workspace and app commands this test needs; the session is
/// started as the project starts it (VitisToolchain.StartXsct) and opens the workspace folder.
/// </summary>
[Collection("AppHost")]
public class XsctSessionTests : IDisposable
{
	readonly string _Dir = Path.Combine(Path.GetTempPath(), "xsct-" + Guid.NewGuid().ToString("N"));

	class Sink : ILineSink
	{
		public void WriteMessage(string line) { }
		public void OnFinished() { }
	}

	/// <summary>
	/// setws stores the workspace, and "app list" lists folders holding .prj in sorted order. "app
	/// build" prints one line, then raises a Tcl error. The read loop gathers lines until info
	/// complete reports a whole command, then runs it at global level under catch, so an error does
	/// not end the shell.
	/// </summary>
	const string FakeXsct = @"
proc setws {dir} { set ::ws $dir }
proc app {cmd args} {
	switch $cmd {
		list {
			set apps [lsort [glob -nocomplain -tails -directory $::ws */.prj]]
			if {[llength $apps] == 0} { return ""No application exist"" }
			puts ""APP NAME        PLATFORM""
			puts ""==============  ==============""
			foreach a $apps { puts ""[file dirname $a]    zcu102"" }
		}
		build {
			puts ""Building [lindex $args 1]""
			error ""make: *** \[all\] Error 2""
		}
	}
}
set cmd """"
while {[gets stdin line] >= 0} {
	append cmd $line ""\n""
	if {[info complete $cmd]} { catch {uplevel #0 $cmd}; set cmd """" }
}
";

	void Write(string relativePath, string text)
	{
		var path = Path.Combine(_Dir, relativePath);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, text);
	}

	public void Dispose()
	{
		Directory.Delete(_Dir, true);
	}

	[Fact]
	public void StartedSessionListsWorkspaceAppsAndReportsFailedBuilds()
	{
		Write("Vitis/bin/xsct.tcl", FakeXsct);
		Write("Vitis/bin/xsct.bat", "#!/bin/sh\nexec tclsh \"$(dirname \"$0\")/xsct.tcl\"\n");
		Process.Start("chmod", "+x " + Path.Combine(_Dir, "Vitis/bin/xsct.bat")).WaitForExit();
		Write(Path.Combine("Vitis", @"gnuwin\bin\make.exe"), "");
		Write("Vitis/gnu/aarch64/lin/aarch64-none/bin/aarch64-none-elf-gcc.exe", "");
		Write("ws/hello/.prj", "");
		Write("ws/blink/.prj", "");
		Directory.CreateDirectory(Path.Combine(_Dir, "run"));

		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(new Sink(), new VisualGDBSettings());
		try
		{
			var toolchain = new VitisToolchain(Path.Combine(_Dir, "Vitis"));
			// The name is found among the compiler folders under gnu/aarch64/lin even though the
			// requested case differs.
			Assert.Equal("aarch64-none-elf", toolchain.FindToolchain("AARCH64-NONE-ELF").Name);

			using (var session = toolchain.StartXsct(Path.Combine(_Dir, "run"), Path.Combine(_Dir, "ws")))
			{
				var received = new List<string>();
				session.XSCTLineReceived += (type, direction, line, isInternal, time) => { lock (received) received.Add(direction + " " + line); };

				// lsort orders the folders, so blink comes before hello whatever order the
				// directories were created in.
				Assert.Equal(new[] { "blink", "hello" }, session.GetAppList(null));

				var ex = Assert.Throws<VitisException>(() => session.BuildApp("hello", null));
				// The Tcl escapes \[ and \] print plain brackets, so the error line arrives as
				// shown.
				Assert.Equal(new[] { "Building hello", "make: *** [all] Error 2" }, ex.Output);
				lock (received)
					Assert.Contains("Sent app build -name {hello}", received);
			}
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using VisualGDB.Backend.Subsystems;
using VisualGDB.TestEngine;

/// <summary>
/// The unit tests of a built test program (a .vgdbsettings/.vgdbcmake project or a
/// .vgdbtestcontainer): discovers them, runs the selected ones under the debugger and streams
/// their results (/runtests, /listtests, the IDE's test adapter).
/// </summary>
public abstract class TestContainer : IDisposable
{
	/// <summary>
	/// Decides whether a discovered test is run.
	/// </summary>
	public delegate bool FrameFilter(CallFrame test);

	/// <summary>
	/// The container for a project or test container file; customTarget names the built program
	/// where the project alone does not (a CMake target).
	/// </summary>
	public static TestContainer CreateForTestContainer(string file, BuildLogParser log, IDELevelProjectInfoForDebugging ideInfo, UnitTestTargetInfo customTarget)
	{
		if (!File.Exists(file))
			throw new FileNotFoundException("Test container not found: " + file, file);
		return ProjectTestContainer.Create(file, log, ideInfo, customTarget);
	}

	public abstract void SetLogCallback(Action<string> callback);

	/// <summary>
	/// The tests that the program holds.
	/// </summary>
	public abstract List<CallFrame> DiscoverTests();

	public abstract void SelectTestsForExecution(FrameFilter filter);

	/// <summary>
	/// Starts the program and returns the stream of test reports it sends.
	/// </summary>
	public abstract TestReportingProtocolReader.IBasicStream OpenStreamingPipe(BuildLogParser log);

	/// <summary>
	/// Collects the code coverage of the run, where the project asks for it.
	/// </summary>
	public abstract void BuildCoverageReport();

	public abstract void StopIfRunning();

	/// <summary>
	/// Saves the state of the running test session (where the tests stopped) to the file; false
	/// when there is no session to save.
	/// </summary>
	public abstract bool DumpRunningSessionToFile(string file);

	public abstract void Dispose();
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.TestEngine;
using VisualGDBProjectHelpers;
using static VisualGDB.TestEngine.TestSelectionModeBase;

/// <summary>
/// The tests of a project whose program runs on this machine under GDB (LocalDebugSubsystemSettings):
/// found in the program's symbols by the host test framework (HostTestFramework.xml), run in a
/// debug session of the project with the chosen tests on the command line, their reports read
/// from a pipe that the program finds in its environment. A test container may name integration
/// test sets instead: their tests drive the program under the debugger step by step
/// (EmbeddedTestRunner), from its stop at main.
/// </summary>
class ProjectTestContainer : TestContainer
{
	readonly DebugLaunchContext _Context;
	readonly ConnectionPool _Connections;
	readonly IDELevelProjectInfoForDebugging _IdeInfo;
	readonly TestFrameworkSettings _Framework;
	readonly string _TargetPath;
	readonly string[] _TestSetFiles;
	TestRunnerBase _Runner;
	Action<string> _LogCallback;
	FrameFilter _Filter;
	List<CallFrame> _Tests;
	string _CommandLine;
	bool _Started;

	ProjectTestContainer(VisualGDBProjectSettings2 settings, BuildLogParser log, IDELevelProjectInfoForDebugging ideInfo, UnitTestTargetInfo customTarget, string[] testSetFiles)
	{
		_IdeInfo = ideInfo;
		_TestSetFiles = testSetFiles;
		_Connections = new ConnectionPool(SshSettingsStore.Default);
		_Context = new DebugLaunchContext(settings, _Connections, new GDBSessionLaunchOptions(ideInfo), log, LaunchMode.Default, PathSegments.ContextKind.Default);

		var launch = (((ProjectContext4)_Context).Configuration.Debug as LocalDebugSubsystemSettings)?.LaunchGDBSettings as GDBLaunchParametersNewInstance;
		if (launch == null || ZalmeZa.Commands.RemoteHostSettings.IsValid(launch.RemoteHostOverride))
		{
			Dispose();
			throw new NotSupportedException("Cannot run the tests of " + settings.SavedFileName + ": only programs started by GDB on this machine are tested here; tests on embedded targets and other machines are not run from here");
		}

		var definition = KnownDataFiles.HostTestFramework.Value;
		_Framework = new TestFrameworkSettings
		{
			Definition = definition,
			Configuration = TestFrameworkSettings.CreateConfiguration(definition, Platform2.IsPrimaryPlatform ? ToolchainType.Windows : ToolchainType.Linux),
		};
		if (_Framework.Configuration == null)
		{
			Dispose();
			throw new Exception("The test framework " + definition.ID + " does not support this machine");
		}

		// The chosen target (of a project with several) is the program that the session runs.
		if (customTarget?.RawPath != null)
			_Context.BuildEnv.SetVariableValue("TargetPath", customTarget.RawPath);
		_TargetPath = _Context.BuildEnv.ExpandVariables(string.IsNullOrEmpty(launch.DebuggedProgram) ? "$(TargetPath)" : launch.DebuggedProgram);
	}

	/// <summary>
	/// A .vgdbtestcontainer names the project, its launch information and target; any other file
	/// is the project's settings file.
	/// </summary>
	internal static TestContainer Create(string file, BuildLogParser log, IDELevelProjectInfoForDebugging ideInfo, UnitTestTargetInfo customTarget)
	{
		string settingsFile = file;
		string[] testSets = null;
		if (file.EndsWith(".vgdbtestcontainer", StringComparison.InvariantCultureIgnoreCase))
		{
			var container = XmlTools.LoadObject<VisualGDBTestContainer>(file);
			// Test set files are named relative to the container.
			if (container.TestSetFiles != null && container.TestSetFiles.Length > 0)
				testSets = container.TestSetFiles.Select(f => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), f))).ToArray();
			settingsFile = container.SettingsFile;
			ideInfo = ideInfo ?? container.ExtendedInfo;
			customTarget = customTarget ?? container.Target;
		}

		return new ProjectTestContainer(VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(settingsFile)), log, ideInfo, customTarget, testSets);
	}

	public override void SetLogCallback(Action<string> callback)
	{
		_LogCallback = callback;
	}

	void Report(string line)
	{
		_LogCallback?.Invoke(line);
		_Context.ReportLine(line, ZalmeZa.Building.OutputLineType.Info);
	}

	/// <summary>
	/// The program's function symbols that the framework's TestSymbolRegex matches, in the order of
	/// their addresses. Tests are numbered from 1, so a program that reports a test by name alone
	/// sends the number 0.
	/// </summary>
	public override List<CallFrame> DiscoverTests()
	{
		if (_Tests != null)
			return _Tests;
		if (_TestSetFiles != null)
			return _Tests = DiscoverIntegrationTests();

		string rule = _Framework.Configuration.TestSymbolRegex;
		if (string.IsNullOrEmpty(rule))
			throw new Exception("The test framework " + _Framework.Definition.ID + " does not say how its tests are found");
		if (string.IsNullOrEmpty(_TargetPath) || !File.Exists(_TargetPath))
			throw new FileNotFoundException("The test program was not found: " + _TargetPath + ". Build the project or give its path with /targetpath:", _TargetPath);

		var regex = new Regex(rule);
		var result = new List<CallFrame>();
		foreach (var symbol in new ElfFile(_TargetPath).ReadSymbols().Where(s => s.Type == StepCode.ValueTwo && s.Name != null).OrderBy(s => s.Address))
		{
			var match = regex.Match(symbol.Name);
			if (!match.Success)
				continue;
			string name = match.Groups["name"].Success ? match.Groups["name"].Value : symbol.Name;
			string suite = match.Groups["suite"].Success ? match.Groups["suite"].Value : null;
			result.Add(new CallFrame
			{
				TestID = suite == null ? name : suite + "." + name,
				Name = name,
				SuiteName = suite,
				NumericID = (uint)result.Count + 1,
				ReferenceAddress = symbol.Address,
			});
		}

		// Where each test is defined: the first line of its code in the program's line table.
		using (var reader = new DwarfReader(_TargetPath))
		{
			var lines = reader.BuildSymbols(SymbolSource.ElfSymbols, FileFlags.Read, ResolverOptions.Default).UnitList.Symbols.SelectMany(u => u.LineProgram?.Lines ?? new LineInfoDecoder.LineEntry[0]).Where(l => l.HasFile && !l.HasFlag(LineInfoDecoder.LineEntryFlags.EndSequence)).ToLookup(l => l.Address);
			for (int i = 0; i < result.Count; i++)
			{
				var line = lines[result[i].ReferenceAddress.Value].FirstOrDefault();
				if (!line.HasFile)
					continue;
				var test = result[i];
				test.FilePath = line.File.FullPath;
				test.LineNumber = line.Line + 1;
				result[i] = test;
			}
		}

		Report(string.Format("Found {0} tests in {1}", result.Count, _TargetPath));
		return _Tests = result;
	}

	/// <summary>
	/// The tests of the test sets, each under its own name; a test set file that cannot be read
	/// fails the discovery.
	/// </summary>
	List<CallFrame> DiscoverIntegrationTests()
	{
		var result = new List<CallFrame>();
		foreach (var file in _TestSetFiles)
		{
			var set = XmlTools.LoadObject<VisualGDB.Backend.Embedded.IntegrationTests.VisualGDBTestSet>(file);
			foreach (var test in set.Tests ?? new VisualGDB.Backend.Embedded.IntegrationTests.VisualGDBTestSet.Test[0])
			{
				result.Add(new CallFrame
				{
					TestID = test.Name,
					Name = test.Name,
					SuiteName = Path.GetFileNameWithoutExtension(file),
					FilePath = file,
					NumericID = (uint)result.Count + 1,
					Test = test,
				});
			}
		}
		Report(string.Format("Found {0} tests in {1}", result.Count, string.Join(", ", _TestSetFiles)));
		return result;
	}

	public override void SelectTestsForExecution(FrameFilter filter)
	{
		_Filter = filter;
	}

	bool IsSelected(CallFrame test) => _Filter == null || _Filter(test);

	/// <summary>
	/// Opens the report pipe, passes the chosen tests and the pipe to the program through the
	/// project's launch settings, and runs it in a debug session.
	/// </summary>
	public override TestReportingProtocolReader.IBasicStream OpenStreamingPipe(BuildLogParser log)
	{
		if (_TestSetFiles != null)
			return RunIntegrationTests();

		var platform = _Framework.Configuration;
		var selection = platform.TestSelection as ArgumentBasedTestSelection;
		var channel = platform.TestReportChannel as TestReportChannelBase.PipeBasedTestChannelWithEnv;
		if (selection == null || channel == null)
			return RunTestSession();

		var tests = DiscoverTests().Where(IsSelected).ToArray();
		var launch = (GDBLaunchParametersNewInstance)((LocalDebugSubsystemSettings)((ProjectContext4)_Context).Configuration.Debug).LaunchGDBSettings;

		var replacer = new BuildLogSink();
		string perTest = string.Join(selection.PerTestArgumentSeparator ?? " ", tests.Select(t =>
		{
			replacer.SetVariableValue("TestID", selection.IDType == TestIDType.SecondaryID && t.SecondaryID != null ? t.SecondaryID : t.TestID);
			replacer.SetVariableValue("TestAddress", string.Format("0x{0:x}", t.ReferenceAddress));
			return replacer.ExpandVariables(selection.PerTestArgumentTemplate ?? "");
		}).ToArray());
		replacer.SetVariableValue("PerTestArguments", perTest);
		launch.ProgramArguments = replacer.ExpandVariables(selection.GlobalArgumentTemplate ?? "");

		string pipeName = "TestReportPipe_" + Guid.NewGuid().ToString("N");
		var stream = new LocalPipeReportStream(pipeName, channel.PipeTimestampVariableName);
		launch.ProgramEnvironment = (string.IsNullOrEmpty(launch.ProgramEnvironment) ? "" : launch.ProgramEnvironment + "|") + channel.EnvironmentVariableName + "=" + LocalPipePath(pipeName);

		_CommandLine = _TargetPath + " " + launch.ProgramArguments;
		Report("Running " + _CommandLine);
		try
		{
			_Context.q.ApplySettings(new DebugCustomizationSettings(), false);
			_Started = true;
			_Context.q.SetLogging(false);
		}
		catch
		{
			stream.Dispose();
			throw;
		}
		return stream;
	}

	/// <summary>
	/// The other ways of choosing the tests and reading their reports (hooks in the program,
	/// semihosting, sockets, the ESP-IDF report) are the debugger test session's: it adjusts the
	/// launch settings before GDB starts and sets its hooks once the program is loaded.
	/// </summary>
	TestReportingProtocolReader.IBasicStream RunTestSession()
	{
		var runner = new TestSession(_Context, _Framework, DiscoverTests(), false);
		_Runner = runner;
		if (_Filter != null)
			runner.FilterChanged += _Filter;
		runner.Execute();
		_Context.q.ApplySettings(new DebugCustomizationSettings(), false);
		_Started = true;
		var stream = runner.OpenStream();
		_CommandLine = _TargetPath;
		Report("Running " + _CommandLine);
		_Context.q.SetLogging(false);
		return stream;
	}

	/// <summary>
	/// Loads the program under GDB, lets the runner watch its stops, and starts it to its stop at
	/// main, from where the runner's thread drives the tests.
	/// </summary>
	TestReportingProtocolReader.IBasicStream RunIntegrationTests()
	{
		var tests = DiscoverTests();
		_Context.q.ApplySettings(new DebugCustomizationSettings(), false);
		_Started = true;
		var runner = new EmbeddedTestRunner(_Context, tests, false);
		_Runner = runner;
		if (_Filter != null)
			runner.FilterChanged += _Filter;
		runner.Execute();
		var stream = runner.OpenStream();
		if (_Context.q.Profile.Options.SetBreakpointByLocation("main") == null)
			throw new Exception("Cannot stop " + _TargetPath + " at main");
		_CommandLine = _TargetPath;
		Report("Running " + _CommandLine);
		_Context.q.SetLogging(false);
		return stream;
	}

	/// <summary>
	/// Where a program opens the pipe that LocalPipeReportStream serves: a named pipe on Windows,
	/// the Unix socket in the temporary folder that .NET pipes use elsewhere.
	/// </summary>
	static string LocalPipePath(string pipeName)
	{
		if (Platform2.IsPrimaryPlatform)
			return @"\\.\pipe\" + pipeName;
		return Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
	}

	/// <summary>
	/// Coverage is collected where the launch information asks for it; the tests run here are
	/// built without it.
	/// </summary>
	public override void BuildCoverageReport()
	{
		if (_IdeInfo?.CodeCoverage != null && _IdeInfo.CodeCoverage.Length > 0)
			_Context.ReportLine("Code coverage reports are not built for tests run on this machine", ZalmeZa.Building.OutputLineType.Warning);
	}

	public override void StopIfRunning()
	{
		_Runner?.Dispose();
		_Runner = null;
		if (_Started)
			_Context.Dispose();
		_Started = false;
	}

	/// <summary>
	/// Writes the command line of the running test program and the tests chosen for it.
	/// </summary>
	public override bool DumpRunningSessionToFile(string file)
	{
		if (!_Started)
			return false;
		File.WriteAllLines(file, new[] { _CommandLine }.Concat((_Tests ?? new List<CallFrame>()).Where(IsSelected).Select(t => t.TestID)));
		return true;
	}

	public override void Dispose()
	{
		_Runner?.Dispose();
		_Context.Dispose();
		_Connections.Dispose();
	}
}

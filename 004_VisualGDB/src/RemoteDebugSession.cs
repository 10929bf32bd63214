/*
 * Wraps remote debug settings and exposes them to the debugger. The constructor stores the
 * settings, and the other instance members read them to build a launch session, derive deployment
 * and coverage paths, and pick a deployed script directory. CreateLaunchSession checks the Linux
 * edition before it logs telemetry or creates a session. Process fills a property page list and
 * adds extra pages only when the dynamic-analysis edition is available. The static
 * ResolveSymbolFilePath builds candidate symbol file paths and checks them through the given
 * command runner.
 */
using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.Property_pages;
using VisualGDB.Common_GUI.WPF.Property_pages.Debug;
using VisualGDB.GUI.Portable.PropertyPages.Debugging;
using VisualGDBExpressions;
using VisualGDBProjectHelpers;

class RemoteDebugSession : LaunchGDBSessionBase, DebugSubsystemBase, INodeProcessor, IDisposable
{
	RemoteDebugSubsystemSettings _Settings;

	public void ApplySourceDirMapping(SourceDirMapping mapping)
	{
	}

	public RemoteDebugSession(ProjectContext4 context, RemoteDebugSubsystemSettings settings, ISubsystem subsystem, BuildSubsystemBase buildSubsystem) : base(settings)
	{
		_Settings = settings;
	}

	public IScriptParameters GetDeployedScriptSource(BuildEnvironment environment)
	{
		// Only Python launch parameters carry a deployed script directory, so any other parameter
		// type, or a missing directory, yields null.
		var pythonInfo = _Settings.LaunchGDBSettings as GDBLaunchParametersPython;
		if (pythonInfo?.DeployedScriptDirectory != null)
			return new ArgumentsOnlyScriptParameters(pythonInfo.DeployedScriptDirectory);

		return null;
	}

	public IDebugCustomizationService CreateLaunchSession(DebugLaunchContext context, GDBSessionLaunchOptions options)
	{
		// When the edition is missing, the error is shown and the method throws, so the telemetry
		// call and session creation below never run.
		if (!EditionChecker.IsAvailable(EditionChecker.Edition.Linux, false))
		{
			Dialogs2.ShowError("Your edition of VisualGDB does not support Linux projects.");
			throw new System.OperationCanceledException();
		}

		Telemetry.LogSuccess("dbgRemote");
		return new RemoteGdbSession(context, _Settings, options);
	}

	public void Dispose()
	{
	}

	public string RemoteDeploymentPath => _Settings.DeploymentTargetPath;
	/// <summary>
	/// Falls back to a CoverageReports folder under the project directory when there are no
	/// coverage settings or no directory is set.
	/// </summary>
	public string CoverageReportDirectory => _Settings.CodeCoverage?.CoverageReportDirectory ?? "$(ProjectDir)\\CoverageReports";

	public void Process(PropertyPageList res)
	{
		PropertyPageGuard.AddDebugPages(res);

		res.Add(new VisualGDB.GUI.Portable.PropertyPages.Debugging.RemoteDebugPropertyPage.Stub());

		if (EditionChecker.IsAvailable(EditionChecker.Edition.LinuxDynamicAnalysis, false))
		{
			res.Add(new LinuxDynamicAnalysisSettingsPage.Stub());
			res.Add(new CodeCoverageSettingsPage.Stub());
		}

		if (EditionChecker.IsAvailable(EditionChecker.Edition.LinuxDynamicAnalysis, false))
			res.Add(new DebugSymbolsPropertyPage.Stub());
	}

	public TemplateOptions CreateDebugInfoProvider(ProjectConfiguration configuration, ITemplateProvider templateProvider, BuildSettingsProvider settingsProvider, object context)
	{
		return null;
	}

	public static string ResolveSymbolFilePath(CommandRunner2 mgr, string outputExePath, ElfBase.ArchInfo arch, string buildID)
	{
		// The length check keeps Substring(2) non-empty.
		if (!string.IsNullOrEmpty(buildID) && buildID.Length > 2)
		{
			// For example, build ID "abcdef12" gives /usr/lib/debug/.build-id/ab/cdef12.debug, and
			// that path is returned only if the runner reports it exists.
			string path = $"/usr/lib/debug/.build-id/{buildID.Substring(0, 2) + "/" + buildID.Substring(2)}.debug";
			if (mgr.FileExists(path))
				return path;
		}

		// This path is built by appending to /usr/lib/debug the value PathUtil2.ParentDirectory
		// gives for the executable path, then the architecture's binary name.
		string path2 = $"/usr/lib/debug{PathUtil2.ParentDirectory(outputExePath)}/{arch.BinaryName}";
		mgr.FileExists(path2);
		return path2;
	}

	public static string GetSymbolCacheDirectory(bool unused)
	{
		// The result is a macro string containing $(TargetDir), not an expanded path.
		return "$(TargetDir)/GDBSymbolCache";
	}
}

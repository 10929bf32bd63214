/*
 * Implements a qmake build subsystem: QMakeBuildSubsystemBase, its build runner and a probe for
 * compiler flags. The output path joins the BinaryDir value from the flags file with the target
 * name from the makefile. The flags file is the configuration file beside the makefile, and the
 * result is cached. ProbeToolFlags uploads the makefile and a test .pro into a temporary directory
 * and runs qmake there. It then runs make on a wrapper that includes the generated Makefile and
 * echoes its flag variables. QMakeBuildRunner runs qmake then make, can pull generated headers
 * back over SSH, and cleans by deleting the BinaryDir directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BSPEngine;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.QMake;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Common_GUI.WPF.Property_pages.Build;
using VisualGDBExtensibility;

internal class QMakeBuildSubsystemBase : BuildSubsystemBase, INodeProcessor, IDisposable
{
	/// <summary>
	/// Appended by ToProFileName and ToLowerProFileName; being a public static field, a change
	/// affects both.
	/// </summary>
	public static string ProFileExtension = ".pro";
	protected QMakeBuildSubsystemSettings Settings;
	protected ProjectContext4 Context;
	protected ISubsystem Target;
	/// <summary>
	/// Filled on the first GetBuildOutputPath call and not reset afterwards, so later settings
	/// changes do not alter the returned path.
	/// </summary>
	private string buildOutput;
	public bool SupportsBuild
	{
		get
		{
			return true;
		}
	}
	public string MakeFileSourceDir
	{
		get
		{
			if (Settings.MakeFilePathRelativeToSourceDir == null)
				return "$(SourceDir)";
			// For "qt/app/app.pro" the separator at index 6 gives "$(SourceDir)/qt/app"; a bare
			// "app.pro" yields just "$(SourceDir)".
			int lastSeparator = Settings.MakeFilePathRelativeToSourceDir.LastIndexOfAny(new char[] { '\\', '/' });
			if (lastSeparator == -1)
				return "$(SourceDir)";
			return "$(SourceDir)/" + Settings.MakeFilePathRelativeToSourceDir.Substring(0, lastSeparator);
		}
	}
	public QMakeBuildSubsystemBase(ProjectContext4 vcProj, QMakeBuildSubsystemSettings settings, ISubsystem toolchainComputer)
	{
		Settings = settings;
		Context = vcProj;
		Target = toolchainComputer;
	}

	public void Dispose()
	{
	}

	public IBuildSubsystemSupport CreateBuildSteps(PathSegments caller)
	{
		return new QMakeBuildRunner(caller, Settings, this);
	}

	/// <summary>
	/// Example: "MyApp" becomes "myapp.pro"; null passes through as null.
	/// </summary>
	public static string ToLowerProFileName(string fileName)
	{
		if (fileName == null)
			return null;
		return fileName.ToLower() + ProFileExtension;
	}

	public static string ToProFileName(string configurationID)
	{
		if (configurationID == null)
			return null;
		return configurationID + ProFileExtension;
	}

	/// <summary>
	/// Reads the target name from the makefile, then BinaryDir from the flags file found next to
	/// it, throwing if any piece is missing. Example: BinaryDir " Debug " and target "app" give
	/// "Debug/app".
	/// </summary>
	public static string CombineBuildPaths(string makefile, string configurationName)
	{
		string target = ReadMakeFileDefinition(makefile);
		if (target == null)
			throw new Exception(string.Format("Missing {0} definition in {1}", ProjectVariableNames.TargetName, makefile));
		target = target.Trim();
		string flagsFile = QMakeCommandRunner.ResolveRelativePath(Path.GetDirectoryName(makefile), configurationName);
		if (!File.Exists(flagsFile))
			throw new Exception("Missing make flags file: " + flagsFile);
		string buildDir = ReadBuildFlags(flagsFile);
		if (buildDir == null)
			throw new Exception(string.Format("Missing {0} definition in {1}", ProjectVariableNames.BinaryDir, flagsFile));
		buildDir = buildDir.Trim();
		return string.Format("{0}/{1}", buildDir, target);
	}
	public string GetBuildOutputPath(ISubsystem computer, BuildEnvironment stubObject, VisualGDBProjectHelpers.SourceDirMapping mapping, IDELevelProjectInfoForBuilding additionalData)
	{
		// The makefile must exist locally, since File.Exists checks the resolved path on this
		// machine.
		if (buildOutput == null)
		{
			string makefile = QMakeCommandRunner.ResolvePath(computer.MainSourceDirectoryExpression, Settings.MakeFilePathRelativeToSourceDir, stubObject);
			if (!File.Exists(makefile))
				throw new Exception("Missing makefile: " + makefile);
			string output = "$(BuildDir)/" + CombineBuildPaths(makefile, Settings.MakeConfigurationName);
			buildOutput = output;
		}
		return buildOutput;
	}

	public void Process(PropertyPageList defaultPages)
	{
		defaultPages.Add(new QMakeBuildPropertyPage.Stub());
	}

	/// <summary>
	/// Never resolves a target: successful is always false and failureReason is left untouched.
	/// </summary>
	public void ResolveDebugTarget(BuildEnvironment stubObject, VisualGDBProjectHelpers.SourceDirMapping mapping, IDELevelProjectInfoForBuilding additionalData, ref string failureReason, out bool successful)
	{
		successful = false;
	}

	public void RegisterBuildDirectories(BuildDirectoryRegistry registry)
	{
		registry.Add("$(BuildDir)", false);
	}

	public void AddBuildSteps(BuildStepInfo callback, PathSegments giveUpHandler)
	{
	}

	public virtual ToolchainKey ToolchainKey
	{
		get
		{
			return Settings.ToolchainID;
		}
	}

	/// <summary>
	/// Returns GetValue's result as is; callers check it for null and trim it themselves.
	/// </summary>
	public static string ReadBuildFlags(string makefile)
	{
		Makefile parser = new Makefile(makefile, null);
		return parser.GetValue(ProjectVariableNames.BinaryDir, 0, -1);
	}

	public static string ReadMakeFileDefinition(string makefile)
	{
		Makefile parser = new Makefile(makefile, null);
		return parser.GetValue(ProjectVariableNames.TargetName, 0, -1);
	}

	/// <summary>
	/// Returns null if an upload fails or the make output is not in the expected form; throws
	/// BuildCommandException when qmake or make fails.
	/// </summary>
	public static ToolFlags ProbeToolFlags(CommandRunner2 session, string testProFile, string makefile, CommandLineAction qmakeCommand, CommandLineAction makeCommandTemplate)
	{
		List<string> qmakeOutput = null;
		string fullTempLocation;
		if(session.IsLocal)
		{
			// Locally the probe directory sits beside the makefile and is converted to its short
			// path; remotely it sits under the session working directory.
			fullTempLocation = Path.Combine(Path.GetDirectoryName(makefile), "VisualGDBQtMakefileTesting");
			if (!Directory.Exists(fullTempLocation))
				Directory.CreateDirectory(fullTempLocation);
			fullTempLocation = NativePath.GetShortPath(fullTempLocation);
		}
		else
			fullTempLocation = session.WorkingDirectory + "/VisualGDB/VisualGDBQtMakefileTesting";
		CommandRunner2 localSession = CommandRunner2.CreateLocal();
		// The wrapper target prints "ALLFLAGS=" followed by the expanded flag variables of the
		// Makefile that qmake generates in the probe directory.
		string makefileTestingText = string.Format("include {0}/Makefile\n{1}:\n\t@echo {2}$(DEFINES) $(INCPATH) $(LIBS) $(CFLAGS) $(CXXFLAGS) $(LFLAGS)", fullTempLocation, "testVisualGDBflags", "ALLFLAGS=");

		// Failed uploads remove the probe directory and the local makefile argument before
		// returning null.
		if (!session.UploadFiles("", new FileMapping[] { new FileMapping(fullTempLocation + "/" + Path.GetFileName(makefile), makefile), new FileMapping(fullTempLocation + "/" + Path.GetFileName(testProFile), testProFile) }, null, null, null, null))
		{
			session.DeleteDirectoryNow(fullTempLocation);
			localSession.TryRemoveFile(makefile);
			return null;
		}
		string fullTmpMakeFile = session.UploadTextFile("VisualGDBQtTestMakefile", makefileTestingText, true);
		if(fullTmpMakeFile == null)
		{
			session.DeleteDirectoryNow(fullTempLocation);
			localSession.TryRemoveFile(makefile);
			return null;
		}

		// qmake runs inside the probe directory, so its Makefile appears where the wrapper's
		// include line expects it.
		qmakeCommand.WorkingDirectory = fullTempLocation;
		qmakeOutput = new List<string>();
		CommandResult2 qmakeResult = session.RunCommand(qmakeCommand.Command, qmakeCommand.Arguments, qmakeCommand.WorkingDirectory, qmakeCommand.Environment, -1, CommandFlags.None, delegate(string s, OutputLineType lineType) { qmakeOutput.Add(s); });
		if (qmakeResult.ExitCode != 0)
		{
			session.TryRemoveFile(fullTmpMakeFile);
			session.DeleteDirectoryNow(fullTempLocation);
			localSession.TryRemoveFile(makefile);
			throw new BuildCommandException(qmakeCommand, session.HostSettings, "Failed building temporary makefile", qmakeOutput.ToArray(), qmakeResult.ExitCode, new BuildErrorEntry[0]);
		}
		// Locally the "-f" arguments are appended to the template's own; remotely they replace
		// them.
		if (session.IsLocal)
		{
			string testMakefilePath = NativePath.GetShortPath(Path.Combine(session.WorkingDirectory, "VisualGDBQtTestMakefile"));
			makeCommandTemplate.AppendArguments(string.Format("-f {0} {1}", testMakefilePath, "testVisualGDBflags"));
		}
		else
			makeCommandTemplate.Arguments = string.Format("-f {0} {1}", session.WorkingDirectory + "/VisualGDBQtTestMakefile", "testVisualGDBflags");

		BuildLogSink makeMerger = new BuildLogSink();
		makeCommandTemplate = makeCommandTemplate.ExpandVariables(makeMerger, true);
		// A working directory that does not exist on the session falls back to the session working
		// directory.
		if (!session.FileExists(makeCommandTemplate.WorkingDirectory))
			makeCommandTemplate.WorkingDirectory = session.WorkingDirectory;
		CommandResult2 result = session.RunCommand(makeCommandTemplate.Command, makeCommandTemplate.Arguments, makeCommandTemplate.WorkingDirectory, makeCommandTemplate.Environment, -1, CommandFlags.None, null);
		if (!result.Success)
			throw new BuildCommandException(makeCommandTemplate, session.HostSettings, "Failed building temporary makefile", result.OutputLines?.ToArray(), result.ExitCode, new BuildErrorEntry[0]);
		session.TryRemoveFile(fullTmpMakeFile);
		session.DeleteDirectoryNow(fullTempLocation);
		localSession.TryRemoveFile(makefile);
		List<string> output = result.OutputLines;
		// Exactly one output line with the prefix is accepted; "ALLFLAGS=-DQT_CORE -I/usr/include"
		// yields COMMONFLAGS "-DQT_CORE -I/usr/include".
		if (output.Count != 1 || !output[0].StartsWith("ALLFLAGS="))
			return null;
		return new ToolFlags()
		{
			COMMONFLAGS = output[0].Substring("ALLFLAGS=".Length)
		};
	}

	/// <summary>
	/// additionalData of any other type reaches the runner as null because of the as cast.
	/// </summary>
	public BuildSettingsProvider CreateRunner(PathSegments caller, ITemplateProvider sequenceTracker, object additionalData)
	{
		return new QMakeCommandRunner(caller, Settings, sequenceTracker, this, additionalData as IToolchainResolvedEnvironment);
	}
}

internal class QMakeBuildRunner : BuildActionBase, IBuildSubsystemSupport, IDisposable
{
	private QMakeBuildSubsystemSettings settings;
	private QMakeBuildSubsystemBase subsystem;
	public QMakeBuildRunner(PathSegments browseCallback, QMakeBuildSubsystemSettings settings, QMakeBuildSubsystemBase subsystem)
		: base(browseCallback)
	{
		this.settings = settings;
		this.subsystem = subsystem;
	}
	/// <summary>
	/// Runs qmake and then make in $(BuildDir), stopping at the first failure. Extra qmake
	/// arguments are appended to a copy of the settings command, so the stored one is unchanged.
	/// </summary>
	public bool Build(bool addRemoteCommands, EventWaitHandle cancelEvent)
	{
		CommandLineAction qmakeAction = settings.QMakeCommand.Clone();
		if (settings.QMakeAdditionalArguments != null)
			qmakeAction.AppendArguments(settings.QMakeAdditionalArguments);
		bool succeeded = currentEnvironment.RunCommandAndWait(qmakeAction, BuildMessages2.Normal, CommandFlags.None, true);
		if (!succeeded)
			return succeeded;
		CommandLineAction makeAction = settings.MakeCommandTemplate.Clone();
		// make always runs in $(BuildDir), whatever working directory the template holds.
		makeAction.WorkingDirectory = "$(BuildDir)";
		if (!currentEnvironment.RunCommandAndWait(makeAction, BuildMessages2.Normal, CommandFlags.None, true))
			return false;
		// Header download happens only for remote SSH builds with the setting on; any failure
		// inside becomes a warning and Build still returns true.
		if (currentEnvironment.IsRemoteSSHConnection && settings.DownloadGeneratedHeaders)
		{
			try
			{
				string makefile = QMakeCommandRunner.ResolvePath(currentEnvironment.GetSubsystem<ISubsystem>(true).MainSourceDirectoryExpression, settings.MakeFilePathRelativeToSourceDir, currentEnvironment.BuildEnv);
				if (!File.Exists(makefile))
					throw new Exception("Missing makefile: " + makefile);
				string flagsFile = QMakeCommandRunner.ResolveRelativePath(Path.GetDirectoryName(makefile), settings.MakeConfigurationName);
				if (!File.Exists(flagsFile))
					throw new Exception("Missing make flags file: " + flagsFile);
				string buildDir = QMakeBuildSubsystemBase.ReadBuildFlags(flagsFile);
				if (buildDir == null)
					throw new Exception(string.Format("Missing {0} definition in {1}", ProjectVariableNames.BinaryDir, flagsFile));
				buildDir = buildDir.Trim();
				// The remote path is $(BuildDir) plus BinaryDir with backslashes turned into
				// forward slashes, then expanded and mapped to a local directory.
				string remoteDir = currentEnvironment.BuildEnv.ExpandVariables("$(BuildDir)/" + buildDir.Replace('\\', '/'));
				string localDir = currentEnvironment.CurrentSourceDirMapping.GDBSourcePathToLocalSourcePath(remoteDir, currentEnvironment.BuildEnv, true, true);
				if (localDir == null)
					throw new Exception("Failed to find a local directory " + remoteDir);
				currentEnvironment.ReportLine("Downloading generated headers from " + remoteDir + "...", OutputLineType.Raw);
				Directory.CreateDirectory(localDir);
				// Only *.c, *.cpp and *.h files are pulled from the remote BinaryDir into
				// localDir.
				QuickSyncRequest request = new QuickSyncRequest() { Source = ProfileSource.a, Path = remoteDir, Name = localDir, Outputs = FileEntry3.CreateMasks(new string[] { "*.c", "*.cpp", "*.h" }, false) };
				currentEnvironment.BuildRunner.SyncDirectoriesReported(new QuickSyncRequest[] { request }, currentEnvironment.Output, null, DownloadOptions.g.b, null);
				AppHost.ActionRunner.ActiveSession?.InvalidateProjectConfiguration2(AppHost.ActionRunner.ActiveSession?.FindProject(currentEnvironment.ProjectSettings.SavedFileName)?.ProjectFilePath);
				{
					LinuxProjectSubsystemSettings linuxSettings = currentEnvironment.Configuration.Project as LinuxProjectSubsystemSettings;
					// For Linux projects with no mount info whose source transfer uses a local
					// cache, the code waits for that cache to sync localDir.
					if (linuxSettings != null && linuxSettings.MountInfo == null && linuxSettings.MainSourceTransferCommand != null && linuxSettings.MainSourceTransferCommand.UsesLocalCache && currentEnvironment.VolatileCache != null)
					{
						VisualGDBProjectHelpers.SourceTransferAction transferCommand = linuxSettings.MainSourceTransferCommand.ExpandVariables(currentEnvironment.BuildEnv);
						using (TransferSession task = currentEnvironment.VolatileCache.a(transferCommand.LocalDirectory, transferCommand.RemoteDirectory, DownloadOptions.g.c))
							FileTransfer.WaitSync(task, PathUtilities.FromDirectory(localDir), false);
					}
				}
			}
			catch (Exception ex)
			{
				currentEnvironment.ReportLine("Failed to download generated header files: " + ex.Message, OutputLineType.Warning);
			}
		}
		return true;
	}

	public bool Clean(EventWaitHandle cancelEvent)
	{
		CommandLineAction deleteCommand;
		// The remote build uses rm -rf; the local one uses cmd rmdir /s /q, both started in
		// $(BuildDir).
		if (currentEnvironment.IsRemoteSSHConnection)
		{
			deleteCommand = new CommandLineAction() { Command = "rm", Arguments = "-rf", WorkingDirectory = "$(BuildDir)" };
		}
		else
		{
			deleteCommand = new CommandLineAction() { Command = "cmd", Arguments = "/c rmdir /s /q", WorkingDirectory = "$(BuildDir)" };
		}
		// BinaryDir is read from the flags file beside the makefile; a null or empty value ends
		// Clean with false without running anything.
		string buildDir = QMakeBuildSubsystemBase.ReadBuildFlags(QMakeCommandRunner.ResolveRelativePath(Path.GetDirectoryName(QMakeCommandRunner.ResolvePath(currentEnvironment.GetSubsystem<ISubsystem>(true).MainSourceDirectoryExpression, settings.MakeFilePathRelativeToSourceDir, currentEnvironment.BuildEnv)), settings.MakeConfigurationName));
		if (string.IsNullOrEmpty(buildDir))
			return false;
		// The directory is wrapped in double quotes, so values holding a double quote or backtick
		// are refused. BinaryDir "Debug" runs rm -rf "Debug".
		if (buildDir.IndexOfAny(new char[] { '"', '`' }) != -1)
			return false;
		deleteCommand.AppendArguments("\"" + buildDir + "\"");
		return currentEnvironment.RunCommandAndWait(deleteCommand, BuildMessages2.Normal, CommandFlags.None, true);
	}

	public void Dispose()
	{
	}

	public bool ShouldUpdateSources
	{
		get
		{
			return settings.UpdateSourcesInQmakeFile;
		}
	}

	public IMakeFileUpdater CreateMakeFileUpdater(string fileName)
	{
		// The updater gets the target file name together with the GeneratedFilesFolder setting.
		return new GeneratedFilesUpdaters.GeneratedFilesUpdater(fileName, settings.GeneratedFilesFolder);
	}
}

/*
 * Implements the mbed project-tree operations: adding sources and excluding them through
 * .mbedignore files, choosing target boards, and adding or removing libraries and tests. Most
 * operations change files on disk or start the mbed command line, then refresh through
 * Subsystem.ReloadSources or ReloadCodeModel. Two pending sets, m_LibrariesToRemove and
 * m_DeletedTests, are filled by the removal commands and applied to every analysis result in
 * ProcessItems. ResetCaches empties them. Library commands go through RunConoleCommand, whose
 * CommandRunListener either finishes the operation or undoes the pending removal when the mbed
 * process fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.Embedded;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using VisualGDB.WPF.Embedded;

partial class MbedProjectNode : ComponentModelBase
{
	public override void AddSourceFolders(BuildTarget2 target, ComponentEntry[] files, ChangeBatch context, VirtualSourceFolder rootFolder, SourceAdditionOptions flags = SourceAdditionOptions.None)
	{
		BeginSourceUpdate();

		var rootDir = (target.Node?.Source as LibrarySourceBase)?.BaseFolder ?? throw new Exception("Unknown root source directory for target");
		string checkoutDir = GetProjectItemPath(target);

		List<ComponentEntry> checkedOut = new List<ComponentEntry>(), outsideCheckedOut = new List<ComponentEntry>(), mbedIgnored = new List<ComponentEntry>();
		foreach (var f in files)
		{
			// A relative path starting with '..' means the file lies outside the target's base
			// folder, e.g. '../shared/x.cpp'. Such files are warned about and never added to the
			// model.
			if (f.GetLocation(rootDir).RelativePath.StartsWith(".."))
				outsideCheckedOut.Add(f);
			else
				checkedOut.Add(f);
		}

		if (outsideCheckedOut.Count > 0)
			Dialogs2.ShowWarning("The following files are outside the source directory for " + PathUtil2.Normalize(target.FullPath) + " and will be ignored by mbed:\r\n"
				+ string.Join("\r\n", outsideCheckedOut.Select(f => "\t" + f.FilePath).ToArray()));

		var ignoreSettings = new IgnoreFileMatcher(".mbedignore");

		var ignoredFiles = new List<IgnoreFileMatcher.IgnoreRule>();
		// All files, including those outside the folder, are matched against the .mbedignore
		// rules. IsIgnored appends each matching rule to ignoredFiles, so the ignore files and
		// patterns can be listed and edited below.
		foreach (var f in files)
		{
			if (ignoreSettings.IsIgnored(f.FilePath, ignoredFiles))
				mbedIgnored.Add(f);
		}

		// If the user declines the edit, the ignored files are dropped from the list of files to
		// add instead.
		if (ignoredFiles.Count > 0)
		{
			var distinctFiles = string.Join("\r\n", ignoredFiles.Select(
				f => $"  {Path.GetFullPath(f.MbedIgnoreFilePath)}").Distinct().ToArray());

			if (Dialogs2.Confirm($"Some of the added files are excluded from build via the following .mbedignore files:\r\n{distinctFiles}.\r\nDo you want to automatically edit them, removing the exclusion rules?"))
			{
				// Each .mbedignore file is rewritten once, without every line equal to one of its
				// matching patterns. Except yields distinct lines, so repeated lines in the file
				// are also reduced to one.
				foreach (var grp in ignoredFiles.GroupBy(f => f.MbedIgnoreFilePath))
				{
					var lines = File.ReadAllLines(grp.Key);
					lines = lines.Except(grp.Select(f => f.Pattern)).ToArray();
					File.WriteAllLines(grp.Key, lines);
				}
			}
			else
				checkedOut = checkedOut.Except(mbedIgnored).ToList();
		}

		// Only files inside the base folder, minus any that stay ignored, reach the model.
		AddSourcesToModel(checkoutDir, checkedOut);
		Subsystem.ReloadSources();
	}

	protected override void RenameProjectFolder(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.GroupNode node, string packagesFolder, string newName, ComponentEntry[] entries, bool deleteFolder)
	{
		var dir = Subsystem.GetBrowseSettings(node.FilePath).LocalPath;

		if (newName != null)
		{
			Directory.Move(dir, PathUtil2.ReplaceFileName(dir, PathUtil2.Normalize(newName)));
			return;
		}

		if (deleteFolder)
		{
			PackageInstaller.CleanupPackageFolder(dir);
			return;
		}

		WriteMbedIgnore(dir, "/*");
	}

	public void ManageMbedPlatforms()
	{
		try
		{
			// The boards in use are the MCU names of every configuration that has mbed build
			// settings. Configurations without them are skipped.
			string[] oldSelectedPlatforms = Subsystem.ProjectSettings.Configurations.Select(c => (c.BuildSettingsExtension as MbedBuildSubsystemSettingsExtension)?.MCUName).WhereNotNull().ToArray();

			string defaultRepository = PackagePaths.Expand((Subsystem?.ProjectSettings.Build as MbedBuildSubsystemSettings)?.SharedCheckout, Subsystem.ProjectLocation.LocalPath);
			var wnd = new EmbeddedPlatformsWindow(new MbedPlatformList(Subsystem.ProjectLocation.LocalPath, defaultRepository, oldSelectedPlatforms));

			if (AppHost.ShowDialog(wnd).GetValueOrDefault())
			{
				string[] selectedPlatforms = wnd.CheckedPlatforms ?? new string[0];
				// Set differences give the changes, e.g. old {A, B} and new {B, C} add C and
				// remove A.
				string[] addedPlatforms = selectedPlatforms.Except(oldSelectedPlatforms).ToArray();
				string[] deselectedPlatforms = oldSelectedPlatforms.Except(selectedPlatforms).ToArray();

				List<ConfigurationIdentifier> libsToReference = new List<ConfigurationIdentifier>();
				List<ConfigurationIdentifier> libsToDereference = new List<ConfigurationIdentifier>();

				// AddPlatform and RemovePlatform fill the two lists with the configurations they
				// created or dropped. These lists then drive the solution changes below.
				foreach (var platform in addedPlatforms)
					Subsystem.Platforms.AddPlatform(platform, libsToReference);
				foreach (var platform in deselectedPlatforms)
					Subsystem.Platforms.RemovePlatform(platform, libsToDereference);

				// A platform is added to the solution once, for both of its configurations.
				foreach (var url in libsToReference.Select(l => l.Platform).Distinct())
					AppHost.ActionRunner.ActiveSession?.AddSolutionPlatform(url, null, false);

				// The platforms of the removed configurations are removed from the solution, ignoring case.
				var namesToRemove = libsToDereference.Select(l => l.Platform).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
				AppHost.ActionRunner.ActiveSession?.PurgeConfigurations(name => namesToRemove.Contains(name));
			}
		}
		catch (Exception ex)
		{
			// Any failure, from the dialog or from the platform changes, is reported to the user
			// instead of being thrown.
			Dialogs2.ReportException(ex);
		}
	}

	protected override string GetProjectItemPath(BuildTarget2 a)
	{
		return a?.FullPath;
	}

	/// <summary>
	/// A rename is applied to the node. A removal that keeps the file becomes a .mbedignore entry
	/// for it. A delete does nothing here. handled is always set to false.
	/// </summary>
	protected override void RenameProjectFile(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode node, string newSegment, bool deleted, out bool handled)
	{
		if (newSegment != null)
			node.ApplySegment(newSegment, false);
		else if (!deleted)
			WriteMbedIgnore(node.DisplayName, "");

		handled = false;
	}

	void WriteMbedIgnore(string pathToIgnore, string suffix = "")
	{
		// GetFullPath resolves a relative path, such as a node display name, against the process's
		// current directory.
		pathToIgnore = Path.GetFullPath(pathToIgnore);

		string projectDir;
		if (NativePath.ArePathsEqual(pathToIgnore, Subsystem.ProjectLocation.LocalPath))
			projectDir = Subsystem.ProjectLocation.LocalPath;
		else
			projectDir = Path.GetDirectoryName(pathToIgnore);

		projectDir = Path.GetFullPath(projectDir);

		string mbedIgnoreFile = Path.Combine(projectDir, ".mbedignore");
		var mbedIgnoreLines = new List<string>();

		if (File.Exists(mbedIgnoreFile))
			mbedIgnoreLines.AddRange(File.ReadAllLines(mbedIgnoreFile));

		string ignoreLine = NativePath.GetRelativePath2(projectDir, pathToIgnore, false).Replace('\\', '/');
		mbedIgnoreLines.Add(ignoreLine + suffix);

		File.WriteAllLines(mbedIgnoreFile, mbedIgnoreLines.ToArray());
	}

	public override bool TryGetItemState(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode node, out DeleteFlags kind)
	{
		if (!base.TryGetItemState(node, out kind))
			return false;

		// Every file node that the base class handles can be removed from the project (and no
		// more), whatever the base class reported.
		kind = DeleteFlags.RemoveFromProject;
		return true;
	}

	protected override void ResetCaches()
	{
		base.ResetCaches();
		// Once these are cleared, ProcessItems no longer hides those libraries or tests.
		m_LibrariesToRemove.Clear();
		m_DeletedTests.Clear();
	}

	public override ProjectAnalysisResult[] ProcessItems(ProjectAnalysisResult[] results)
	{
		foreach (var result in results.EnsureNotNull())
		{
			foreach (var item in (result.CodeModel?.Targets).EnsureNotNull())
			{
				if (item.Value.Source is LibraryBuildData data)
				{
					// Every library target receives the same snapshot of names to hide.
					data.LibrariesToRemove = m_LibrariesToRemove.ToArray();

					if (data.TestCases != null)
					{
						for (int i = 0; i < data.TestCases.Count; i++)
						{
							// Tests whose names were deleted are removed. After RemoveAt, i--
							// makes the loop check index i again, because it now holds the next
							// element. A null name is compared as an empty string.
							if (m_DeletedTests.Contains(data.TestCases[i].TestCase.Name ?? ""))
								data.TestCases.RemoveAt(i--);
						}
					}
				}
			}
		}

		return base.ProcessItems(results);
	}

	MbedPythonClient CreatePythonClient()
	{
		return new MbedPythonClient(Subsystem.ProjectSettings.Build, Subsystem.ProjectLocation.LocalPath);
	}

	/// <summary>
	/// The code model is reloaded only when the version dialog returns true.
	/// </summary>
	public void UpdateLibraryVersion(LibrarySource library)
	{
		BeginSourceUpdate();

		if (MbedLibraryVersionWindow.RunOrThrow(library.ReferenceFile, CreatePythonClient()))
		{
			RequireEmbeddedConfigInstalled();
			Subsystem.ReloadCodeModel(false, null);
		}
	}

	public void RemoveLibrary(string libraryName, bool deleteFiles)
	{
		BeginSourceUpdate();
		RequireEmbeddedConfigInstalled();

		// Without deleteFiles no mbed command runs: the library is only marked as hidden and the
		// code model is reloaded. With deleteFiles, 'rm <name>' is passed to mbed.
		RunConoleCommand(libraryName, deleteFiles ? "rm " + libraryName : null, null);
	}

	/// <summary>
	/// Marks name as pending removal and reloads sources before anything else. With arguments, mbed
	/// is started with a CommandRunListener that completes or rolls back the change when the
	/// process ends. With null arguments, the code model is reloaded at once.
	/// </summary>
	void RunConoleCommand(string name, string arguments, Action callback)
	{
		BeginSourceUpdate();
		m_LibrariesToRemove.Add(name);
		Subsystem.ReloadSources();

		if (arguments != null)
		{
			RequireEmbeddedConfigInstalled();
			MbedCommands.StartMbedProcess(PythonLocator.Instance.EnsurePython(CreatePythonClient()), arguments, Subsystem.ProjectLocation.LocalPath, new CommandRunListener(this, name, callback));
			return;
		}

		RequireEmbeddedConfigInstalled();
		Subsystem.ReloadCodeModel(false, null);
	}

	public void AddLibrary()
	{
		BeginSourceUpdate();

		try
		{
			var name = AppHost.GUIService.CommonDialogs.AskForString("Enter the Library Name", "Please enter the new library name:", null, "Name:", null);
			// A null or empty answer ends the command without an error.
			if (string.IsNullOrEmpty(name))
				return;

			// The name is put into the mbed command line unquoted, so names with spaces are
			// rejected. A name that matches an existing folder is rejected too.
			if (name.Contains(" "))
				throw new Exception("Library names cannot contain spaces");

			if (Directory.Exists(Path.Combine(Subsystem.ProjectLocation.LocalPath, name)))
				throw new Exception(name + " already exists");

			// The callback runs only after 'new --library' succeeds. It writes a stub <name>.cpp
			// into <project>\<name>.
			RunConoleCommand(name, "new --library " + name, () =>
				File.WriteAllText(Subsystem.ProjectLocation.LocalPath + "\\" + name + "\\" + name + ".cpp", "//TODO: place your library code here")
			);
		}
		catch (Exception ex)
		{
			Dialogs2.ReportException(ex);
		}
	}

	public void AddOnlineLibrary()
	{
		try
		{
			var url = AppHost.GUIService.CommonDialogs.AskForString("Enter the Online Library URL", "Please enter the online library URL:", null, "URL:", null);
			if (string.IsNullOrEmpty(url))
				return;

			// The normalized URL is used as the pending-removal key, and it must match the library
			// names used in ProcessItems.
			RunConoleCommand(PathUtil2.Normalize(url), "add " + url, null);
		}
		catch (Exception ex)
		{
			Dialogs2.ReportException(ex);
		}
	}

	protected override PropertyDescriptorSet Resolve(ITargetHolder<BuildTarget2> holder, ComponentEntry entry, out NodeHelper helper)
	{
		// Properties come from the mbed project.prop rules, resolved with the names MBED,
		// STATIC_LIBRARY and GCC.
		return GetOrBuildResult<BuildTarget2, NodeHelper>(holder, entry, new[] { "MBED", "STATIC_LIBRARY", "GCC" }, "Rules\\PropertyEngine\\mbed\\project.prop", out helper);
	}

	protected override PropertySet CreateSession(ITargetHolder<BuildTarget2> holder, ComponentEntry entry)
	{
		return CreatePropertySet<ExternalProject, ExternalProject.ProjectOptions>(holder, entry, mbedFlagsPool, m_PropertyCache);
	}

	public void AddCompilerFlags(BuildFlagDefinition config)
	{
		// The flag pool is flushed first. Missing BuildFlags and AddedFlags objects are created on
		// demand before config is merged into the added flags.
		mbedFlagsPool.Flush();
		var settings = Subsystem.ProjectSettings.Build as MbedBuildSubsystemSettings
					?? throw new Exception("Failed to locate mbed build settings object");
		var buildFlags = settings.BuildFlags ?? (settings.BuildFlags = new MbedProfile.FlagsDelta());
		buildFlags.AddedFlags = (buildFlags.AddedFlags ?? new MbedProfile.Flags()).CombineWith(config);
		Subsystem.RefreshView();
	}

	public void AddTest(BuildTarget2 target)
	{
		BeginSourceUpdate();
		// Tests go under a TESTS folder in the target's folder, or in the project folder when the
		// target or its folder is null.
		var rootLibraryDir = Path.Combine(target?.Folder?.Path ?? Subsystem.ProjectLocation.LocalPath, "TESTS");

		string currentGroupName = null;
		if (Directory.Exists(rootLibraryDir))
		{
			var firstSubDir = Directory.GetDirectories(rootLibraryDir).FirstOrDefault();
			// The first subfolder of TESTS counts as a group only if it has subfolders of its own.
			// E.g. TESTS/unit/MbedTest1 gives group 'unit', while a lone TESTS/MbedTest1 gives no
			// group, and names are then checked directly under TESTS.
			if (firstSubDir != null && Directory.GetDirectories(firstSubDir).Length != 0)
				currentGroupName = Path.GetFileName(firstSubDir);
		}

		var dir = Path.Combine(rootLibraryDir, currentGroupName ?? ".");

		string newName = "MbedTest";
		// Proposes the first free name from MbedTest1 to MbedTest999. If all of them exist, plain
		// 'MbedTest' is proposed.
		for (int i = 1; i < 1000; i++)
		{
			var s = $"MbedTest{i}";
			if (!Directory.Exists(Path.Combine(dir, s)))
			{
				newName = s;
				break;
			}
		}

		var result = NewMbedTestWindow.Run(newName, currentGroupName);

		// Both a test name and a group name are required; without them nothing is created.
		if (string.IsNullOrEmpty(result.TestName) || string.IsNullOrEmpty(result.GroupName))
			return;

		var newDir = Path.Combine(rootLibraryDir, result.Subdir);
		Directory.CreateDirectory(newDir);
		var fn = Path.Combine(newDir, result.BinaryName + ".cpp");
		var sample = File.ReadAllText(AppHost.GetHelperFilePath(@"ProjectTemplates\mbed\test.cpp"));
		// The template's $$TESTMETHODNAME$$ placeholder becomes the test name. The name is then
		// recorded on the target's MbedTestGroup annotation before the reload.
		File.WriteAllText(fn, sample.Replace("$$TESTMETHODNAME$$", result.TestName));
		GetModelEntry(GetProjectItemPath(target)).GetOrCreate<MbedTestGroup>().TestCaseNames.Add(result.TestName);
		RequireEmbeddedConfigInstalled();
		Subsystem.ReloadCodeModel(false, null);
	}

	public void RemoveTest(ProjectFileNode test)
	{
		// Throws when the node has no test or its folder does not exist.
		var dir = test?.Test?.TestCase.FullPath;
		if (dir == null || !Directory.Exists(dir))
			throw new Exception("Unable to locate the test folder");

		PackageInstaller.CleanupPackageFolder(dir);
		// The name is remembered so that ProcessItems drops the test from the reloaded model.
		m_DeletedTests.Add(test.Test.TestCase.Name);

		RequireEmbeddedConfigInstalled();
		Subsystem.ReloadCodeModel(false, null);
	}

	/// <summary>
	/// Receives the output of one mbed process. Each line goes to the active session's output sink
	/// if there is one, to the diagnostics log, and to an in-memory log that is shown on failure.
	/// </summary>
	class CommandRunListener : ILineListener
	{
		public CommandRunListener(MbedProjectNode project, string name, Action callback)
		{
			m_Log = new List<string>();
			m_Project = project;
			m_Name = name;
			m_Callback = callback;
			m_Logger = AppHost.ActionRunner.ActiveSession?.CreateOutputSink(NodeExpansionMode.Collapsed, true);
		}

		public void LineReceived(CommandChannel session, SwitchState stream, string line)
		{
			m_Logger?.WriteMessage(line);
			Diagnostics2.Log.Info(line);
			m_Log.Add(line);
		}

		public void SessionTerminated(CommandChannel session, int? exitCode)
		{
			// Only exit code 0 counts as success. A null or nonzero code undoes the pending
			// removal of m_Name, reloads sources and shows the collected output.
			if (exitCode == 0)
			{
				// The callback runs before the code model reload, so files it writes are present
				// when the model is rebuilt.
				AppHost.Invoke(() => { m_Callback?.Invoke(); m_Project.Subsystem.ReloadCodeModel(false, null); });
				return;
			}

			AppHost.Invoke(() =>
			{
				m_Project.m_LibrariesToRemove.Remove(m_Name);
				m_Project.Subsystem.ReloadSources();
				Dialogs2.ShowError("Mbed-cli exited with code " + exitCode, m_Log);
			});
		}

		private readonly List<string> m_Log;
		private readonly MbedProjectNode m_Project;
		private readonly string m_Name;
		private readonly Action m_Callback;
		private readonly ILineSink m_Logger;
	}

	/// <summary>
	/// Annotation on a model entry that lists the test case names added by AddTest. The HashSet
	/// keeps one copy of a repeated name.
	/// </summary>
	public class MbedTestGroup : CodeModel2.Annotation
	{
		public HashSet<string> TestCaseNames;

		public MbedTestGroup()
		{
			TestCaseNames = new HashSet<string>();
		}
	}
}

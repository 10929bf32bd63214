/*
 * Builds and cleans Xilinx Vitis workspaces for the host build system, driving an XSCT session and
 * running the apps' own build commands. BuildProject and CleanProject both go through
 * RunWithWorkspace, which reads the Vitis IDE info from the context, forwards XSCT output to the
 * build log while the chosen action runs, and turns exceptions into a false result. Build picks
 * its path from the kind of ProjectEntry: a text entry regenerates one platform, a list entry
 * builds named systems, and anything else builds apps. The app path runs quick up-to-date checks
 * first and only falls back to slow XSCT regeneration when they fail. PreservedFile snapshots
 * bitstream files so platform regeneration cannot leave them changed.
 */
using MeldeTia.Tools;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using VisualGDBExtensibility;

class VitisProjectBuilder : ProjectBuildBase2
{
	PathSegments context;
	XilinxSubsystemController controller;
	/// <summary>
	/// Relays each XSCT output line to the build log, reporting error lines as one output type and
	/// every other line as another; the direction, flag and time arguments are ignored.
	/// </summary>
	class BuildLogForwarder
	{
		private PathSegments context;

		public BuildLogForwarder(PathSegments context)
		{
			this.context = context;
		}

		internal void OnLogMessage(XsctLineType kind, XsctDirection target, string text, bool flag, System.DateTime time)
		{
			context.ReportLine(text, (ZalmeZa.Building.OutputLineType)((kind != XsctLineType.Error) ? 4 : 5));
		}
	}

	/// <summary>
	/// Snapshots a file's bytes and last write time on construction and writes them back on Dispose
	/// if the write time has changed since. Read and restore exceptions are reported to the log
	/// rather than thrown, so wrapping a step in this object never makes that step fail.
	/// </summary>
	private class PreservedFile : System.IDisposable
	{
		private readonly PathSegments context;

		private string path;

		private byte[] content;

		private System.DateTime timestamp;

		public PreservedFile(PathSegments context, string path)
		{
			this.context = context;
			this.path = path;
			try
			{
				this.context.ReportLine("Preserving " + path + "...", ZalmeZa.Building.OutputLineType.Raw);
				content = System.IO.File.ReadAllBytes(path);
				timestamp = System.IO.File.GetLastWriteTime(path);
			}
			catch (System.Exception ex)
			{
				this.context.ReportLine(ex.Message, ZalmeZa.Building.OutputLineType.Error);
			}
		}

		public void Dispose()
		{
			try
			{
				// An unchanged write time means the file was left alone, so no write happens and
				// the file keeps its original timestamp.
				if (System.IO.File.GetLastWriteTime(path) != timestamp)
				{
					context.ReportLine("Restoring " + path + "...", ZalmeZa.Building.OutputLineType.Raw);
					System.IO.File.WriteAllBytes(path, content);
					// The old timestamp is put back as well as the content, so later
					// timestamp-based up-to-date checks treat the file as unchanged.
					System.IO.File.SetLastWriteTime(path, timestamp);
				}
			}
			catch (System.Exception ex)
			{
				context.ReportLine(ex.Message, ZalmeZa.Building.OutputLineType.Error);
			}
		}
	}

	public VitisProjectBuilder(PathSegments context, XilinxSubsystemController controller)
	{
		this.context = context;
		this.controller = controller;
	}

	public override bool BuildProject(bool rebuild, System.Threading.EventWaitHandle cancelEvent)
	{
		return RunWithWorkspace(Build, cancelEvent);
	}

	/// <summary>
	/// Shared wrapper for build and clean: it locates the XSCT session, parsed workspace and
	/// request in the project-specific IDE info, then runs the action. The log handler is
	/// subscribed for the duration of the action and removed in finally, so a session that outlives
	/// this call stops writing to this context. Returns true only when the action completes without
	/// throwing.
	/// </summary>
	private bool RunWithWorkspace(System.Action<XsctSession, ParsedVitisWorkspace, ProjectEntry, System.Threading.EventWaitHandle> action, System.Threading.EventWaitHandle cancelEvent)
	{
		VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxVitisProjectIDEInfo info = ((ProjectContext4)context)?.IdeInfo?.ProjectSpecificInfo as VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxVitisProjectIDEInfo;
		// Without IDE project info (for example, when invoked outside the IDE) nothing can be
		// built, so this reports an error and returns false instead of throwing.
		if (info?.Project == null)
		{
			context.ReportLine("Xilinx Vitis projects cannot be built via the command-line interface", ZalmeZa.Building.OutputLineType.Error);
			return false;
		}
		if (info.Workspace == null)
		{
			// This check is outside the try block, so this exception reaches the caller of
			// BuildProject or CleanProject instead of being turned into a false result.
			throw new System.Exception("Workspace contains no apps");
		}
		XsctSession workspaceModel = info.Project.XsctInstance;
		BuildLogForwarder forwarder = new BuildLogForwarder(context);
		try
		{
			workspaceModel.XSCTLineReceived += forwarder.OnLogMessage;
			action.Invoke(workspaceModel, info.Workspace, info.Request, cancelEvent);
			return true;
		}
		catch (System.Exception ex)
		{
			context.ReportLine(ex.Message, ZalmeZa.Building.OutputLineType.Error);
			// Only a VitisException carries captured XSCT output; a line matching the
			// invalid-workspace rule adds a hint about another Vitis instance holding the
			// workspace.
			VitisException vitisException = ex as VitisException;
			if (vitisException != null)
			{
				string[] lines = vitisException.Output;
				bool workspaceLocked;
				if (lines == null)
				{
					workspaceLocked = false;
				}
				else
				{
					workspaceLocked = lines.Any(VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxRules.Instance.InvalidWorkspaceError.IsMatch);
				}
				if (workspaceLocked)
				{
					context.ReportLine("The current workspace might be open in another instance of Vitis. Please try closing all Vitis processes (eclipse.exe) and try again.", ZalmeZa.Building.OutputLineType.Error);
				}
			}
			return false;
		}
		finally
		{
			workspaceModel.XSCTLineReceived -= forwarder.OnLogMessage;
		}
	}

	/// <summary>
	/// Case-insensitive check for the .cpp and .cc extensions; .cxx or headers do not count. Any
	/// exception from the path API (such as a null path) yields false.
	/// </summary>
	private static bool IsCppSource(string path)
	{
		try
		{
			string extension = System.IO.Path.GetExtension(path).ToLower();
			return extension == ".cpp" || extension == ".cc";
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Finds the bitstream to protect: the configured BitstreamFile, or else the platform's XSA
	/// path with a .bit extension (for example, hw/design.xsa gives hw/design.bit). The matching
	/// .mmi beside it is included too. Only files that exist are snapshotted. Returns null when no
	/// path is known or neither file exists, so callers must allow a null result.
	/// </summary>
	private System.IDisposable PreserveBitstreamFiles(ParsedVitisWorkspace.ParsedPlatform platform)
	{
		string bitstreamFile = controller.ProjectSettings.BitstreamFile;
		if (string.IsNullOrEmpty(bitstreamFile) && !string.IsNullOrEmpty(platform?.XSAFile))
		{
			bitstreamFile = System.IO.Path.ChangeExtension(platform.XSAFile, ".bit");
		}
		if (bitstreamFile == null)
		{
			return null;
		}
		PreservedFile[] preservedFiles = (from f in new string[]
		{
			bitstreamFile, System.IO.Path.ChangeExtension(bitstreamFile, ".mmi")
		}.Where(System.IO.File.Exists)
			select PreserveFile(f)).ToArray();
		if (preservedFiles.Length == 0)
		{
			return null;
		}
		return new DisposableGroup(preservedFiles);
	}

	/// <summary>
	/// Main build routine. It optionally patches BSP makefiles, then branches on the entry type.
	/// For app builds it keeps three flags that control the later steps: rebuildRequired sends the
	/// build through XSCT regeneration, librariesChanged forces apps to re-link, and reloadFailed
	/// forces platform regeneration.
	/// </summary>
	private void Build(XsctSession workspaceModel, ParsedVitisWorkspace workspace, ProjectEntry entry, System.Threading.EventWaitHandle cancelEvent)
	{
		// Patches the makefile in every BSP root across all platforms and domains before any build
		// step, so the patched rule applies even when only quick make builds follow.
		if (controller.Settings.PatchBSPMakefiles)
		{
			foreach (ParsedVitisWorkspace.ParsedPlatform platform in workspace.Platforms.EnsureNotNull())
			{
				foreach (ParsedVitisWorkspace.DomainGroup domainGroup in platform.DomainGroups.EnsureNotNull())
				{
					foreach (ParsedVitisWorkspace.Domain domain in domainGroup.Domains.EnsureNotNull())
					{
						if (domain.BSP?.Root != null)
						{
							PatchBSPMakefile(domain.BSP.Root);
						}
					}
				}
			}
		}
		System.IDisposable preserved;
		ProjectEntry.TextEntry textEntry = entry as ProjectEntry.TextEntry;
		if (textEntry != null)
		{
			ParsedVitisWorkspace.ParsedPlatform selectedPlatform = workspace.Platforms.FirstOrDefault(platform => platform.Name == textEntry.Text) ?? throw new System.Exception("Could not find the '" + textEntry.Text + "' platform.");
			preserved = PreserveBitstreamFiles(selectedPlatform);
			try
			{
				workspaceModel.SetActivePlatform(selectedPlatform.Name);
				// The entry's IsEnabled flag picks between the Rebuild and Full generation modes.
				// Bitstream files are restored in finally even if generation throws.
				workspaceModel.GeneratePlatform(cancelEvent, textEntry.IsEnabled ? XsctSession.PlatformGenerationMode.Rebuild : XsctSession.PlatformGenerationMode.Full);
			}
			finally
			{
				preserved?.Dispose();
			}
			return;
		}
		ProjectEntry.ListEntry listEntry = entry as ProjectEntry.ListEntry;
		if (listEntry != null)
		{
			foreach (string systemName in listEntry.Items.EnsureNotNull())
			{
				// The list entry's IsLocked flag forces the sdcard_gen path for every named
				// system, whatever the UseOptimizedSystemBuilder setting says.
				BuildSystems(workspaceModel, workspace, systemName, cancelEvent, listEntry.IsLocked);
			}
			return;
		}
		// selectedApps and selectedSystems stay null to mean "all apps / all systems"; the checks
		// below use "?.Contains(...) == false" so that a null set never filters anything out.
		HashSet<string> selectedApps = null;
		HashSet<string> selectedSystems = null;
		bool rebuildRequired = false;
		System.DateTime settingsTime = System.IO.File.GetLastWriteTime(context.ProjectSettings.SavedFileName);
		// With invalidation turned off, MinValue is passed to the up-to-date checks instead of the
		// settings file's write time.
		if (!controller.Settings.InvalidateTargetsWhenSettingsChanged)
		{
			settingsTime = System.DateTime.MinValue;
		}
		// The startup app is narrowed to only when no entry was given, the setting is on and the
		// workspace has no library app. It is resolved by comparing app paths with the
		// SelectedVitisAppPath variable and wrapped in a template entry so the selection code
		// below handles it.
		if (entry == null && controller.Settings.BuildStartupAppOnly && workspace.Apps.FirstOrDefault(app => app.IsLibrary) == null)
		{
			string startupAppPath = context.BuildEnv.ExpandVariables("$(SelectedVitisAppPath)");
			var startupApp = workspace.Apps.FirstOrDefault(app => NativePath.IsSamePath(app.FullPath, startupAppPath));
			if (startupApp != null)
			{
				entry = new ProjectEntry.TemplateEntry
				{
					Templates = new IIdentifiable[] { startupApp }
				};
			}
		}
		if (entry is ProjectEntry.TemplateEntry templateEntry)
		{
			selectedApps = new HashSet<string>();
			selectedSystems = new HashSet<string>();
			foreach (var template in templateEntry.Templates.EnsureNotNull())
			{
				if (template is ParsedVitisWorkspace.ParsedApp parsedApp)
				{
					// Template apps are matched to workspace apps by name, and the workspace
					// instance is the one used; a name with no match aborts the build.
					var app = workspace.Apps.FirstOrDefault(candidate => candidate.Name == parsedApp.Name)
							  ?? throw new Exception("No app matches " + parsedApp.Name);
					selectedApps.Add(app.Name);
					if (app.System != null)
						selectedSystems.Add(app.System);
				}
			}
		}
		// Platform artifacts are gathered once; they feed the quick check below and are recorded
		// as up to date at the end only if XSCT regeneration ran.
		List<BuildArtifact> artifacts = new List<BuildArtifact>();
		foreach (var platform in workspace.Platforms)
		{
			platform.GetBuiltArtifacts(workspaceModel.Toolchain, artifacts);
		}

		foreach (var app in workspace.Apps)
		{
			if (selectedApps?.Contains(app.Name) == false)
			{
				continue;
			}
			// Apps that already support C++ are skipped; only C-only apps are scanned for C++
			// sources.
			if (app.SupportsCPP)
			{
				continue;
			}
			// A C-only app holding C++ sources has its Eclipse project file passed to
			// EclipseProjectFileExtensions.AddCppNature and forces the full XSCT path.
			if (app.GetAllSourceFiles().FirstOrDefault(IsCppSource) != null)
			{
				EclipseProjectFileExtensions.AddCppNature(app.EclipseProjectFile);
				rebuildRequired = true;
			}
		}

		bool librariesChanged = false;
		var checkTimer = new ElapsedTimer();
		// The first stale platform artifact is enough: it marks libraries as changed and forces
		// the XSCT path, so the rest are not checked.
		if (!rebuildRequired)
		{
			foreach (var artifact in artifacts)
			{
				if (XilinxSubsystemController.IsArtifactUpToDate(context, artifact, settingsTime, out var changeReason) != ArtifactQuickCheckResult.UpToDate)
				{
					rebuildRequired = librariesChanged = true;
					context.ReportLine(artifact.Title + " needs rebuilding due to " + changeReason + ". Launching a long rebuild via XSCT...", ZalmeZa.Building.OutputLineType.Raw);
					break;
				}
			}
		}
		Diagnostics2.Log.Info(string.Format("Advanced up-to-date checks took {0} msec", checkTimer.ElapsedMilliseconds));

		HashSet<string> loadedApps = null;
		// Per-app quick checks. A changed file set means the generated makefiles are out of date,
		// but that forces regeneration only if XSCT has the app loaded or it is a library. Any
		// stale library artifact also sets librariesChanged, so dependent apps get re-linked
		// below.
		if (!rebuildRequired)
		{
			foreach (var app in workspace.Apps)
			{
				List<BuildArtifact> appArtifacts = new List<BuildArtifact>();
				app.GetBuiltArtifacts(workspaceModel.Toolchain, appArtifacts);
				foreach (var appArtifact in appArtifacts)
				{
					ArtifactQuickCheckResult status = XilinxSubsystemController.IsArtifactUpToDate(context, appArtifact, settingsTime, out var changeReason);
					if (status == ArtifactQuickCheckResult.FileSetChanged)
					{
						context.ReportLine(app.Name + " needs Makefile regeneration due to " + changeReason,
							ZalmeZa.Building.OutputLineType.Raw);
						if (loadedApps == null)
						{
							// The XSCT app list is queried at most once, lazily, because the query
							// may re-import the workspace.
							loadedApps = GetActiveApps(workspaceModel, cancelEvent, workspace.Apps.Count > 0);
						}

						if ((loadedApps?.Contains(app.Name) ?? true) || app.IsLibrary)
							rebuildRequired = true;
					}
					if (status != ArtifactQuickCheckResult.UpToDate && app.IsLibrary)
						librariesChanged = true;
				}
			}
		}
		bool reloadFailed = false;
		// Slow path: set each selected, loaded app's build configuration, regenerate apps and,
		// where needed, platforms through XSCT. A failed configuration change sets reloadFailed,
		// which later forces the app's platform to be regenerated.
		if (rebuildRequired)
		{
			if (loadedApps == null)
			{
				loadedApps = GetActiveApps(workspaceModel, cancelEvent, workspace.Apps.Count > 0);
			}

			bool libraryIncluded = false;
			foreach (var app in workspace.Apps)
			{
				if (selectedApps?.Contains(app.Name) == false)
				{
					continue;
				}

				if (app.IsLibrary)
				{
					libraryIncluded = true;
				}

				if (loadedApps?.Contains(app.Name) == false)
				{
					context.ReportLine(app.Name + " is not loaded by XSCT. Skipping...", ZalmeZa.Building.OutputLineType.Raw);
					continue;
				}
				try
				{
					workspaceModel.SetAppBuildConfiguration(app.Name, context.BuildEnv.ExpandVariables("$(ConfigurationName)"));
				}
				catch
				{
					reloadFailed = true;
				}
			}

			bool generatePlatformsExplicitly = controller.Settings.GeneratePlatformsExplicitly;
			if (!generatePlatformsExplicitly)
			{
				// If any selected app is a library, every app is regenerated (null set) instead of
				// only the selected ones.
				GenerateApps(workspaceModel, cancelEvent, libraryIncluded ? null : selectedApps);
			}

			Dictionary<string, ParsedVitisWorkspace.ParsedPlatform> platformsToRebuild = new Dictionary<string, ParsedVitisWorkspace.ParsedPlatform>();
			foreach (var app in workspace.Apps)
			{
				if (selectedApps?.Contains(app.Name) == false)
				{
					continue;
				}

				// Decides per app whether its platform must be regenerated: always when explicit
				// generation is on, otherwise when some BSP processor directory contains none of
				// the common BSP library files, or when the app's makefiles contain placeholders.
				bool rebuildPlatform = generatePlatformsExplicitly;
				var platform = workspace.TryLookupPlatformForApp(app) ?? throw new System.Exception("Could not locate platform for " + app.Name);
				if (!rebuildPlatform)
				{
					foreach (var domainGroup in platform.DomainGroups)
					{
						foreach (var domain in domainGroup.Domains)
						{
							if (domain.BSP?.Root != null)
							{
								foreach (var processorDirectory in domain.BSP.ProcessorDirectories.EnsureNotNull())
								{
									if (processorDirectory.Path != null && VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxRules.Instance.CommonBSPLibraries.FirstOrDefault(library => System.IO.File.Exists(Path.Combine(processorDirectory.Path, library))) == null)
									{
										rebuildPlatform = true;
									}
								}
							}
						}
					}
				}
				string placeholderFile;
				// The single "|" evaluates ContainsPlaceholders even when reloadFailed is already
				// true, so placeholderFile is always assigned before the message uses it.
				if (!rebuildPlatform && (ContainsPlaceholders(app, workspaceModel.Toolchain, out placeholderFile) | reloadFailed))
				{
					context.ReportLine(placeholderFile + " contains placeholders. The " + platform.Name + " platform will be regenerated.", ZalmeZa.Building.OutputLineType.Raw);
					rebuildPlatform = true;
				}
				if (rebuildPlatform)
				{
					// Keying by platform name means a platform shared by several apps is
					// regenerated only once.
					platformsToRebuild[platform.Name] = platform;
				}
			}

			// With no apps and explicit generation on, every platform is regenerated so a
			// platform-only workspace still gets built.
			if (workspace.Apps.Count == 0 && generatePlatformsExplicitly)
			{
				foreach (var platform in workspace.Platforms)
				{
					platformsToRebuild[platform.Name] = platform;
				}
			}
			if (platformsToRebuild.Count > 0)
			{
				foreach (var platform in platformsToRebuild.Values)
				{
					workspaceModel.SetActivePlatform(platform.Name);
					preserved = controller.LockPlatform(platform);
					try
					{
						// Bitstream files are restored here first, then the object from
						// controller.LockPlatform is disposed. Platform regeneration can overwrite the
						// .bit/.mmi files. A null result is fine for using.
						using (PreserveBitstreamFiles(platform))
						{
							workspaceModel.GeneratePlatform(cancelEvent, XsctSession.PlatformGenerationMode.Full);
						}
					}
					finally
					{
						preserved?.Dispose();
					}
				}

				// Apps are regenerated again after platform regeneration, but only when the
				// workspace or XSCT actually lists apps.
				if (workspace.Apps.Count > 0 || (loadedApps?.Count ?? 0) > 0)
				{
					GenerateApps(workspaceModel, cancelEvent, libraryIncluded ? null : selectedApps);
				}
			}
		}

		int updatedTargets = 0;
		// Libraries (key 1) are built before ordinary apps (key 2), so an app links against
		// freshly built libraries.
		foreach (var app in workspace.Apps.OrderBy(candidate => candidate.IsLibrary ? 1 : 2))
		{
			if (selectedApps?.Contains(app.Name) == false)
			{
				continue;
			}

			bool notLoaded = loadedApps?.Contains(app.Name) == false;
			List<BuildArtifact> appArtifacts = new List<BuildArtifact>();
			app.GetBuiltArtifacts(workspaceModel.Toolchain, appArtifacts);
			foreach (var appArtifact in appArtifacts)
			{
				// Deleting an app's output when libraries changed makes its own build command
				// re-link it.
				if (!app.IsLibrary && librariesChanged && appArtifact.Path != null)
				{
					context.ReportLine("Re-linking " + appArtifact.Path + " due to updated libraries", ZalmeZa.Building.OutputLineType.Raw);
					Cleaner.DeleteFileIfExists(appArtifact.Path);
				}
				// Build commands run for loaded apps and for libraries. The artifact is recorded
				// as built after this point even when its command was skipped because the app is
				// not loaded.
				if (appArtifact.BuildCommand != null && (!notLoaded || app.IsLibrary))
				{
					using (context.LockBuildDirectory(appArtifact.BuildCommand.WorkingDirectory))
					{
						if (!ProjectBuilder.RunTool(context, context.GetCommandRunner(appArtifact.BuildCommand.RemoteHost, false), appArtifact.BuildCommand))
						{
							throw new Exception("Failed to build " + appArtifact.Title);
						}
					}
				}
				XilinxSubsystemController.RecordBuiltArtifact(context, appArtifact);
				updatedTargets++;
			}
		}

		// System projects are built only for systems owning a selected app, or all of them when no
		// selection was made.
		if (controller.Settings.BuildSystemProjects)
		{
			if (selectedSystems != null)
			{
				foreach (var system in selectedSystems)
				{
					BuildSystems(workspaceModel, workspace, system, cancelEvent);
				}
			}
			else
			{
				BuildSystems(workspaceModel, workspace, null, cancelEvent);
			}
		}

		context.ReportLine("Building up-to-date file database...", ZalmeZa.Building.OutputLineType.Raw);
		ElapsedTimer updateTimer = new ElapsedTimer();
		// Platform artifacts are recorded only after XSCT regeneration, since the quick path never
		// touched them.
		if (rebuildRequired)
		{
			foreach (var artifact in artifacts)
			{
				XilinxSubsystemController.RecordBuiltArtifact(context, artifact);
			}
			updatedTargets += artifacts.Count;
		}
		context.ReportLine(string.Format("Updated dependency database from {0} targets in {1:f0} msec", updatedTargets, updateTimer.ElapsedMilliseconds), ZalmeZa.Building.OutputLineType.Raw);
	}

	/// <summary>
	/// Builds one system project with sdcard_gen. The output directory is the project file's folder
	/// plus the configuration name. A BIF is generated when missing or when always-rebuild is set.
	/// ELF paths are collected per CPU instance, and the command line is assembled from them.
	/// Non-library apps mapped in the active configuration each contribute one --elf argument.
	/// </summary>
	private void BuildSystemProject(XsctSession workspaceModel, ParsedVitisWorkspace.ParsedSystem system, EventWaitHandle cancelEvent)
	{
		string outputDirectory = Path.Combine(Path.GetDirectoryName(system.ProjectFile), context.BuildEnv.ExpandVariables("$(ConfigurationName)"));
		Directory.CreateDirectory(outputDirectory);
		ParsedVitisWorkspace.ParsedSystemConfiguration configuration = system.ActiveConfiguration ?? throw new System.Exception("Failed to locate current configuration for " + system.Name);
		VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxVitisBuildSubsystemSettings.SystemProjectSettings systemSettings = controller.Settings.SystemProjects?.FirstOrDefault(settings => settings.SystemName == system.Name);
		// Per-system overrides of the platform and BIF paths are expanded first; the defaults
		// apply when no override is configured.
		string platformFile = context.BuildEnv.ExpandVariables(systemSettings?.PlatformFileOverride) ?? system.PlatformFile;
		string bifFile = context.BuildEnv.ExpandVariables(systemSettings?.BIFFile) ?? Path.Combine(outputDirectory, "system.bif");
		if (!File.Exists(bifFile) || controller.Settings.AlwaysRebuildBIFFiles)
		{
			// The BIF gets the distinct non-null domain names from the configuration's app
			// mappings.
			workspaceModel.GenerateBIF(bifFile, platformFile, configuration.AppMappings.Select(mapping => mapping.DomainName).WhereNotNull().Distinct().ToArray());
			if (!File.Exists(bifFile))
			{
				throw new Exception("Failed to generate " + bifFile);
			}
		}
		VitisToolchain toolchain = workspaceModel.Toolchain;
		Dictionary<string, string> elfFiles = new Dictionary<string, string>();
		foreach (var mapping in configuration.AppMappings)
		{
			if (mapping.DomainName == null || mapping.AppName == null || mapping.AppConfig == null)
			{
				continue;
			}

			ParsedVitisWorkspace.ParsedApp app = system.ContainingWorkspace.Apps.FirstOrDefault(candidate => candidate.Name == mapping.AppName) ?? throw new System.Exception("Failed to locate the '" + mapping.AppName + "' app.");
			if (app.IsLibrary)
			{
				continue;
			}

			// The mapped configuration name is preferred, then the app's active configuration. The
			// default ELF path is BaseDirectory/ConfigName/AppName.elf, replaced by
			// BuildSubdirectory/OutputName when that file exists; any exception there keeps the
			// default.
			ParsedVitisWorkspace.ParsedAppConfiguration appConfiguration = app.Configurations.FirstOrDefault(candidate => candidate.Name == mapping.AppConfig) ?? app.ActiveConfiguration ?? throw new System.Exception("Failed to locate the active configuration for " + app.Name);
			string elfFile = NativePath.CombineAll(new string[] { app.BaseDirectory, appConfiguration.Name, app.Name + ".elf" });
			try
			{
				string builtElfFile = appConfiguration.BuildSubdirectory + "/" + appConfiguration.OutputName;
				if (File.Exists(builtElfFile))
				{
					elfFile = builtElfFile;
				}
			}
			catch
			{
			}
			// Keyed by CPU instance, so a later mapping to the same CPU replaces an earlier one's
			// ELF.
			elfFiles[app.CPUInstance] = elfFile;
		}
		{
			// For example, platform p.xpfm, SysConfig sc and BIF system.bif give: --xpfm "p.xpfm"
			// --sys_config sc --bif "system.bif", then --bitstream or --no_bitstream, then --elf
			// "path,cpu" for each entry.
			string arguments = "--xpfm \"" + platformFile.WithForwardSlashes() + "\" --sys_config " + system.SysConfig + " --bif \"" + bifFile.WithForwardSlashes() + "\" ";
			string bitstreamFile = context.BuildEnv.ExpandVariables("$(FPGABitstreamFile)");
			if (!string.IsNullOrEmpty(bitstreamFile) && File.Exists(bitstreamFile))
			{
				arguments += "--bitstream \"" + bitstreamFile + "\" ";
			}
			else
			{
				arguments += "--no_bitstream ";
			}

			CommandLineAction sdCardGenCommand = new CommandLineAction
			{
				Command = Path.Combine(toolchain.Installation.BinDirectory, "sdcard_gen.bat"),
				Arguments = arguments + string.Join(" ", elfFiles.ArraySelect(elf => "--elf \"" + elf.Value.WithForwardSlashes() + "," + elf.Key + "\"")),
				WorkingDirectory = outputDirectory,
				Environment = toolchain.BuildEnvironment(null)
			};
			if (!ProjectBuilder.RunTool(context, context.GetCommandRunner(sdCardGenCommand.RemoteHost, false), sdCardGenCommand))
			{
				throw new Exception("Failed to build " + system.Name);
			}
		}
	}

	/// <summary>
	/// A null systemName means all systems. The optimized path runs sdcard_gen for each matching
	/// system; otherwise the name, possibly null, is passed straight to XSCT's BuildSystem.
	/// </summary>
	private void BuildSystems(XsctSession workspaceModel, ParsedVitisWorkspace workspace, string systemName, EventWaitHandle cancelEvent, bool forceOptimizedBuilder = false)
	{
		if (controller.Settings.UseOptimizedSystemBuilder || forceOptimizedBuilder)
		{
			foreach (var system in workspace.Systems)
			{
				if (systemName == null || system.Name == systemName)
				{
					BuildSystemProject(workspaceModel, system, cancelEvent);
				}
			}
			return;
		}
		workspaceModel.BuildSystem(systemName, cancelEvent);
	}

	/// <summary>
	/// Patches a BSP makefile once. A line containing the patch comment marks the file as already
	/// patched. At the first line matching the primary target, the result becomes: comment, the
	/// target line, a tab-indented rebuild command, an empty line, then the rebuild target label.
	/// The target's original recipe lines therefore end up under the rebuild target. Failures are
	/// only logged, so the build goes on with the unpatched file.
	/// </summary>
	private void PatchBSPMakefile(string directory)
	{
		try
		{
			string makefile = Path.Combine(directory, "Makefile");
			if (!File.Exists(makefile))
			{
				return;
			}
			string[] lines = File.ReadAllLines(makefile);
			foreach (string line in lines)
			{
				if (line.Contains(VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxRules.Instance.BSPPatchComment))
				{
					return;
				}
			}

			List<string> newLines = lines.ToList();
			VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxRules rules = VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxRules.Instance;
			for (int i = 0; i < newLines.Count; i++)
			{
				// Matching reads the unmodified lines array while inserting into newLines; the two
				// only differ after the first insertion, and the method returns right after it.
				if (rules.PrimaryBSPTarget.IsMatch(lines[i]))
				{
					newLines.Insert(i++, "#" + rules.BSPPatchComment);
					newLines.Insert(i = i + 1, "\t" + rules.BSPRebuildCommand);
					newLines.Insert(i = i + 1, "");
					newLines.Insert(i = i + 1, rules.BSPRebuildTarget + ":");
					File.WriteAllLines(makefile, newLines.ToArray());
					context.ReportLine("Patched " + makefile + " to avoid unnecessary rebuilds", ZalmeZa.Building.OutputLineType.Raw);
					return;
				}
			}
		}
		catch (System.Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to patch Makefile in " + directory);
		}
	}

	/// <summary>
	/// A null name set asks XSCT to build all apps in one call; otherwise each named app is built
	/// in turn.
	/// </summary>
	private static void GenerateApps(XsctSession workspaceModel, EventWaitHandle cancelEvent, HashSet<string> appNames)
	{
		if (appNames == null)
		{
			workspaceModel.BuildApp(null, cancelEvent);
			return;
		}
		foreach (string appName in appNames)
		{
			workspaceModel.BuildApp(appName, cancelEvent);
		}
	}

	/// <summary>
	/// Mirrors Build's branching: a text entry cleans one platform, a list entry cleans named
	/// systems, and a template entry cleans the chosen apps. Any other entry forgets every
	/// workspace artifact and cleans every app that XSCT has loaded.
	/// </summary>
	private void Clean(XsctSession workspaceModel, ParsedVitisWorkspace workspace, ProjectEntry entry, EventWaitHandle cancelEvent)
	{
		ParsedVitisWorkspace.ParsedPlatform platform;
		ProjectEntry.TextEntry textEntry = entry as ProjectEntry.TextEntry;
		if (textEntry != null)
		{
			platform = workspace.Platforms.FirstOrDefault(candidate => candidate.Name == textEntry.Text) ?? throw new System.Exception("Could not find the '" + textEntry.Text + "' platform.");
			workspaceModel.SetActivePlatform(platform.Name);
			workspaceModel.CleanPlatform();
			return;
		}
		ProjectEntry.ListEntry listEntry = entry as ProjectEntry.ListEntry;
		if (listEntry != null)
		{
			foreach (string systemName in listEntry.Items.EnsureNotNull())
			{
				workspaceModel.CleanSystem(systemName, cancelEvent);
			}
			return;
		}
		ProjectEntry.TemplateEntry templateEntry = entry as ProjectEntry.TemplateEntry;
		if (templateEntry != null)
		{
			foreach (IIdentifiable template in templateEntry.Templates.EnsureNotNull())
			{
				if (template is ParsedVitisWorkspace.ParsedApp app)
				{
					// The workspace lookup only validates the name; the template's own app
					// instance is used for artifacts and cleaning.
					if (workspace.Apps.FirstOrDefault(candidate => candidate.Name == app.Name) == null)
					{
						throw new System.Exception("No app matches " + app.Name);
					}
					var appArtifacts = new List<BuildArtifact>();
					app.GetBuiltArtifacts(workspaceModel.Toolchain, appArtifacts);
					foreach (var appArtifact in appArtifacts)
					{
						// Forgetting the artifact first means the next build does not treat it as
						// up to date.
						XilinxSubsystemController.ForgetArtifact(context, appArtifact);
						// Artifacts with makefiles are cleaned by rerunning their build command
						// with "clean" appended to a clone; the rest fall back to XSCT CleanApp,
						// which runs once per such artifact.
						if (appArtifact.HasMakefiles() && appArtifact.BuildCommand != null)
						{
							CommandLineAction commandLineAction = appArtifact.BuildCommand.Clone();
							commandLineAction.AppendArguments("clean");
							if (!ProjectBuilder.RunTool(context, context.GetCommandRunner(commandLineAction.RemoteHost, false), commandLineAction))
							{
								throw new System.Exception("Failed to build " + appArtifact.Title);
							}
						}
						else
						{
							workspaceModel.CleanApp(app.Name, cancelEvent);
						}
					}
				}
			}
			return;
		}
		foreach (BuildArtifact artifact in workspace.GetAllArtifacts(workspaceModel.Toolchain))
		{
			XilinxSubsystemController.ForgetArtifact(context, artifact);
		}
		HashSet<string> loadedApps = GetActiveApps(workspaceModel, cancelEvent, workspace.Apps.Count > 0);
		foreach (ParsedVitisWorkspace.ParsedApp app in workspace.Apps)
		{
			if (loadedApps?.Contains(app.Name) ?? true)
			{
				workspaceModel.CleanApp(app.Name, cancelEvent);
			}
		}
	}

	/// <summary>
	/// Returns the app names XSCT currently has loaded, never null. A failed query counts as empty.
	/// If apps were expected but none are reported, the workspace is re-imported from the project
	/// directory and queried once more, and that second query's exceptions propagate.
	/// </summary>
	private HashSet<string> GetActiveApps(XsctSession workspaceModel, System.Threading.EventWaitHandle cancelEvent, bool expectApps)
	{
		HashSet<string> activeApps;
		try
		{
			activeApps = workspaceModel.GetAppList(cancelEvent).ToHashSet<string>(null);
		}
		catch
		{
			activeApps = new HashSet<string>();
		}
		if (activeApps.Count == 0 && expectApps)
		{
			context.ReportLine("XSCT reported no active apps. Trying to re-import the workspace...", ZalmeZa.Building.OutputLineType.Raw);
			workspaceModel.ImportProjects(context.ProjectDirectory);
			activeApps = workspaceModel.GetAppList(cancelEvent).ToHashSet<string>(null);
		}
		return activeApps;
	}

	/// <summary>
	/// Searches an app's existing makefiles for its own directory path with "/_sdk" appended,
	/// ignoring case; for example a makefile in C:\ws\app\Debug is searched for
	/// "C:/ws/app/Debug/_sdk". On a match, file holds that makefile's path; otherwise it is null.
	/// </summary>
	private static bool ContainsPlaceholders(ParsedVitisWorkspace.ParsedApp app, VitisToolchain toolchain, out string file)
	{
		var artifacts = new List<BuildArtifact>();
		app.GetBuiltArtifacts(toolchain, artifacts);
		foreach (var artifact in artifacts)
		{
			if (artifact.Makefiles == null)
			{
				continue;
			}

			// A listed file that does not exist is skipped, so files after it are still checked.
			foreach (string path in artifact.Makefiles)
			{
				file = path;
				if (!File.Exists(path))
				{
					continue;
				}
				string placeholder = Path.GetFullPath(Path.GetDirectoryName(path)).Replace('\\', '/') + "/_sdk";
				if (File.ReadAllText(path).IndexOf(placeholder, StringComparison.InvariantCultureIgnoreCase) != -1)
				{
					return true;
				}
			}
		}
		file = null;
		return false;
	}

	public override bool CleanProject(System.Threading.EventWaitHandle cancelEvent)
	{
		return RunWithWorkspace(Clean, cancelEvent);
	}

	private PreservedFile PreserveFile(string path)
	{
		return new PreservedFile(context, path);
	}
}

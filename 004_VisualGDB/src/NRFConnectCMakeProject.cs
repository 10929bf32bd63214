/*
 * Project model for a board-based CMake project: it sorts the CMake targets into a TargetSet,
 * builds the root tree node from it, and adds board and overlay nodes to the tree. collectFileInfo
 * runs on each model update and also as a check in CanReuseCache. OnBeforeBuild snapshots some
 * build-directory files and OnCodeModelPreview restores them once, so the two must run in that
 * order. The configuration dialog rebuilds the configuration list from the boards the user checks.
 * CopyBoardDirectory copies a board into the project and then reconfigures it cleanly.
 */
using BSPEngine;
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;
using Dravidor.ProjectSystems.BaseTypes;
using GardaTec.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VisualGDB;
using VisualGDB.CMakeClient;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.ExternalProjectSubsystems.Embedded.NRFConnect;
using CMakeBuildSubsystemSettings = VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings;

partial class NRFConnectCMakeProject : CMakeProject, IHighLevelHeaderDiscoveryTipProvider, IBuildSettingsAccesor
{
	/// <summary>
	/// Accepts only embedded toolchains matching one of the two semicolon-separated names.
	/// </summary>
	static readonly ToolchainFilter s_ToolchainFilter;

	CMakeBuildSubsystemSettings.NRFConnectSettings m_Settings;
	string m_BuildDirectory;
	CMakeProjectModel.FileSnapshot[] m_OverwrittenFiles;
	IHighLevelHeaderDiscoveryTip m_SysCallAssistantTip;

	static NRFConnectCMakeProject()
	{
		s_ToolchainFilter = new ToolchainFilter(ToolchainType.Embedded, "arm-none-eabi;arm-eabi", null);
	}

	public NRFConnectCMakeProject(CMakeProjectService host, VisualGDBProjectSettings2 settings, CMakeBuildSubsystemSettings.NRFConnectSettings des) : base(host, settings)
	{
		m_Settings = des;
		ForceBuildBeforeDebug = true;
		SourceFileSettings = new BindingFactory();
	}

	public TargetSet CurrentTargets { get; private set; }

	/// <summary>
	/// Reuses the existing root node when it accepts the new TargetSet, and otherwise creates one;
	/// the icon is then set from loadFailed. Any exception is logged and the base target model is
	/// returned instead.
	/// </summary>
	protected override CMakeTargetItem UpdateTargetModel(ProjectModel2 model, bool loadFailed, ProjectStateData details, CMakeConfiguration configuration)
	{
		try
		{
			var fileInfo = collectFileInfo(model);
			fileInfo.ConnectToModels();

			// Discovery results come only from a StringListSettings state; any other state clears
			// them.
			if (details is StringListSettings ll)
				fileInfo.AppLibraryTargets.DiscoveryResults = ll.Entries;
			else
				fileInfo.AppLibraryTargets.DiscoveryResults = null;

			// UpdateFilter refuses a set that lacks either main target, so a new root is built,
			// and its constructor throws into the catch below.
			if ((RootNode as MainElfTarget)?.UpdateFilter(fileInfo) != true)
				RootNode = new MainElfTarget(this, fileInfo);
			CurrentTargets = fileInfo;
			(RootNode as MainElfTarget)?.SetEnabled(!loadFailed);
			return (MainElfTarget)RootNode;
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "Failed to build ESP-IDF-specific CMake target model");
			return base.UpdateTargetModel(model, loadFailed, details, configuration);
		}
	}

	private static TargetSet collectFileInfo(ProjectModel2 model)
	{
		var ret = new TargetSet();
		var rules = AppHost.FrameworkCatalog.NrfTools.Rules.Value;

		foreach (var conf in model.Projects)
		{
			// A project counts as kernel when its name matches the kernel rule; a null name is
			// matched as empty.
			bool isKernel = rules.ZephyrKernelProject.IsMatch(conf.Name ?? "");
			if (isKernel)
				ret.ZephyrKernelTargets.Files = conf.link_libraries;
			else if (ret.AppLibraryTargets.Files == null)
				ret.AppLibraryTargets.Files = conf.link_libraries;

			foreach (var t in conf.Targets)
			{
				// Every target gets a fresh TargetData, which AppComponentTarget.UpdateFilter
				// later reads for its module name.
				var cache = new TargetData();
				t.State = cache;
				// The first static library in a non-kernel project whose name matches the main app
				// rule becomes AppTarget and joins no group.
				if (ret.AppTarget == null && !isKernel)
				{
					if (t.RawModel?.type == "STATIC_LIBRARY")
					{
						if (rules.MainAppTarget.IsMatch(t.RawModel?.name ?? ""))
						{
							ret.AppTarget = t;
							continue;
						}
					}
				}

				// Likewise, the first matching executable in a kernel project becomes ELFTarget; a
				// kernel executable that fails the rule, or any later match, falls through to
				// NonAppComponent.
				if (ret.ELFTarget == null && isKernel)
				{
					if (t.RawModel?.type == "EXECUTABLE")
					{
						if (rules.MainOutputTarget.IsMatch(t.RawModel?.name ?? ""))
						{
							ret.ELFTarget = t;
							continue;
						}
					}
				}

				if (t.RawModel?.type == "STATIC_LIBRARY")
				{
					if (t.RawModel.name != null && t.SourceDirectory != null)
					{
						// When no backtrace entry matches, FirstOrDefault yields an empty entry (a
						// struct) whose StatementName is null, so no module is taken.
						string module = t.BacktraceEntries?.FirstOrDefault(n => n.StatementName == "zephyr_library").StatementName;
						if (module != null)
						{
							var moduleName = PathUtil2.ToFullPath(t.SourceDirectory);
							// The module name is the full form of the source directory, recorded
							// only when the raw target name ends with an underscore followed by
							// it.
							if (t.RawModel.name.EndsWith("_" + moduleName))
								cache.Module = moduleName;
						}
					}

					// Remaining static libraries go to the kernel or the app library group by
					// their project; all other target types go to NonAppComponent.
					if (isKernel)
						ret.ZephyrKernelTargets.AddTarget(t);
					else
						ret.AppLibraryTargets.AddTarget(t);
				}
				else
					ret.NonAppComponent.AddTarget(t);
			}
		}
		return ret;
	}

	public static PropertyDictionary CreateDebugProperties()
	{
		// Builds a new dictionary on each call, with two keys that are both set to "y".
		var conf = new PropertyDictionary();

		conf.Entries = new PropertyDictionary.KeyValue[]
		{
			new PropertyDictionary.KeyValue() { Key = "DEBUG_OPTIMIZATIONS", Value = "y" },
			new PropertyDictionary.KeyValue() { Key = "THREAD_MONITOR", Value = "y" },
		};
		return conf;
	}

	protected override CMakeEditManager CreateTargetTracker()
	{
		return new ZephyrTarget(this);
	}

	protected override void OnBeforeBuild(CMakeConfiguration configuration, BuildEnvironment2 environment)
	{
		base.OnBeforeBuild(configuration, environment);
		// Kept so that FixupBuildDirectory can use it once the code model preview arrives.
		m_BuildDirectory = configuration.BuildDirectory;
		// Each rule path is combined with the build directory; for example, entry "x" with build
		// directory B gives a snapshot of B\x.
		m_OverwrittenFiles = AppHost.FrameworkCatalog.NrfTools.Rules.Value.ExcessivelyOverwrittenFiles
			.Select(f => new CMakeProjectModel.FileSnapshot(Path.Combine(configuration.BuildDirectory, f)))
			.ToArray();
	}

	protected override void OnCodeModelPreview(CodeModelResult snapshot)
	{
		// Interlocked.Exchange takes the snapshots and clears the field in one step, so they are
		// restored at most once per build even if previews repeat.
		foreach (var file in Interlocked.Exchange(ref m_OverwrittenFiles, null).EnsureNotNull())
			file.Restore();
		base.OnCodeModelPreview(snapshot);
		NRFConnectHelpers.FixupBuildDirectory(m_BuildDirectory, Context);
	}

	protected override bool CanReuseCache(CodeModelResult snapshot, CMakeConfiguration configuration, BuildConfigurationBase context)
	{
		// No reuse without a snapshot or when the project is not up to date.
		if (snapshot == null || !IsUpToDate(false, context))
			return false;

		try
		{
			// The targets are collected only as a check: if sorting or connecting them throws, the
			// cache is refused and the model is rebuilt.
			collectFileInfo(snapshot.Model).ConnectToModels();
			return true;
		}
		catch
		{
			return false;
		}
	}

	public CachedProjectInfo CachedInfo { get; private set; }

	protected override void OnBeforeStateApplied(PathSegments engine, CMakeConfiguration configuration, NodeMode mode)
	{
		base.OnBeforeStateApplied(engine, configuration, mode);
		try
		{
			// Replaced each time state is applied; a failure is logged and leaves the previous
			// value in place.
			CachedInfo = new CachedProjectInfo() { BuildDirectory = configuration.BuildDirectory, MainSourceDirectory = configuration.SourceDirectory, Variables = configuration.Variables };
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to save cached NRFConnect project info");
		}
	}

	protected override List<VisualGDBConfiguration> ShowConfigurationDialog(RuntimeConfigurationSet owner, out bool haveOldPlatforms)
	{
		try
		{
			// Board names of the configurations that have a platform, passed to the platform
			// source.
			var oldPlatforms = ProjectSettings.Configurations.Where(c => c.PlatformName != null).Select(c => (c.ProjectSettingsExtension as NRFConnectProjectSubsystemSettingsExtension)?.BoardName).WhereNotNull().ToArray();
			// Throwing here lands in the catch below, which shows the error and returns null.
			var nrf = NRFConnectHelpers.GetSdkInfo(Context).Path ?? throw new Exception("Could not locate the NRFConnect SDK directory");

			string workspaceDir = null;
			// A set board root is expanded and resolved against the project directory.
			if (Context.Configuration.Project is NRFConnectProjectSubsystemSettings nsettings && !string.IsNullOrEmpty(nsettings.BoardRoot))
				workspaceDir = Path.Combine(Context.ProjectDirectory, Context.BuildEnv.ExpandVariables(nsettings.BoardRoot));

			var platformDialog = new EmbeddedPlatformsWindow(new NRFConnectPlatformSource(nrf, oldPlatforms, workspaceDir));

			// A cancelled or closed dialog returns null with haveOldPlatforms false.
			if (!AppHost.ShowDialog(platformDialog).GetValueOrDefault())
			{
				haveOldPlatforms = false;
				return null;
			}

			var newConfigurations = new List<VisualGDBConfiguration>();
			var platforms = platformDialog.CheckedPlatforms.ToHashSet();
			var used = new HashSet<string>();
			haveOldPlatforms = false;
			// Example: with configurations for boards A and B, and B and C checked, B is kept, A
			// is dropped and C is added. Configurations without a platform always stay, and
			// haveOldPlatforms ends true whenever a board is dropped or added.
			foreach (var c in ProjectSettings.Configurations)
			{
				if (c.PlatformName == null)
					newConfigurations.Add(c);
				else if ((c.ProjectSettingsExtension as NRFConnectProjectSubsystemSettingsExtension) is NRFConnectProjectSubsystemSettingsExtension ext && platforms.Contains(ext.BoardName ?? ""))
				{
					newConfigurations.Add(c);
					used.Add(ext.BoardName);
				}
				else
					haveOldPlatforms = true;
			}

			// New configurations share the first debug settings override found among the existing
			// ones, or none.
			var debugSettings = ProjectSettings.Configurations.Select(c => c.DebugSettingsOverride).WhereNotNull().FirstOrDefault();
			foreach (var p in platforms.Except(used))
			{
				newConfigurations.Add(new VisualGDBConfiguration
				{
					PlatformName = p,
					ProjectSettingsExtension = new NRFConnectProjectSubsystemSettingsExtension { BoardName = p },
					DebugSettingsOverride = debugSettings
				});
				haveOldPlatforms = true;
			}

			return newConfigurations;
		}
		catch (Exception ex)
		{
			Dialogs2.ShowException(ex);
			haveOldPlatforms = false;
			return null;
		}
	}

	public override IEnumerable<IIdentifiable> GetExtraProjectSections()
	{
		var result = base.GetExtraProjectSections();

		// The overlay node appears only when the active configuration carries this extension.
		var ext = ((ProjectContext4)Context)?.Configuration.Project.Extension as NRFConnectProjectSubsystemSettingsExtension;
		if (ext != null)
			result = result.PrependSlow(new DeviceTreeOverlayItem(this, ext));

		var boardDir = CMakeCache?.GetValue("BOARD_DIR");
		if (!string.IsNullOrEmpty(boardDir))
		{
			string name = CMakeCache?.GetValue("BOARD") ?? "Board";
			// Prepended after the overlay node, so it comes first; it owns local files unless
			// BOARD_DIR equals the ZEPHYR_BASE cache value.
			var model = new BoardTarget(boardDir, name, !NativePath.ArePathsEqual(boardDir, CMakeCache.GetValue("ZEPHYR_BASE")));
			RefreshNode<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>(model, true);
			result = result.PrependSlow<IIdentifiable>(model);
		}
		return result;
	}

	public override IHighLevelHeaderDiscoveryTip TryGetHighLevelHeaderDiscoveryTip(GalleRio.CppEngine.MissingHeaderFile[] missingHeaderFiles, bool userHasJustFixedSomething)
	{
		// Only a missing header by that name triggers the tip; the tip is made on first need and
		// reused afterwards, and other cases get null.
		var missingFile = missingHeaderFiles?.FirstOrDefault(f => PathUtil2.ToFullPath(f.Name).ToLower() == "syscall_list.h");

		if (missingFile != null)
		{
			if (m_SysCallAssistantTip == null)
				m_SysCallAssistantTip = new CMakeProjectModel.SysCallAssistantTip(this);
			return m_SysCallAssistantTip;
		}

		return null;
	}

	public void CopyBoardDirectory(BoardTarget model)
	{
		var ext = ((ProjectContext4)Context)?.Configuration.Project as NRFConnectProjectSubsystemSettings ?? throw new Exception("Undefined project settings extension");
		var boardDir = model.Location.FullPath;
		// Example: board directory C:\s\boards\arm\b1 gives dir C:\s and relative name
		// boards\arm\b1; a board not three levels under a boards directory is refused below.
		var dir = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(boardDir)));
		var relativeName = NativePath.GetRelativePath2(dir, boardDir, false);
		if (!relativeName.StartsWith("boards\\"))
			throw new Exception($"The board directory ({relativeName} under {dir}) doesn't start with 'boards'");
		// A null BoardRoot defaults to $(ProjectDir), so the copy lands under the project
		// directory plus the relative name.
		var destination = Path.Combine(Context.ProjectDirectory, Context.BuildEnv.ExpandVariables(ext.BoardRoot ?? "$(ProjectDir)"), relativeName);
		// Declining to overwrite throws OperationCanceledException before anything is copied.
		if (Directory.Exists(destination) && !Dialogs2.AskYesNo($"{destination} already exists. Overwrite it?"))
			throw new OperationCanceledException();

		Directory.CreateDirectory(destination);
		Cleaner.CopyDirectoryTree(model.Location.FullPath, destination, null);
		// BoardRoot is set only after the copy succeeds, so the setting points at where the copy
		// was placed.
		if (ext.BoardRoot == null)
			ext.BoardRoot = "$(ProjectDir)";
		Reconfigure(ReloadMode.ReloadModeClean);
		Dialogs2.ShowMessage($"Board directory copied to {destination}.\nYou can now edit its contents to apply changes specific to your board.");
	}

	/// <summary>
	/// The device tree overlay files of the project (DTC overlays), kept relative to the project's
	/// directory in the active platform's settings; a change is saved and the project
	/// reconfigured, so the build takes the new list.
	/// </summary>
	public class DeviceTreeOverlayItem : ItemFolder
	{
		readonly NRFConnectCMakeProject m_Owner;
		readonly NRFConnectProjectSubsystemSettingsExtension m_Extension;

		public DeviceTreeOverlayItem(NRFConnectCMakeProject owner, NRFConnectProjectSubsystemSettingsExtension ext)
			: base("DTC Overlay Files", new FolderInfo(Path.GetDirectoryName(owner.ProjectSettings.SavedFileName), PathKind.Directory))
		{
			m_Owner = owner;
			m_Extension = ext;
			ItemKind = CMakeImageIndex.File_Generic;
			FileFilter = new Dravidor.GUI.Portable.Services.MultiFileBrowseRequest("Add Device Tree Overlay Files", "DTC overlay files (*.overlay)|*.overlay", Path.GetDirectoryName(owner.ProjectSettings.SavedFileName));
			// Named after the project file; for example, proj.ext gives proj.overlay.
			string fileName = Path.GetFileNameWithoutExtension(owner.ProjectFilePath) + ".overlay";
			ItemTemplates = new AddNewProjectItemWindow.Item[]
			{
				new AddNewProjectItemWindow.Item
				{
					Name = "Device Tree Overlay File",
					FileNameBase = fileName,
					Type = AddNewProjectItemWindow.ItemType.GenericFile,
					Tag = new FileTemplate
					{
						FileName = fileName,
						Contents = "/* This is a sample DTC overlay file.\r\n   See https://docs.zephyrproject.org/latest/guides/dts/howtos.html#set-devicetree-overlays for more details */\r\n\r\n&spi0 {\r\n\tstatus = \"okay\";\r\n};"
					},
				}
			};
		}

		public override string UniqueID => "nrfconnect://overlay_files";

		string[] OverlayFiles
		{
			get => m_Extension.OverlayFiles;
			// Every assignment saves settings, reconfigures and raises a change, so each edit
			// below assigns once.
			set
			{
				m_Extension.OverlayFiles = value;
				m_Owner.SaveSettings();
				m_Owner.Reconfigure();
				OnChanged();
			}
		}

		public override IEnumerable<ComponentEntry> GetItems() => OverlayFiles.EnsureNotNull().Select(f => PathResolver.CreateEntry(f)).ToArray();

		/// <summary>
		/// A file that is listed already is not added twice.
		/// </summary>
		public override void AddFiles(string[] fullPaths)
		{
			var files = OverlayFiles.EnsureNotNull().ToList();
			// Paths are stored relative, as returned by PathResolver.GetRelativePath.
			files.AddRange(fullPaths.Select(f => PathResolver.GetRelativePath(f)).Where(f => !files.Contains(f)).ToArray());
			OverlayFiles = files.ToArray();
		}

		public override void RemoveItem(ComponentEntry item)
		{
			var files = OverlayFiles.EnsureNotNull().ToList();
			// The match is exact and case-sensitive; nothing is saved or reconfigured when nothing
			// matched.
			if (files.RemoveAll(f => StringComparer.InvariantCulture.Compare(f, item.Path) == 0) > 0)
				OverlayFiles = files.ToArray();
		}

		/// <summary>
		/// The directory part of the entry stays; an entry without one becomes the new name.
		/// </summary>
		public override NodeResult RenameItem(ComponentEntry item, string newName)
		{
			var files = OverlayFiles.EnsureNotNull().ToArray();
			for (int i = 0; i < files.Length; i++)
			{
				if (StringComparer.InvariantCulture.Compare(files[i], item.Path) != 0)
					continue;

				var old = files[i];
				var leaf = old.LastIndexOfAny(new[] { '\\', '/' });
				// Example: renaming "dts\a.overlay" to "b.overlay" gives "dts\b.overlay"; only the
				// first matching entry changes.
				files[i] = leaf == -1 ? newName : old.Substring(0, leaf + 1) + newName;
				OverlayFiles = files;
				return new NodeResult { OldPath = new BrowseSettings(PathResolver.CreateEntry(old).FullPath), NewPath = new BrowseSettings(PathResolver.CreateEntry(files[i]).FullPath) };
			}

			// No matching entry means nothing is saved and an empty result is returned.
			return default(NodeResult);
		}
	}

	/// <summary>
	/// The directories and cache variables of the last configure run, which the edit manager adds
	/// new libraries under.
	/// </summary>
	public partial class CachedProjectInfo
	{
		public string BuildDirectory;
		public string MainSourceDirectory;
		public List<CMakeConfiguration.CMakeVariable> Variables;
	}
}

/*
 * Builds the nRF Connect project view from the CMake code model. ParseRuntimeModelInternal sorts
 * each target into a main executable, an app library, Zephyr-side libraries, other libraries and
 * the rest. CreateProjectModel wraps that model in an ElfComponent root node, reusing the existing
 * root when it accepts the new model. Around that, the class wraps listed SDK files in
 * FileProtection objects on load and restores them on release, turns the board selection dialog
 * into one configuration per board, adds overlay and board folder nodes to the tree, and can copy
 * a board directory into the project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;
using Dravidor.PropertyEngine;
using VisualGDB;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.ExternalProjectSubsystems.Embedded.NRFConnect;
using VisualGDBProjectHelpers;

internal class NRFConnectSubsystem : ProjectContext3, IHighLevelHeaderDiscoveryTipProvider, IBuildSettingsAccesor
{
	readonly VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.NRFConnectSettings extraSettings;
	string m_SdkDirectory;
	FileProtection.ProtectedFile[] m_ProtectedFiles;
	IHighLevelHeaderDiscoveryTip m_SyscallListTip;

	public NRFConnectSubsystem(ProjectHost project, VisualGDBProjectSettings2 initialSettings, VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.NRFConnectSettings ExtraSettings) : base(project, initialSettings)
	{
		this.extraSettings = ExtraSettings;
		CanBuild = true;
		TargetFactory = new StaticLibraryTargetFactory();
	}

	public ProjectTargetModel ActiveModel { get; private set; }

	protected override TargetProjectItem CreateProjectModel(ExtendedCodeModel runtimeObject, bool parsePartial, ConfigurationSource llbProvider, SdkEnvironment environment)
	{
		try
		{
			var model = ParseRuntimeModelInternal(runtimeObject);
			model.ReadMultiTargetDebugSettings();

			if (llbProvider is SettingsBasedConfigInfo cfg)
				model.PrebuiltLibs.ApplicationConfig = cfg.ApplicationName;
			else
				model.PrebuiltLibs.ApplicationConfig = null;

			// A null or non-ElfComponent root yields null, which also forces a new root; an
			// existing root that accepts the model adopts it in place.
			if ((RootItem as ElfComponent)?.IsTargetOrConfigStillValid(model) != true)
				RootItem = new ElfComponent(this, model);
			ActiveModel = model;

			(RootItem as ElfComponent)?.SetDebugEnabled(parsePartial);
			// RootItem is an ElfComponent here whichever branch ran above.
			return (ElfComponent)RootItem;
		}
		catch (Exception ex)
		{
			ApplicationLog.Logger.ReportInternalWarning(ex, "Failed to build ESP-IDF-specific CMake target model");
			// Any failure while classifying targets is logged and the project falls back to the
			// base model.
			return base.CreateProjectModel(runtimeObject, parsePartial, llbProvider, environment);
		}
	}

	private static ProjectTargetModel ParseRuntimeModelInternal(ExtendedCodeModel runtimeObject)
	{
		ProjectTargetModel model = new ProjectTargetModel();

		VendorSDKManager.Backend.NRFConnect.NRFConnectRules rules = AppHost.RegistryInstance.SDKs.NRFConnect.Rules;
		foreach (ExtendedCodeModel.ProjectItemInfo model_p in runtimeObject.Projects)
		{
			// A project counts as Zephyr when its name matches the kernel rule; a null name is
			// tested as an empty string.
			var isZephyr = rules.ZephyrKernelProject.IsMatch(model_p.Name ?? "");

			// The last Zephyr project's lists file becomes the global script, while only the first
			// non-Zephyr project's file is kept for prebuilt libraries.
			if (isZephyr)
				model.Global.script = model_p.ListsFile;
			else if (model.PrebuiltLibs.script == null)
				model.PrebuiltLibs.script = model_p.ListsFile;

			foreach (var target in model_p.Targets)
			{
				var extra = new NRFTargetMetadata();

				// Each target gets a fresh metadata tag that replaces any earlier one, so
				// AppComponent can later read ExtraConfigName from it.
				target.Tag = extra;
				// Only the first matching static library from a non-Zephyr project becomes the
				// app, and only the first matching executable from a Zephyr project becomes main;
				// later matches fall through to the groups below.
				if (model.App == null && !isZephyr && target.Info?.type == "STATIC_LIBRARY" && rules.MainAppTarget.IsMatch(target.Info?.name ?? ""))
				{
					model.App = target;
					continue;
				}

				if (model.Main == null && isZephyr && target.Info?.type == "EXECUTABLE"
					&& rules.MainOutputTarget.IsMatch(target.Info?.name ?? ""))
				{
					model.Main = target;
					continue;
				}

				if (target.Info?.type == "STATIC_LIBRARY")
				{
					if (target.Info.name != null && target.SourceDirectory != null)
					{
						// Static libraries declared through zephyr_library whose name ends in an
						// underscore plus their source folder's name take that folder name as
						// ExtraConfigName; a target lib_foo in a folder named foo gets foo.
						if (target.Backtrace?.FirstOrDefault(i => i.StatementName == "zephyr_library")?.StatementName != null)
						{
							var config = PathHelper2.GetFileName(target.SourceDirectory);

							if (target.Info.name.EndsWith($"_{config}"))
								extra.ExtraConfigName = config;
						}
					}

					if (isZephyr)
						model.Global.Add(target);
					else
						model.PrebuiltLibs.Add(target);
				}
				else
				{
					// Executables not chosen as main, and targets with no info, land here.
					model.Other.Add(target);
				}
			}
		}
		return model;
	}

	public static PropertyDictionary CreateDefaultProperties()
	{
		PropertyDictionary props = new PropertyDictionary();
		// Each call returns a new dictionary with both keys set to y.
		props.Entries = new PropertyDictionary.KeyValue[]
		{
			new PropertyDictionary.KeyValue()
			{
				Key = "DEBUG_OPTIMIZATIONS",
				Value = "y"
			},
			new PropertyDictionary.KeyValue()
			{
				Key = "THREAD_MONITOR",
				Value = "y"
			}
		};
		return props;
	}

	protected override RuntimeModelDependencyChecker CreateExtensionFactory()
	{
		return new ZephyrLibraryTarget(this);
	}

	static CompilerDetectionFingerprint nrfFingerPrint = new CompilerDetectionFingerprint(BSPEngine.ToolchainType.ARM_Eabi,
			"arm-none-eabi;arm-eabi", null);

	protected override void LoadFromConfiguration(SdkEnvironment environment, LoadOptions options)
	{
		base.LoadFromConfiguration(environment, options);
		m_SdkDirectory = environment.SdkDirectory;
		// The SDK directory is kept so ReleaseResources can release the same SDK; each listed file
		// path is taken relative to that directory.
		m_ProtectedFiles = AppHost.RegistryInstance.SDKs.NRFConnect.Rules.ExcessivelyOverwrittenFiles
			.Select(f => new FileProtection.ProtectedFile(Path.Combine(environment.SdkDirectory, f)))
			.ToArray();
	}

	protected override void ReleaseResources(ParsedModel model)
	{
		// Exchange takes the array and clears the field in one step, so a second release restores
		// nothing; EnsureNotNull covers the already-cleared case.
		foreach (var file in Interlocked.Exchange(ref m_ProtectedFiles, null).EnsureNotNull())
			file.Restore();

		base.ReleaseResources(model);
		SdkLocator.Release(m_SdkDirectory, ProjectDeclaration);
	}

	protected override bool CanBuildProject(ParsedModel model, SdkEnvironment environment, BuildContext context)
	{
		if (model != null && CheckPrerequisites(false, context))
		{
			try
			{
				// The model is parsed only to see whether it throws; an exception, a null model or
				// failed prerequisites all give false.
				ParseRuntimeModelInternal(model.CodeModel).ReadMultiTargetDebugSettings();
				return true;
			}
			catch
			{
				return false;
			}
		}

		return false;
	}

	public CachedProjectInfo CachedInfo { get; private set; }

	protected override void OnSaveState(ProjectFile file, SdkEnvironment environment, ConfigurationStatus status)
	{
		base.OnSaveState(file, environment, status);
		try
		{
			// Failures are logged rather than thrown, leaving the previous CachedInfo in place.
			CachedInfo = new CachedProjectInfo { SdkDirectory = environment.SdkDirectory, ToolchainID = environment.ToolchainID };
		}
		catch (Exception ex)
		{
			ApplicationLog.Logger.ReportInternalWarning(ex, "failed to save cached NRFConnect project info");
		}
	}

	protected override List<VisualGDBConfiguration> ShowPlatformSelection(RuntimeConfigurationInfo info, out bool changed)
	{
		try
		{
			// Board names of existing platform configurations preselect the dialog.
			string[] selectedBoards = ProjectSettings.Configurations
				.Where(c => c.PlatformName != null)
				.Select(c => (c.ProjectSettingsExtension as NRFConnectProjectSubsystemSettingsExtension)?.BoardName)
				.WhereNotNull()
				.ToArray();

			// The SDK root must be found before the dialog opens; otherwise the error is shown and
			// the method returns null.
			string sdkDir = SdkLocator.Locate(ProjectDeclaration).SdkRoot;
			if (sdkDir == null)
				throw new Exception("Could not locate the NRFConnect SDK directory");

			string boardRoot = null;
			var settings = ((ProjectFileBase)ProjectDeclaration).Settings.Subsystem as NRFConnectProjectSubsystemSettings;
			if (settings != null && !string.IsNullOrEmpty(settings.BoardRoot))
				boardRoot = Path.Combine(ProjectDeclaration.ProjectDirectory, ProjectDeclaration.Macros.Expand(settings.BoardRoot));

			var window = new EmbeddedPlatformsWindow(new BoardSelectionContext(sdkDir, selectedBoards, boardRoot));
			// A cancelled or closed dialog changes nothing and returns null.
			if (!AppHost.ShowDialog(window).GetValueOrDefault())
			{
				changed = false;
				return null;
			}

			var result = new List<VisualGDBConfiguration>();
			var checkedBoards = window.CheckedPlatforms.ToHashSet(null);
			var existingBoards = new HashSet<string>();
			changed = false;

			// Configurations without a platform are always kept; a platform configuration stays
			// only if its board is still checked, and dropping one marks the result changed. With
			// boards A and B configured and B and C checked, B is kept, A is dropped and C is
			// added below.
			foreach (var cfg in ProjectSettings.Configurations)
			{
				if (cfg.PlatformName == null)
				{
					result.Add(cfg);
				}
				else
				{
					if (cfg.ProjectSettingsExtension is NRFConnectProjectSubsystemSettingsExtension ext && checkedBoards.Contains(ext.BoardName ?? ""))
					{
						result.Add(cfg);
						existingBoards.Add(ext.BoardName);
						continue;
					}

					changed = true;
				}
			}

			// New configurations share the first debug settings override found on any existing
			// configuration, or get none.
			var debugSettings = ProjectSettings.Configurations.Select(c => c.DebugSettingsOverride).WhereNotNull().FirstOrDefault();
			foreach (var board in checkedBoards.Except(existingBoards))
			{
				result.Add(new VisualGDBConfiguration
				{
					PlatformName = board,
					ProjectSettingsExtension = new NRFConnectProjectSubsystemSettingsExtension { BoardName = board },
					DebugSettingsOverride = debugSettings
				});
				changed = true;
			}

			return result;
		}
		catch (Exception ex)
		{
			Dialogs2.ShowError(ex);
			changed = false;
			return null;
		}
	}

	public override IEnumerable<ProjectItem> GetProjectItems()
	{
		var projectItems = base.GetProjectItems();

		var settings = (ProjectDeclaration == null ? null : ((ProjectFileBase)ProjectDeclaration).Settings.Subsystem.Extension) as NRFConnectProjectSubsystemSettingsExtension;

		if (settings != null)
		{
			// The overlay editor appears only when the subsystem settings carry the nRF Connect
			// extension.
			projectItems = projectItems.PrependSlow(new OverlayFilesEditor(this, settings));
		}

		var RuntimeConfig = RuntimeModel?.GetConfigValue("BOARD_DIR");

		if (!string.IsNullOrEmpty(RuntimeConfig))
		{
			var Board = new BoardComponent(RuntimeConfig, RuntimeModel?.GetConfigValue("BOARD") ?? "Board",
				!PathHelper.FileIsUnderRootDirectory(RuntimeConfig, RuntimeModel.GetConfigValue("ZEPHYR_BASE")));

			this.AddPostProcessingItems<ProjectContext3, ProjectHost.ImageIndex, ExtendedCodeModel.BspTarget>(Board, true);
			// Prepended after the overlay editor, the board folder ends up first in the list.
			projectItems = projectItems.PrependSlow(Board);
		}

		return projectItems;
	}

	public IHighLevelHeaderDiscoveryTip TryGetHighLevelHeaderDiscoveryTip(MissingHeaderFile[] HeaderFile, bool fIsPropertyDialog)
	{
		// The file name is lowercased, so any casing of syscall_list.h matches; the tip is created
		// once and reused.
		if (HeaderFile?.FirstOrDefault(h => PathHelper2.GetFileName(h.Name).ToLower() == "syscall_list.h") != null)
		{
			if (m_SyscallListTip == null)
				m_SyscallListTip = new ProjectBase.SyscallListTip(this);
			return m_SyscallListTip;
		}

		return null;
	}

	public void CopyBoardDirectory(BoardComponent board)
	{
		var settings = (ProjectDeclaration == null ? null : ((ProjectFileBase)ProjectDeclaration).Settings.Subsystem) as NRFConnectProjectSubsystemSettings;

		if (settings == null)
			throw new Exception($"Undefined project settings extension");

		// The root sits three levels above the board folder, so a board at root\boards\arm\myboard
		// yields root and the relative path boards\arm\myboard, which must begin with boards.
		var boardRootDirectory = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(board.Reference.FullPath)));

		var relativeBoarPath = PathHelper.RelativePath(boardRootDirectory, board.Reference.FullPath, false);

		if (!relativeBoarPath.StartsWith("boards\\"))
			throw new Exception($"The board directory ({relativeBoarPath} under {boardRootDirectory}) doesn't start with 'boards'");

		// The copy goes under the expanded BoardRoot, defaulting to the project directory, and
		// keeps the same boards-relative layout.
		var newDir = Path.Combine(Path.Combine(ProjectDeclaration.ProjectDirectory, ProjectDeclaration.Macros.Expand(settings.BoardRoot ?? "$(ProjectDir)")), relativeBoarPath);
		// Declining to overwrite an existing directory aborts with OperationCanceledException
		// before anything is copied.
		if (Directory.Exists(newDir))
			if (!Dialogs2.Confirm($"{newDir} already exists. Overwrite it?"))
				throw new OperationCanceledException();

		Directory.CreateDirectory(newDir);

		FileSystemManipulationRules.CopyDirectory(board.Reference.FullPath, newDir, null);

		var extension = settings as NRFConnectProjectSubsystemSettings;
		// BoardRoot is filled in when unset so it names the directory the copy was placed under;
		// the change notification follows.
		if (extension.BoardRoot == null)
			extension.BoardRoot = "$(ProjectDir)";

		FireProjectModelChangeNotification(true);

		Dialogs2.ShowMessage($"Board directory copied to {newDir}.\nYou can now edit its contents to apply changes specific to your board.");
	}

	public class OverlayFilesEditor : ProjectFilesListTreeItem<NRFConnectSubsystem>
	{
		private readonly FileDialogSettings m_Dialog;
		private readonly NRFConnectProjectSubsystemSettingsExtension m_Extension;

		public OverlayFilesEditor(NRFConnectSubsystem bd, NRFConnectProjectSubsystemSettingsExtension ext) : base(bd)
		{
			m_Dialog = new FileDialogSettings
			{
				Filter = $"DTC overlay files (*.overlay)|*.overlay",
				Title = $"Add Device Tree Overlay Files"
			};

			m_Extension = ext;
		}

		public override int SortOrder => 17;

		public override string UniqueID => @"nrfconnect://overlay_files";

		public override string DisplayName => "DTC Overlay Files";
		public override FileDialogSettings OpenFileDialogSettings => m_Dialog;
		public override AddNewProjectItemWindow.Item[] NewItemTemplates => new AddNewProjectItemWindow.Item[]
			{
			new AddNewProjectItemWindow.Item
			{
				// The default file name is the project file name with an .overlay extension.
				Name = "Device Tree Overlay File",
				FileNameBase = $"{Path.GetFileNameWithoutExtension(Project.ProjectPath)}.overlay",
				Type = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.ItemType.GenericFile,
				Tag = new StringStream()
				{ Text =
					"/* This is a sample DTC overlay file.\r\n   See https://docs.zephyrproject.org/latest/guides/dts/howtos.html#set-devicetree-overlays for more details */\r\n\r\n&spi0 {\r\n\tstatus = \"okay\";\r\n};" }
			}
			};

		protected override string[] OverlayFileList
		{
			get => m_Extension.OverlayFiles;
			set
			{
				// Changing the list stores it in the extension, then reloads the configuration and
				// schedules a configuration update.
				m_Extension.OverlayFiles = value;
				Project.TriggerAsyncConfigurationReload();
				Project.ScheduleUpdate(ProjectContext3.UpdateKind.Configuration, 0);
			}
		}
	}

	/// <summary>
	/// Filled by OnSaveState with the SDK directory and toolchain of the saved environment.
	/// </summary>
	public class CachedProjectInfo
	{
		public string SdkDirectory;
		public string ToolchainID;
	}
}

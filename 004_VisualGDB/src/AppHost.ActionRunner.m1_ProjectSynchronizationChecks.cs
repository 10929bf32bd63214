/*
 * Detects when modules behind an imported external project have changed on disk since the last
 * synchronization, and offers to reimport and merge the changes. Resolve runs as a project-load
 * check. It compares stored dependency timestamps against the files and attaches a warning with a
 * repair prompt. When the user applies the prompt, the project is reimported through the importer
 * plugin recorded in its profile, the new source tree and build settings are merged in, and a new
 * profile is saved as the baseline for the next check. Merges treat the previous import as the
 * baseline: imported items are swapped while items the user added are kept. CMake-based BSP
 * projects take a separate path that edits the CMake target's sources, arguments and virtual
 * folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.ProjectLoadChecks;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// Checks projects that import from synchronized projects.
///
/// BSP upgrades can result in some of the modules loaded from imported projects to differ. Silently resynchronizing the project in this situation will produce unexpected and
/// sometimes potentially harmful compiler/linker settings by making all these settings contain the redundant items from all modules. Instead, this checker automatically detects
/// any imported projects and associated modules and warns the user if those modules changed.
/// </summary>
internal class ImportedProjectSynchronizer : IResolver2
{
	public CheckOutcome Resolve(IDataSourceContext context)
	{
		// The global option disables the check entirely and yields Skipped rather than Done.
		if (!AppHost.ActionRunner.Settings.Common.ProjectLoadChecks.CheckImportedProjects)
			return CheckOutcome.Skipped;

		// Projects without a BSP subsystem have nothing imported to check.
		var bsp = context.Project?.GetSubsystem<BspContext>(false);
		if (bsp == null)
			return CheckOutcome.Done;

		// Set by the DisableChecks prompt choice, so the opt-out persists for this project.
		if (bsp.ProjectSettings.SkipImportedProjectChecks)
			return CheckOutcome.Done;

		var ep = bsp.Profile;
		// ArmToolchainSettings profiles take the CMake path: each imported project listed from the
		// stub file is checked relative to the stub's directory, and each changed one gets its own
		// CMake prompt carrying its descriptor.
		var stub = ep as ArmToolchainSettings;
		if (stub != null)
		{
			if (stub.Stub.Location.RawFilePath != null)
				foreach (var p in ImportedProjectFiles.EnumerateImportedProjects(stub.Stub.Location.RawFilePath))
				{
					var desc = CheckProjectValidity(p.Profile, Path.GetDirectoryName(stub.Stub.Location.RawFilePath));
					if (desc != null)
						context.Bind(new object(), MessageKind.Warning, new CMakeProjectRepairPrompt(p, desc), MessageOptions.Default);
				}
			// The CMake path never falls through to the single ImportedProject check below.
			return CheckOutcome.Done;
		}

		if (context.Source == null)
			return CheckOutcome.Done;

		// Otherwise there is one imported profile, and its dependency paths are resolved against
		// the project file's directory.
		var desc2 = CheckProjectValidity(ep.ImportedProject, Path.GetDirectoryName(context.Source.ProjectFilePath));
		if (desc2 != null)
			context.Bind(new object(), MessageKind.Warning, new ImportedProjectChangedPrompt(desc2), MessageOptions.Default);

		return CheckOutcome.Done;

	}

	/// <summary>
	/// Checks timestamps of all the imported modules
	/// </summary>
	private string CheckProjectValidity(VisualGDB.Backend.Subsystems.Project.ImportedProjectProfile projectProfile, string projectDirectory)
	{
		// A profile without a project path or dependency list counts as unchanged.
		if (projectProfile == null || projectProfile.RelativeProjectPath == null ||
		    projectProfile.AllDependencies == null)
			return null;
		foreach (var f in projectProfile.AllDependencies)
		{
			try
			{
				var fullPath = Path.Combine(projectDirectory, f.RelativePath);
				// Dependencies that no longer exist, or whose lookup throws, are skipped, so only
				// a present file with a different write time counts as a change.
				if (File.Exists(fullPath))
				{
					// The stored value is a UTC file time; any difference, earlier or later,
					// returns that dependency's relative path, which ends the scan and becomes the
					// prompt text.
					if (File.GetLastWriteTime(fullPath).ToFileTimeUtc() != f.Timestamp)
						return f.RelativePath;
				}

			}
			catch
			{
			}
		}

		return null;
	}

	/// <summary>
	/// Merges a reimport into a non-CMake project: first the source and header folders inside one
	/// edit context, which is closed before any settings are touched, then build settings. Settings
	/// merge only when the new import has exactly one unnamed configuration; that set is applied to
	/// every project configuration, with the old profile's first configuration as baseline (null if
	/// it had none).
	/// </summary>
	private static void Sync(Dictionary<string, string> globalMacros, string projectDirectory, BuildTarget3 embedded, VisualGDB.Backend.Subsystems.Project.ImportedProjectProfile oldProject, BSPEngine.ImportedExternalProject newProject, bool offline = false)
	{
		using (IProjectEditContext ctx = embedded.BeginEdit("Resynchronizing imported project"))
		{
			// ApplyResolution always passes true here.
			if (offline)
				ctx.RequestOfflineUpdate();
			var folders = ctx.CategorizedFolders;
			ApplySourceFolderUpdate(embedded, folders, oldProject.RootDirectory, newProject.RootDirectory);
		}
		if (newProject.Configurations?.Length == 1 && newProject.Configurations[0].Name == null)
		{
			var oldBase = oldProject.Configurations.FirstOrDefault();
			foreach (var cfg in embedded.Configurations)
			{
				SyncCommonSettings(globalMacros, projectDirectory, embedded, cfg, oldBase?.Settings, newProject.Configurations[0].Settings);
			}
		}
	}

	/// <summary>
	/// Swaps previously imported items for new ones while keeping user-added items. An untouched
	/// list is replaced wholesale in the new order; otherwise, for target [A,B,X], prev [A,B], repl
	/// [A,C] the result is [X,A,C]: old imported items drop out, user item X stays first, new items
	/// follow, and duplicates are removed. Nulls count as empty, so target never ends up null.
	/// </summary>
	private static void OverrideArray(ref string[] target, string[] prev, string[] repl)
	{
		if (target == null)
			target = new string[0];
		if (prev == null)
			prev = new string[0];
		if (repl == null)
			repl = new string[0];

		// SequenceEqual is order-sensitive, so a list the user only reordered takes the merge
		// branch.
		if (target.SequenceEqual(prev))
			target = repl;
		else
			target = target.Except(prev).Concat(repl).Distinct().ToArray();
	}

	/// <summary>
	/// The linker script is always taken from the new import, discarding any user change to it.
	/// </summary>
	private static void OverrideToolFlags(ref ToolFlagsExtendedLinkerGroups target, ToolFlags prev, ToolFlags repl)
	{
		OverrideArray(ref target.IncludeDirectories, prev.IncludeDirectories, repl.IncludeDirectories);
		OverrideArray(ref target.PreprocessorMacros, prev.PreprocessorMacros, repl.PreprocessorMacros);
		OverrideArray(ref target.AdditionalLibraryDirectories, prev.AdditionalLibraryDirectories, repl.AdditionalLibraryDirectories);
		OverrideArray(ref target.AdditionalLibraries, prev.AdditionalLibraries, repl.AdditionalLibraries);
		OverrideArray(ref target.AdditionalLinkerInputs, prev.AdditionalLinkerInputs, repl.AdditionalLinkerInputs);

		target.LinkerScript = repl.LinkerScript;
	}

	/// <summary>
	/// Recursively reconciles the folder trees with the reimported tree, matching subfolders and
	/// files case-insensitively by name. Entries missing from the replacement are removed from both
	/// source and header trees; new files go to the header or source tree by their IsHeader flag.
	/// Files present in both are left alone, and since files match by name only, one whose path
	/// changed but whose name stays the same in that folder is not re-added.
	/// </summary>
	private static void ApplySourceFolderUpdate(BuildTarget3 project, GalleRio.SourceAndHeaderFolders folders, VirtualDirectorySnapshot original, ImportedExternalProject.VirtualDirectory replacement)
	{
		var oldGroups = original.Subdirectories.EnsureNotNull().ToOverridingDictionary(sd => sd.Name, StringComparer.InvariantCultureIgnoreCase);
		var newGroups = replacement.Subdirectories.EnsureNotNull().Select(sd => sd.Name).ToHashSet(StringComparer.InvariantCultureIgnoreCase);

		foreach (var d in original.Subdirectories.EnsureNotNull())
			if (!newGroups.Contains(d.Name))
			{
				folders.Sources.RemoveSubfolderByName(d.Name);
				folders.Headers.RemoveSubfolderByName(d.Name);
			}

		foreach (var d in replacement.Subdirectories.EnsureNotNull())
		{
			// A subfolder new in the replacement is compared against an empty snapshot, so all its
			// files are added.
			if (!oldGroups.TryGetValue(d.Name, out var oldDir))
				oldDir = new VirtualDirectorySnapshot { Name = d.Name };
			var ch = folders.MakeSubfolders(d.Name);
			ApplySourceFolderUpdate(project, ch, oldDir, d);
		}

		var oldFiles = original.Files.EnsureNotNull().ToOverridingDictionary(f => Path.GetFileName(f.RelativePath), StringComparer.InvariantCultureIgnoreCase);
		var newFiles = replacement.Files.EnsureNotNull().Select(f => Path.GetFileName(f.FullPath)).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
		foreach (var f in original.Files.EnsureNotNull())
			if (!newFiles.Contains(Path.GetFileName(f.RelativePath)))
			{
				// Removal uses the stored relative path, though matching used only the file name.
				folders.Sources.RemoveFileByName(f.RelativePath);
				folders.Headers.RemoveFileByName(f.RelativePath);
			}
		foreach (var nf in replacement.Files.EnsureNotNull())
		{
			var name = Path.GetFileName(nf.FullPath);
			if (!oldFiles.TryGetValue(name, out var of))
			{
				if (nf.IsHeader)
					folders.Headers.AddFile(nf.FullPath, null, false);
				else
					folders.Sources.AddFile(nf.FullPath, null, false);
			}
		}
	}

	/// <summary>
	/// Swaps the imported part of a flag string. Nulls become empty and an unchanged value leaves
	/// target alone. If target starts or ends with the old value only that part changes: original
	/// "-O2", replacement "-O3", target "-O2 -g" gives "-O3 -g". An empty old value matches as a
	/// prefix, so the new value is prepended. If the old value is at neither end, the whole target,
	/// user text included, becomes the replacement.
	/// </summary>
	private static void OverrideString(ref string target, string original, string replacement)
	{
		if (original == null)
			original = "";
		if (replacement == null)
			replacement = "";
		if (original == replacement)
			return;

		if (target == original)
			target = replacement;
		else if (target.StartsWith(original))
			target = replacement + target.Substring(original.Length);
		else if (target.EndsWith(original))
			target = target.Substring(0, target.Length - original.Length) + replacement;
		else
			target = replacement;
	}

	/// <summary>
	/// Merges one configuration's build settings from the old to the new import. Configurations on
	/// the "VisualGDB" platform are edited as an MSBuild property list and saved directly; all
	/// others go through a ProjectConfiguration loaded from that configuration's settings file.
	/// </summary>
	private static void SyncCommonSettings(Dictionary<string, string> globalMacros, string projectDirectory, BuildTarget3 embedded, IProjectDescriptor cfg, ImportedExternalProject.InvariantProjectBuildSettings oldp, ImportedExternalProject.InvariantProjectBuildSettings newp)
	{
		if (cfg.Config.Platform == "VisualGDB")
		{
			var st = MSBuildPropertyList.Load(cfg.Configuration, false);

			// Old and new settings are converted with the same macros and directory, so the array
			// merges compare like with like.
			var oldTool = BuildSettingsConverter.ToCompilerSettings(oldp, globalMacros, projectDirectory);
			var newTool = BuildSettingsConverter.ToCompilerSettings(newp, globalMacros, projectDirectory);

			OverrideArray(ref st.IncludeDirectories, oldTool.IncludeDirectories, newTool.IncludeDirectories);
			OverrideArray(ref st.PreprocessorMacros, oldTool.PreprocessorMacros, newTool.PreprocessorMacros);
			OverrideArray(ref st.LibraryDirectories, oldTool.LibraryDirectories, newTool.LibraryDirectories);
			OverrideArray(ref st.LibraryNames, oldTool.LibraryNames, newTool.LibraryNames);
			OverrideArray(ref st.AdditionalLinkerInputs, oldTool.AdditionalLinkerInputs, newTool.AdditionalLinkerInputs);
			OverrideArray(ref st.LibraryNames, oldTool.LibraryNames, newTool.LibraryNames);
			OverrideString(ref st.ExtraCFLAGS, oldTool.ExtraCFLAGS, newTool.ExtraCFLAGS);
			OverrideString(ref st.ExtraLDFLAGS, oldTool.ExtraLDFLAGS, newTool.ExtraLDFLAGS);

			// These flags follow the import only when the import itself changed them, so a user's
			// own value survives an unchanged import.
			if (newTool.DynamicLink != oldTool.DynamicLink)
				st.DynamicLink = newTool.DynamicLink;
			if (newTool.LinkWithStaticLibGCC != oldTool.LinkWithStaticLibGCC)
				st.LinkWithStaticLibGCC = newTool.LinkWithStaticLibGCC;

			st.Save(cfg.Configuration);
			return;
		}

		using (var configuration = new ProjectConfiguration(VisualGDB.VisualGDBProjectSettings2.Load(embedded.GetSettingsFileInfo(cfg.Name)), null, null, false, null, ContextFlags.Default, null))
		{
			var oldFlags = ImportedProjectConverter.GetToolFlags(oldp, globalMacros, projectDirectory, true);
			var newFlags = ImportedProjectConverter.GetToolFlags(newp, globalMacros, projectDirectory, true);
			// Only make-based debug subsystems get tool flag and include updates; EditProject
			// below runs either way.
			var editor = configuration.DebugSubsystem as MakeBuildProcess;
			if (editor != null)
			{
				var flags = (ToolFlagsExtendedLinkerGroups)editor.GetToolFlagsInfo().Flags;
				// The merged flags go into a fresh toolchain state stored as the configuration's
				// second setting before include settings are applied and saved.
				var toolchain = editor.CreateState() as IToolchainResolvedEnvironment;
				OverrideToolFlags(ref flags, oldFlags, newFlags);
				toolchain.Flags = flags;
				configuration.Settings.Second = toolchain;
				var configurationContext = IConfigurationContext.Load(cfg);
				configuration.ApplyIncludeSettings(configurationContext, out List<string> errors);
				configurationContext.Save(cfg);
			}
			configuration.EditProject(embedded, cfg);
		}
	}

	/// <summary>
	/// Warning prompt for a changed imported project offering apply, skip or disable-checks, with
	/// the changed dependency's relative path in its message.
	/// </summary>
	private class ImportedProjectChangedPrompt : RepairPromptBase
	{
		private readonly ProjectRepairPrompt _Prompt;

		protected enum PromptChoice
		{
			Apply,
			Skip,
			DisableChecks
		}

		public string Title => "Imported Project Changed";
		public ProjectRepairPrompt Prompt => _Prompt;

		public ImportedProjectChangedPrompt(string relativePath)
		{
			_Prompt = new ProjectRepairPrompt.Alternative(ProjectRepairPromptIcon.Sync, $@"The project needs to be updated to reflect the changes in '{relativePath}'.", new ProjectRepairPrompt.IOption[]
			{
				new OptionItem<PromptChoice>(PromptChoice.Apply, "Apply the changes"),
				new OptionItem<PromptChoice>(PromptChoice.Skip, "Skip for now"),
				new OptionItem<PromptChoice>(PromptChoice.DisableChecks, "Disable checks for this project"),
			});
		}

		public virtual void ApplyResolution(RepairContext ctx, object optionData)
		{
			// Option data that is not an OptionItem of PromptChoice is treated as Apply.
			PromptChoice res = optionData is OptionItem<PromptChoice> option ? option.Value : PromptChoice.Apply;

			if (res == PromptChoice.Skip)
				return;

			var project = ctx.Source;
			if (project == null)
				return;

			var native = ctx.Project;
			var bsp = native?.GetSubsystem<BspContext>(false);
			if (bsp == null)
				return;

			// Only the per-project flag read by Resolve is set; nothing is reimported.
			if (res == PromptChoice.DisableChecks)
			{
				bsp.ProjectSettings.SkipImportedProjectChecks = true;
				ctx.SetResult(PromptResult.SettingsChanged);
				return;
			}

			var projectDir = Path.GetDirectoryName(project.ProjectFilePath);
			var embedded = bsp.Profile;
			Diagnostics2.Log.Info("Updating " + project.ProjectFilePath + "...");

			// Reimport comes before Sync, which needs both the new project and the still-stored
			// old profile as its merge baseline.
			var replacement = ReimportProject(projectDir, embedded.ImportedProject);
			Diagnostics2.Log.Info("Applying changes to " + project.ProjectFilePath + "...");

			using (var upd = new ProjectConfiguration(native.ProjectSettings, null, native.IdeInfo as IDELevelProjectInfoForPropertyEditing, false, null, ContextFlags.Default, null))
			{
				Sync((upd.BuildSubsystem as LicenseDataBlock).GlobalExecutableMacros, projectDir, project, embedded.ImportedProject, replacement, true);
				Diagnostics2.Log.Info("Project synchronization completed");
			}

			// The stored profile is replaced only after merging, so it becomes the baseline and
			// timestamp source for the next check.
			bsp.Profile.ImportedProject = ImportedProjectConverter.CreateProfile(projectDir, replacement);
			Diagnostics2.Log.Info("Saving embedded profile...");
			bsp.SaveProfileInformation();

			Diagnostics2.Log.Info("Finished updating the project");
		}

		/// <summary>
		/// Reruns the importer plugin recorded in the profile on the original project file,
		/// resolved against projectDir. A missing plugin or a null result throws. Saved importer
		/// settings are restored first when both they and the plugin's settings object exist; if
		/// loading them fails the error is logged and the plugin keeps its current settings.
		/// </summary>
		protected BSPEngine.ImportedExternalProject ReimportProject(string projectDir, VisualGDB.Backend.Subsystems.Project.ImportedProjectProfile info)
		{
			var importers = AppHost.FrameworkCatalog.LoadExternalImporters();
			var imp = importers.FirstOrDefault(i => i.UniqueID == info.ImporterID);
			if (imp == null)
				throw new Exception("Failed to find a project importer plugin: " + info.ImporterID);
			Diagnostics2.Log.Info("Re-importing " + info.RelativeProjectPath + "...");
			if (info.ImporterSettings != null)
			{
				var settings = imp.Settings;
				if (settings != null)
					try
					{
						imp.Settings = BSPEngine.XmlTools.LoadObject(info.ImporterSettings, settings.GetType());
					}
					catch (Exception ex)
					{
						Diagnostics2.Log.Error(ex, "failed to apply previous importer settings");
					}
			}

			var res = imp.ImportProject(new ProjectImportParameters
			{
				ProjectFile = Path.GetFullPath(Path.Combine(projectDir, info.RelativeProjectPath))
			}, new ProjectImportService(ProjectImporterInvocationContext.ProjectSynchronizationCheck, null));

			if (res == null)
				throw new Exception("Project importer returned an empty project");
			res.ImporterID = imp.UniqueID;
			res.ImporterSettings = info.ImporterSettings;
			return res;
		}
	}

	/// <summary>
	/// Skip and DisableChecks go to the base class; Apply or unrecognized option data reimports and
	/// synchronizes the CMake target named by the descriptor.
	/// </summary>
	private class CMakeProjectRepairPrompt : ImportedProjectChangedPrompt
	{
		private readonly ImportedProjectFiles.ImportedProjectDescriptor _Descriptor;

		public CMakeProjectRepairPrompt(ImportedProjectFiles.ImportedProjectDescriptor descriptor, string relativePath) : base(relativePath)
		{
			_Descriptor = descriptor;
		}

		public override void ApplyResolution(RepairContext ctx, object optionData)
		{
			if (optionData is OptionItem<PromptChoice> option && option.Value != PromptChoice.Apply)
			{
				base.ApplyResolution(ctx, optionData);
				return;
			}

			// Paths resolve against the descriptor's file rather than the project file used by the
			// base class.
			string projectDir = Path.GetDirectoryName(_Descriptor.FullPath);
			var replacement = ReimportProject(projectDir, _Descriptor.Profile);
			// The source must expose a BspCMakeProject; otherwise this throws before the project
			// is changed.
			var cmake = ctx.Source?.GetExposedObject() as BspCMakeProject ?? throw new Exception("Failed to get an embedded CMake project");

			var native = ctx.Project;
			using (var upd = new ProjectConfiguration(native.ProjectSettings, null, native.IdeInfo as IDELevelProjectInfoForPropertyEditing, false, null, ContextFlags.Default, null))
			{
				var synchronizer = new CMakeImportSynchronizer((upd.BuildSubsystem as LicenseDataBlock).GlobalExecutableMacros,
					_Descriptor.FullPath, _Descriptor.InclusionPath, _Descriptor.Profile, replacement,
					cmake);
				synchronizer.Synchronize();

				Diagnostics2.Log.Info("Project synchronization completed");
			}

			// The new profile is written where the descriptor path and inclusion path place it,
			// becoming the next check's baseline.
			BSPEngine.XmlTools.SaveObject(ImportedProjectConverter.CreateProfile(projectDir, replacement),
				ImportedProjectFiles.GetProfileLocation(_Descriptor.FullPath, _Descriptor.InclusionPath));
			Diagnostics2.Log.Info("Finished updating the project");
			ctx.SetResult(PromptResult.Updated);
		}
	}

	/// <summary>
	/// Applies one reimport to a CMake project: finds the bsp_exe target, works out the imported
	/// project's base directory, rewrites argument paths, merges the virtual folder tree and the
	/// target's source list, then saves.
	/// </summary>
	private class CMakeImportSynchronizer
	{
		readonly Dictionary<string, string> _GlobalMacros;
		readonly string _ProjectPath;
		readonly string _InclusionPath;
		readonly VisualGDB.Backend.Subsystems.Project.ImportedProjectProfile _OldProject;
		readonly BSPEngine.ImportedExternalProject _NewProject;
		/// <summary>
		/// Converted paths of files added or removed anywhere in the tree; filled by Sync, then
		/// applied to target.sources, so Sync must run first.
		/// </summary>
		private HashSet<string> _Added = new HashSet<string>();
		private HashSet<string> _Removed = new HashSet<string>();
		private BspCMakeProject _Cmake;

		public CMakeImportSynchronizer(Dictionary<string, string> globalMacros, string projectPath, string inclusionPath,
			VisualGDB.Backend.Subsystems.Project.ImportedProjectProfile oldProject,
			BSPEngine.ImportedExternalProject newProject, BspCMakeProject cmake)
		{
			_GlobalMacros = globalMacros;
			_ProjectPath = projectPath;
			_InclusionPath = inclusionPath;
			_OldProject = oldProject;
			_NewProject = newProject;
			_Cmake = cmake;
		}

		public void Synchronize()
		{
			Diagnostics2.Log.Info("Preparing synchronization...");
			var helper = new CMakeFileSet();
			var addWin32Executable = ImportedProjectFiles.FindTarget(helper, _ProjectPath, "add_bsp_based_executable", "bsp_exe", _InclusionPath);

			CMakeDocument originalSection = helper.Load(_ProjectPath);

			// Level 1 means the directory holding the imported project file; a
			// register_imported_project statement whose NAME matches the inclusion path
			// case-insensitively sets it to its LEVEL plus one, the last match winning.
			int level = 1;
			foreach (CMakeStatement cmd in originalSection.Statements)
			{
				if (cmd.Name == "register_imported_project")
				{
					var args = cmd.Arguments.Select(a => a.Text).WhereNotNull().ToList();
					var name = args.IndexOf(a => a.ToUpper() == "NAME") ?? -1;
					if (name != -1 && StringComparer.InvariantCultureIgnoreCase.Compare(args.TryGet(name + 1), _InclusionPath) == 0)
					{
						var lvl = args.IndexOf(a => a.ToUpper() == "LEVEL") ?? -1;
						if (int.TryParse(args.TryGet(lvl + 1), out var v))
						{
							level = v + 1;
							Diagnostics2.Log.Info($"Found a {cmd.Name} statement with level {v}");
						}
					}
				}
			}

			string projectPath = _NewProject.OriginalProjectFile;
			// Each level strips one path component: LEVEL 2 gives level 3, turning /a/b/c/d/p.ext
			// into /a/b.
			while (level-- > 0)
				projectPath = Path.GetDirectoryName(projectPath);

			var mp = Path.GetDirectoryName(_ProjectPath);
			
			// Old and new file paths both pass through this converter, so they compare in the same
			// form.
			var conv = PathConverter.Create(mp, projectPath, _InclusionPath);
			Diagnostics2.Log.Info("Setting base dir for " + _InclusionPath + " to " + projectPath + "...");

			// Argument paths are rewritten only when both imports have configurations, using their
			// first ones.
			if (!_OldProject.Configurations.IsNullOrEmpty() && !_NewProject.Configurations.IsNullOrEmpty())
				ImportedProjectFiles.ArgumentUpdater.UpdatePaths(addWin32Executable, _OldProject.Configurations[0].Settings, _NewProject.Configurations[0].Settings, _GlobalMacros, mp, conv);

			// The inclusion path's target settings entry is created if missing, and its root
			// virtual folder receives the tree merge.
			Sync(_OldProject.RootDirectory, _NewProject.RootDirectory, _Cmake.TargetSettings.GetOrInsertNew(_InclusionPath).RootVirtualSourceFolder, conv);

			// Removed entries are dropped and new ones appended without duplicates, only when
			// something changed.
			if(_Added.Count > 0 || _Removed.Count > 0)
			{
				var sources = addWin32Executable.FindProperty("target.sources", true);
				var cur = PropertyExtensions.GetList(sources);

				cur = cur.Except(_Removed).Concat(_Added).Distinct().ToArray();
				PropertyExtensions.SetList(sources, cur);
			}
			_Cmake.SaveSettings();
		}

		/// <summary>
		/// Merges one directory level into a virtual folder; either side may be null, meaning the
		/// directory is new or gone. Set differences of converted paths give the added and removed
		/// files, recorded in the shared sets and applied to this folder's file list.
		/// </summary>
		private void Sync(BSPEngine.VirtualDirectorySnapshot original, BSPEngine.ImportedExternalProject.VirtualDirectory replacement, VirtualSourceFolder folder, PathConverter conv)
		{
			var origFiles = original?.Files.EnsureNotNull().Select(f => conv.Convert(f.RelativePath, false)).ToArray() ?? new string[0];
			var replFiles = replacement?.Files.EnsureNotNull().Select(f => conv.Convert(f.FullPath, false)).ToArray() ?? new string[0];

			var added = replFiles.Except(origFiles).ToArray();
			var removed = origFiles.Except(replFiles).ToArray();

			foreach (var a in added)
				_Added.Add(a);
			foreach (var a in removed)
				_Removed.Add(a);

			if(added.Length > 0 || removed.Length > 0)
				folder.Files = folder.Files.Except(removed).Concat(added).Distinct().ToList();

			// Subdirectories match by exact name here, unlike ApplySourceFolderUpdate. Matched
			// names are removed from originalGroups so that what remains are directories that
			// disappeared.
			var originalGroups = (original?.Subdirectories).EnsureNotNull().ToOverridingDictionary(d => d.Name);
			var folderGroups = folder.Subfolders.ToOverridingDictionary(f => f.Name);
			foreach (var f in replacement?.Subdirectories.EnsureNotNull() ?? new ImportedExternalProject.VirtualDirectory[0])
			{
				originalGroups.TryGetValue(f.Name, out var odir);
				originalGroups.Remove(f.Name);
				// A folder missing from the project is created and appended to the parent's
				// subfolders.
				Sync(odir, f, folderGroups.GetOrInsert(f.Name, name => { var created = new VirtualSourceFolder { Name = name }; folder.Subfolders.Add(created); return created; }), conv);
			}

			// Vanished directories recurse with a null replacement so all their files are recorded
			// as removed, then their folder is dropped; when the project had no such folder an
			// empty new one is used, and the removal leaves the tree unchanged.
			foreach (var d in originalGroups.Values)
			{
				var nd = folderGroups.GetOrDefault(d.Name) ?? new VirtualSourceFolder();
				Sync(d, null, nd, conv);
				folder.Subfolders.Remove(nd);
			}
		}
	}
}

/*
 * Edits an ESP-IDF project's makefiles in response to project tree actions: adding or removing
 * components, deleting files, renaming or deleting folders, adding source folders, and building
 * the component property pages. Makefiles are opened through propertyProvider, which hands out a
 * MakefileDocument per makefile path. Variables such as SRCDIRS in the project Makefile and
 * COMPONENT_SRCDIRS in a component's component.mk are then rewritten. GetComponentInfo maps a tree
 * node to its ComponentRoot, IDF record and component.mk path. Base-class component state, keyed
 * by GetComponentKey, holds deletion flags, extra entries and cached properties. The add, remove
 * and source-folder operations end with ReloadProject or RescanProject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDB.GUI.WPF;

internal class EspIdfComponentManager : ComponentManagerBase
{
	/// <summary>
	/// Last path segment of each component added through AddComponent. It survives the reload so
	/// that OnItemsLoaded can copy it into every EspIdfTargetGroup, and it is cleared by OnReset.
	/// </summary>
	readonly HashSet<string> addedComponentDirectories;
	readonly ComponentFileCache fileCache;
	readonly ServiceProvider services;
	readonly PropertyProvider<MakefileDocument, MakefileVariable, PropertyPageDescriptor> propertyProvider;
	/// <summary>
	/// Built once by ComputePropertyFormat and rebuilt whenever it reports that it is no longer
	/// loaded.
	/// </summary>
	PropertyPageSet componentPropertyFormat;

	public class ComponentInfo
	{
		public ComponentRoot Root;
		public IdfComponentRecord Record;
		public string ComponentDirectory;
		public MakefilePath Makefile;
	}

	public EspIdfComponentManager(ServiceProvider services) : base(services)
	{
		addedComponentDirectories = new HashSet<string>();
		fileCache = new ComponentFileCache();
		this.services = services;
		propertyProvider = new PropertyProvider<MakefileDocument, MakefileVariable, PropertyPageDescriptor>(services, (host, path) => new MakefileDocument(host, path));
	}

	/// <summary>
	/// Only the main target of an ESP-IDF target group can receive components. The component's
	/// directory is added to the project's SRCDIRS unless its parent is "components" or one of the
	/// EXTRA_COMPONENT_DIRS entries.
	/// </summary>
	public void AddComponent(ProjectFileItem item, bool createNew)
	{
		var makefile = item.Target?.Makefile;
		if (makefile == null)
			throw new Exception("Failed to locate the primary makefile for the current target");

		var group = item.Group as EspIdfTargetGroup ?? throw new Exception("Not an ESP-IDF target group");
		if (!ReferenceEquals(item.Target, group.Project?.MainTarget))
			throw new Exception("Can only add new components to the main target");

		var document = GetDocument(((ProjectContext2)services).ResolvePath(makefile.GetPath("Makefile")));
		// Read before branching because it is used both for the initial browse folder and for the
		// SRCDIRS decision below.
		string[] extraComponentDirs = ((MakefileDocumentView)document).ReadVariable("EXTRA_COMPONENT_DIRS").GetValues();

		ProjectFile componentMakefile;
		if (createNew)
		{
			// Picks the first EXTRA_COMPONENT_DIRS entry that has no "$" reference and exists on
			// disk. A failing existence check counts as missing. If no entry qualifies, it falls
			// back to the project's components folder.
			string initialDirectory = extraComponentDirs
				.Where(dir => !dir.Contains("$"))
				.Select(dir => ((ProjectContext2)services).ResolvePath(makefile.GetPath(dir)).FullPath)
				.FirstOrDefault(dir =>
				{
					try
					{
						return Directory.Exists(dir);
					}
					catch
					{
						return false;
					}
				}) ?? ((ProjectContext2)services).ResolvePath(makefile.GetPath("components")).FullPath;

			var result = AddNewProjectItemWindow.Run(new[]
			{
				new AddNewProjectItemWindow.Item { Name = "ESP-IDF Component", Type = AddNewProjectItemWindow.ItemType.StaticLibrary, FileNameBase = "Component" }
			}, initialDirectory, new ProviderHandle<ServiceProvider>(services));

			string newComponentDir = Path.Combine(result.Location, result.FinalName);
			Directory.CreateDirectory(newComponentDir);

			string makefilePath = Path.Combine(newComponentDir, "component.mk");
			// The directory may already exist, so an existing component.mk is refused rather than
			// overwritten.
			if (File.Exists(makefilePath))
				throw new Exception(makefilePath + " already exists");

			string sourceFile = Path.Combine(newComponentDir, result.FinalName + ".cpp");
			File.WriteAllText(sourceFile, "//TODO: add code for your component here");
			((ProjectContext2)services).Changeset.AddFile(new FilePath(sourceFile), true);

			File.WriteAllText(makefilePath, "#Created by VisualGDB. Right-click on the component in Solution Explorer to edit properties using convenient GUI.\n\n");
			// The new component.mk is recorded by its path relative to the project makefile's
			// directory, in forward-slash form (see MakeRelativeSrcDir).
			componentMakefile = makefile.CreateProjectFile(MakeRelativeSrcDir(((ProjectContext2)services).ResolvePath(makefile.Directory).FullPath, makefilePath));
		}
		else
		{
			var selectedFiles = services.BrowseForFiles(((ProjectContext2)services).ResolvePath(makefile.GetPath("components")), "ESP-IDF Component Makefiles|component.mk", ((ProjectContext2)services).ResolvePath(makefile.Directory), out _);
			// A cancelled or empty file selection aborts the whole operation.
			componentMakefile = selectedFiles?.FirstOrDefault() ?? throw new OperationCanceledException();
		}

		string componentDirectory = PathFormatter.GetDirectoryName(componentMakefile.ItemPath);
		string parentDirectory = PathFormatter.GetDirectoryName(componentDirectory);
		// Example: an ItemPath of "lib/foo/component.mk" gives componentDirectory "lib/foo" and
		// parent "lib". If "lib" is not listed in EXTRA_COMPONENT_DIRS, "lib/foo" is appended to
		// SRCDIRS.
		if (parentDirectory != "components" && !extraComponentDirs.Contains(parentDirectory))
		{
			var srcDirs = document.GetVariable("SRCDIRS", AssignmentKind.Recursive, true, null, VariableScope.TopLevel);
			srcDirs.Value = srcDirs.Value.WithAdded(new[] { componentDirectory });
		}

		// Stores only the final segment, e.g. "foo" for "lib/foo".
		addedComponentDirectories.Add(PathFormatter.GetFileName(componentDirectory));
		services.ReloadProject(true);
	}

	/// <summary>
	/// With deleteFiles false, the component must be listed in SRCDIRS, otherwise there is nothing
	/// to undo and the call throws. With deleteFiles true, the directory is deleted first and the
	/// SRCDIRS entry is then removed if present.
	/// </summary>
	public void RemoveComponent(ComponentFolderItem component, bool deleteFiles)
	{
		if (component.IsInternal())
			throw new Exception("Cannot delete internal ESP-IDF components.");

		var makefile = (component?.Group?.Project?.MainTarget as ProjectTarget)?.Makefile;
		if (makefile == null)
			throw new Exception("Failed to locate the primary makefile for the current target");

		var document = GetDocument(((ProjectContext2)services).ResolvePath(makefile.GetPath("Makefile")));
		string componentDir = ((ProjectContext2)services).ResolvePath(component.ComponentRecord.Directory.FullPath).FullPath;
		// Computed in the same relative, forward-slash form that AddComponent writes, so that the
		// Contains and WithRemoved comparisons match.
		string relativeDir = MakeRelativeSrcDir(((ProjectContext2)services).ResolvePath(makefile.Directory).FullPath, componentDir);

		string[] srcDirs = ((MakefileDocumentView)document).ReadVariable("SRCDIRS").GetValues();

		if (!deleteFiles && !srcDirs.Contains(relativeDir))
			throw new Exception($"SRCDIRS does not contain {relativeDir}. Please try removing the component manually or delete it physically.");

		if (deleteFiles)
			FileSystemHelper.DeleteDirectoryRecursively(componentDir);

		var variable = document.GetVariable("SRCDIRS", AssignmentKind.Recursive, true, null, VariableScope.TopLevel);
		variable.Value = variable.Value.WithRemoved(new[] { relativeDir });

		// Marks the component deleted in the shared state so the tree can hide it before the
		// reload completes.
		GetComponentState(GetComponentKey(component)).IsDeleted = true;
		services.ReloadProject(true);
	}

	public MakefileVariable GetVariable(MakefilePath makefile, string name, string defaultValue = null, AssignmentKind kind = AssignmentKind.Recursive, VariableScope scope = VariableScope.Default)
	{
		return GetDocument(makefile).GetVariable(name, kind, true, defaultValue, scope);
	}

	public MakefileDocument GetDocument(MakefilePath makefile)
	{
		return propertyProvider.GetDocument(makefile);
	}

	/// <summary>
	/// Files inside a component are keyed by their target's component root, so every file of one
	/// component shares a single state entry. Other nodes fall back to their own FullPath.
	/// </summary>
	protected override string GetComponentKey(ProjectNode node)
	{
		return (node as ProjectFileItem)?.Target?.ComponentRoot?.FullPath ?? node?.FullPath;
	}

	static ComponentRoot GetComponentRoot(ProjectNode node)
	{
		return (node as ProjectFileItem)?.Target?.ComponentRoot ?? (node as ComponentFolderItem)?.ComponentRoot;
	}

	public ComponentInfo GetComponentInfo(ProjectNode node)
	{
		var root = GetComponentRoot(node);
		if (root == null)
			throw new Exception($"Failed to locate the component containing {node?.FullPath}");

		return GetComponentInfo(root);
	}

	/// <summary>
	/// The component's makefile is always taken to be component.mk in the record's directory.
	/// Whether that file exists is not checked here.
	/// </summary>
	public ComponentInfo GetComponentInfo(ComponentRoot root)
	{
		var record = root.Record as IdfComponentRecord ?? throw new Exception("Could not locate an IDF component record");
		string componentDirectory = record.Directory.FullPath;

		MakefilePath makefile = ((ProjectContext2)services).ResolvePath(PathFormatter.Combine(componentDirectory, "component.mk"));
		return new ComponentInfo { Root = root, Record = record, ComponentDirectory = componentDirectory, Makefile = makefile };
	}

	/// <summary>
	/// A non-null newName is a plain rename. A null newName deletes the file after confirmation and
	/// optionally drops its directory from the component's COMPONENT_SRCDIRS.
	/// </summary>
	protected override void OnRenameFileOverride(ProjectTreeBase<ProjectNodeKind, TreeImages.ImageIndex, ProjectNode>.FileNode node, string newName, bool isFolder, out bool overridden)
	{
		if (newName != null)
		{
			node.Rename(newName, false);
			overridden = true;
			return;
		}

		overridden = false;

		var component = GetComponentInfo(node.Tag as ProjectNode);
		string directory = PathFormatter.GetDirectoryName(node.Path);

		// Other source files of the same component that sit in the deleted file's directory,
		// compared case-insensitively and excluding the file itself.
		string[] otherFilesInDirectory = component.Root.GetSources(SourceKind.All)
			.Select(source => source.Item.File)
			.Where(file => StringComparer.InvariantCultureIgnoreCase.Compare(PathFormatter.GetDirectoryName(file.Location), directory) == 0)
			.Select(file => file.Location)
			.Except(new[] { node.Path }, StringComparer.InvariantCultureIgnoreCase)
			.ToArray();

		string msg = null, finalDirName = null;
		string componentDir = component.ComponentDirectory;

		// Only when the deleted file was the last source in its directory is the user offered the
		// checkbox. The component directory itself is relative path "." and is never offered.
		if (otherFilesInDirectory.Length == 0 && File.Exists(component.Makefile.FullPath))
		{
			finalDirName = MakeRelativeSrcDir(((ProjectContext2)services).ResolvePath(componentDir).FullPath, ((ProjectContext2)services).ResolvePath(directory).FullPath);
			if (finalDirName != ".")
				msg = $@"Remove '{finalDirName}' from source directory list in component.mk";
		}

		var messageBox = new AdvancedMessageBox($@"'{node.Path}' will be deleted permanently.", "VisualGDB", AdvancedMessageBox.MessageBoxImageType.Question, msg,
			(AdvancedMessageBox.ButtonDescription)DialogResult.OK, (AdvancedMessageBox.ButtonDescription)DialogResult.Cancel);
		messageBox.ShowDialog();

		// Closing the box or pressing any button other than OK cancels before anything is deleted.
		if ((!(messageBox.PressedButtonResult is DialogResult)) || ((DialogResult)messageBox.PressedButtonResult != DialogResult.OK))
			throw new OperationCanceledException();

		File.Delete(((ProjectContext2)services).ResolvePath(node.Path).FullPath);

		if (msg != null)
		{
			// Checked: the directory is removed from COMPONENT_SRCDIRS. Unchecked: the directory
			// is added as an extra entry in the component state instead.
			if (messageBox.CheckBoxIsChecked)
			{
				var srcDirs = GetVariable(component.Makefile, "COMPONENT_SRCDIRS");
				srcDirs.Value = srcDirs.Value.WithRemoved(new[] { finalDirName });
				return;
			}

			GetComponentState(component.Root.FullPath).ExtraEntries.Add(new MakefileTarget(componentDir, MakefileTargetKind.Component).CreateProjectFile(finalDirName));
		}
	}

	/// <summary>
	/// Converts a path into the form used in makefile variables. A result that is still rooted,
	/// such as one on another drive, is made portable. Otherwise, backslashes become slashes, e.g.
	/// "components\foo" becomes "components/foo".
	/// </summary>
	string MakeRelativeSrcDir(string baseDirectory, string path)
	{
		var relativePath = PathHelper.ToMakefileRelativePath(baseDirectory, path, false);
		if (Path.IsPathRooted(relativePath))
			return services.ToPortablePath(relativePath);
		return relativePath.Replace('\\', '/');
	}

	/// <summary>
	/// Renames or deletes the folder on disk (a null newRelativePath means delete), then rewrites
	/// matching COMPONENT_SRCDIRS entries.
	/// </summary>
	protected override void OnRenameOrMoveFolderOverride(ProjectTreeBase<ProjectNodeKind, TreeImages.ImageIndex, ProjectNode>.FolderNode folderNode, string oldRelativePath, string newRelativePath, ProjectFile[] siblingItems, bool isMovedToRoot)
	{
		if (folderNode.RelativePath == "..")
			throw new Exception("Cannot remove directories outside the project directory. Please remove individual files instead.");

		var component = GetComponentInfo(folderNode.Owner);

		var srcDirsVariable = GetVariable(component.Makefile, "COMPONENT_SRCDIRS");

		var path = ((ProjectContext2)services).ResolvePath(folderNode.Path).FullPath;

		if (newRelativePath == null)
			FileSystemHelper.DeleteDirectoryRecursively(path);
		else
			Directory.Move(path, PathFormatter.ReplaceFileName(path, PathFormatter.GetFileName(newRelativePath)));

		var srcDirs = srcDirsVariable.Value.GetValues();

		bool needSave = false;
		for (int j = 0; j < srcDirs.Length; j++)
		{
			// Example: renaming "src" to "source" turns "src" into "source" and "src/util" into
			// "source/util". "srcx" is untouched because the prefix check needs the trailing "/".
			if (srcDirs[j] == oldRelativePath)
				srcDirs[j] = newRelativePath;

			else if (srcDirs[j].StartsWith(oldRelativePath + "/"))
				srcDirs[j] = newRelativePath == null ? null : newRelativePath + srcDirs[j].Substring(oldRelativePath.Length);
			else
				continue;

			needSave = true;
		}

		// The variable is only rewritten when an entry changed, so unrelated folder operations
		// leave component.mk alone.
		if (needSave)
			srcDirsVariable.Value = SrcDirList.FromValues(srcDirs);
	}

	public override ProjectItem[] OnItemsLoaded(ProjectItem[] items)
	{
		if (items == null)
			return items;

		// If the base returns the input array itself, a copy is returned so the caller always gets
		// a separate array.
		var result = base.OnItemsLoaded(items);
		if (result == items)
			result = (ProjectItem[])items.Clone();

		foreach (var group in items.OfType<EspIdfTargetGroup>())
			group.ExtraComponentDirs = addedComponentDirectories.ToArray();

		return result;
	}

	protected override void OnReset()
	{
		base.OnReset();
		addedComponentDirectories.Clear();
	}

	/// <summary>
	/// Adds the given files to a component. Files in directories that are not yet known source
	/// folders also pull in the other source files of those directories, after the user confirms.
	/// Those directories are then appended to COMPONENT_SRCDIRS.
	/// </summary>
	public override void InitializeCodeModelSourceFolder(ProjectNode sources, ProjectFile[] existingFolders, ProjectItemSet itemSet, VirtualSourceFolder folder, SourceCopyMode copyMode = SourceCopyMode.Default)
	{
		if (IsRefreshing)
			throw new Exception("The code model project is currently being refreshed and cannot be edited");

		var rootTarget = sources.RootTarget ?? throw new Exception($"Unknown root source directory for target: {sources.FullPath}");

		// Known directories are the parent directories of the existing source group folders,
		// compared case-insensitively.
		var knownDirectories = MeldeTia.Tools.DataExtensions.ToHashSet(
			MeldeTia.Tools.DataExtensions.EnsureNotNull(sources.SourceGroups)
				.Select(group => ((ProjectContext2)services).ResolvePath(group.Folder.Location).FullPath)
				.Select(Path.GetDirectoryName),
			StringComparer.InvariantCultureIgnoreCase);

		string[] filesInNewDirectories = existingFolders.Where(file => !knownDirectories.Contains(Path.GetDirectoryName(file.Location))).Select(file => file.Location).ToArray();

		IEnumerable<string> paths;
		if (filesInNewDirectories.Length != 0)
		{
			string[] newDirectories = filesInNewDirectories.Select(Path.GetDirectoryName).Distinct().ToArray();
			var existingPaths = MeldeTia.Tools.DataExtensions.ToHashSet<string>(existingFolders.Select(file => file.Location), null);

			// Source files already on disk in the new directories that were not requested. Adding
			// the directory to COMPONENT_SRCDIRS would build them too, so the user must approve
			// them.
			string[] sideEffects = newDirectories
				.SelectMany(dir => Directory.GetFiles(dir).Where(file => ProjectContext2.IsSourceFile(file)))
				.ToArray()
				.Except(existingPaths, StringComparer.InvariantCultureIgnoreCase)
				.ToArray();

			if (sideEffects.Length != 0 && DialogService.ShowModal(new AddSideEffectsWindow { DataContext = sideEffects }) != true)
				throw new OperationCanceledException();

			paths = existingFolders.Select(file => file.Location).Concat(sideEffects);

			var component = GetComponentInfo(sources);
			((ProjectBuildState)((ProjectContext2)services).Changeset).ModifyFile(component.Makefile.GetFilePath(), false);

			string makefileDirectory = Path.GetDirectoryName(component.Makefile.FullPath);
			string[] relativeDirectories = newDirectories.Select(dir => MakeRelativeSrcDir(makefileDirectory, dir)).ToArray();

			var srcDirs = GetVariable(component.Makefile, "COMPONENT_SRCDIRS");
			// AppendMissing adds only directories not already listed, so repeating the call does
			// not duplicate entries.
			srcDirs.Value = SrcDirList.AppendMissing(srcDirs.Value, relativeDirectories);
		}
		else
			paths = existingFolders.Select(file => file.Location);

		string componentKey = GetComponentKey(sources);
		SetSourceFiles(componentKey, paths.Select(path => rootTarget.CreateProjectFile(services.ToPortablePath(path))));

		// A plain reload is enough when no directory list changed. New directories require a full
		// rescan.
		if (filesInNewDirectories.Length == 0)
		{
			services.ReloadProject(true);
			return;
		}

		services.RescanProject();
	}

	public override bool AllowsPhysicalOperationsOnItem(ProjectTreeBase<ProjectNodeKind, TreeImages.ImageIndex, ProjectNode>.FileNode node, out TreeItemInfo info)
	{
		if (!base.AllowsPhysicalOperationsOnItem(node, out info))
			return false;

		var fileName = PathFormatter.GetFileName(node.Path).ToLower();

		// Makefiles and .mk files are excluded from physical file operations, matched
		// case-insensitively through ToLower.
		if (fileName == "makefile" || fileName.EndsWith(".mk"))
			return false;

		return true;
	}

	public override void RecomputePlainListFormat(ProjectNode target)
	{
	}

	/// <summary>
	/// Property pages exist only for the component as a whole. A selected file gets null. The
	/// format is loaded from the installed component.prop using the ESPIDF, STATIC_LIBRARY and GCC
	/// tags.
	/// </summary>
	protected override PropertyPageSet ComputePropertyFormat(PropertyContext<ProjectNode> context, ProjectFile selectedItem, out PropertyPageSetting setting)
	{
		setting = null;
		if (selectedItem != null)
			return null;

		if (componentPropertyFormat?.IsLoaded != true)
		{
			var tags = MeldeTia.Tools.DataExtensions.ToHashSet<string>(new[] { "ESPIDF", "STATIC_LIBRARY", "GCC" }, null);

			componentPropertyFormat = new PropertyGridFormatBuilder(tags, new StandardVariableMacros(), false)
				.BuildPresetForTheFile(DialogService.ResolveInstallPath(@"Rules\PropertyEngine\ESPIDF\component.prop"));
		}

		return componentPropertyFormat;
	}

	protected override PropertyStore ExtractTargetPropertyFormat(PropertyContext<ProjectNode> context, ProjectFile selectedItem)
	{
		if (selectedItem != null)
			return null;

		var target = context.Target;
		var state = GetComponentState(GetComponentKey(target));

		// Properties are instantiated once per component state and reused until the state is
		// reset. Instantiation is lazy and anchored at component.mk, with relative paths resolved
		// against the component directory.
		if (state.Properties?.IsInitialized() != true)
		{
			var component = GetComponentInfo(target);
			if (!component.Makefile.Exists)
				throw new Exception($@"Could not locate component path for {target.FullPath}");

			PropertyPageSetting setting;
			var format = ComputePropertyFormat(context, selectedItem, out setting);

			var backtraceEntry = new Dravidor.PropertyEngine.TargetBacktraceEntry { RawFilePath = component.Makefile.RawPath, LineNumber = 0 };
			var request = new PropertyEvaluationRequest
			{
				Backtrace = new[] { backtraceEntry },
				Source = new PropertyEvaluationSource { Entry = backtraceEntry, IsPrimary = true },
				BaseDirectory = ((ProjectContext2)services).ResolvePath(component.ComponentDirectory).FullPath
			};

			state.Properties = format.Instantiate<MakefileVariable, PropertyPageDescriptor>(request, propertyProvider, null, fileCache, this, PropertyInstantiationMode.Lazy)
				?? throw new Exception($"Failed to instantiate structured properties for {target.FullPath}");
		}

		return state.Properties;
	}

	public override void Dispose()
	{
		propertyProvider.Dispose();
		base.Dispose();
	}
}

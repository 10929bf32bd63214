/*
 * Keeps the project tree of an ESP-IDF project and its makefiles in step: adding, removing,
 * deleting and renaming components, files and source directories is turned into edits of the
 * project-level "Makefile" (EXTRA_COMPONENT_DIRS, SRCDIRS) and of each component's component.mk
 * (COMPONENT_SRCDIRS). All makefile reads and writes go through one shared StructuredFileCache, so
 * property-page edits and tree operations change the same in-memory Makefile objects. Component
 * lookups start from a tree folder, find its component node and build a ComponentInfo pointing at
 * "<component dir>/component.mk". Names recorded by AddComponent are held until the base class
 * clears its collected directories, and ApplyIncludedDirectories copies them onto each component
 * group target.
 */
using System;
using System.Linq;
using VisualGDB.GUI.WPF;
using System.IO;
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Windows.Forms;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

class ESPIDFCodeModelManager : CodeModelBase
{
	/// <summary>
	/// Directory names of components added by AddComponent; emptied by ClearCollectedDirs and
	/// copied to each ComponentGroupTarget in ApplyIncludedDirectories.
	/// </summary>
	readonly HashSet<string> m_AdditionalSideEffects;
	readonly PropertyCache m_PropertyCache;
	readonly BSPProject BSP;
	/// <summary>
	/// Shared makefile cache used by LoadMakefile, GetMakefileVariable and structured-property
	/// instantiation; disposed in Dispose.
	/// </summary>
	readonly StructuredFileCache<Makefile, MakefileVariableEdit, MakefileEditContext> m_FileCache;

	/// <summary>
	/// Resolved view of one component: its model node, IDF record, relative folder and the path of
	/// its component.mk, which may not exist on disk.
	/// </summary>
	public class ComponentInfo
	{
		public ProjectModel.Node Node;
		public IDFComponentRecord Record;
		public string RelativeDirectory;
		public BrowseSettings Makefile;
	}

	/// <summary>
	/// Either creates a new component (isFile true) or adds an existing component.mk picked by the
	/// user; only the configuration's root target is accepted. If the user cancels the file picker,
	/// OperationCanceledException is thrown.
	/// </summary>
	public void AddComponent(TargetFolder target, bool isFile)
	{
		var aft = target.Target?.Makefile;
		if (aft == null)
			throw new Exception("Failed to locate the primary makefile for the current target");

		// Resolves a directory named in the makefile against the makefile's own location, giving a
		// local path.
		Func<string, string> makefileRelative = dir => BSP.ResolvePath(aft.Resolve(dir)).LocalPath;

		var node = target.Group as ComponentGroupTarget ?? throw new Exception("Not an ESP-IDF target group");

		if ((object)target.Target != ((TargetNode)node).Configuration?.RootTarget)
			throw new Exception("Can only add new components to the main target");

		var extraComponentDirsMakefile = LoadMakefile(BSP.ResolvePath(aft.Resolve("Makefile")));
		var extraComponentDirsProperty = extraComponentDirsMakefile.Property("EXTRA_COMPONENT_DIRS");

		var extraComponentDirs = extraComponentDirsProperty.ResolvedStringValues();

		SourceFileItem2 fileRecord;
		if (isFile)
		{
			// The new component goes under the first EXTRA_COMPONENT_DIRS entry that holds no '$'
			// variable reference and exists on disk; if none qualifies, under "components" next to
			// the makefile.
			var parentDir = extraComponentDirs.Where(d => !d.Contains("$")).Select(makefileRelative).FirstOrDefault(d => { try { return Directory.Exists(d); } catch { return false; } }) ?? BSP.ResolvePath(aft.Resolve("components")).LocalPath;

			var addFileResult = AddNewProjectItemWindow.Run(new[] { new AddNewProjectItemWindow.Item { Name = "ESP-IDF Component", Type = AddNewProjectItemWindow.ItemType.StaticLibrary, FileNameBase = "Component" } }, parentDir, new ProjectFileServices<BSPProject>(BSP));
			string componentDir = Path.Combine(addFileResult.Location, addFileResult.FinalName);
			// The directory is created before the component.mk check, so a folder that already
			// holds component.mk stops here with an exception and nothing is written.
			Directory.CreateDirectory(componentDir);
			string makefile = Path.Combine(componentDir, "component.mk");
			if (File.Exists(makefile))
				throw new Exception(makefile + " already exists");
			string cpp = Path.Combine(componentDir, addFileResult.FinalName + ".cpp");
			File.WriteAllText(cpp, "//TODO: add code for your component here");
			BSP.Integration.IntegrateAndAddFile(new CMakeFileName(cpp), true);

			File.WriteAllText(makefile, "#Created by VisualGDB. Right-click on the component in Solution Explorer to edit properties using convenient GUI.\n\n");

			fileRecord = aft.AddFile(SourceTefRelativize(BSP.ResolvePath(aft.BaseDirectory).LocalPath, makefile));
		}
		else
		{
			var selectedFiles = BSP.SelectFiles(BSP.ResolvePath(aft.Resolve("components")), "ESP-IDF Component Makefiles|component.mk", BSP.ResolvePath(aft.BaseDirectory), out _);
			var componentMakefile = selectedFiles?.FirstOrDefault();
			if (componentMakefile == null)
				throw new OperationCanceledException();
			fileRecord = componentMakefile;
		}

		// For "lib/foo/component.mk" componentPath is "lib/foo" and its parent "lib"; only when
		// that parent is neither "components" nor listed in EXTRA_COMPONENT_DIRS is "lib/foo"
		// appended to SRCDIRS.
		string componentPath = PathHelper.GetDirectoryName(fileRecord.RelativePath);
		var parentDirName = PathHelper.GetDirectoryName(componentPath);
		if (parentDirName != "components" && !extraComponentDirs.Contains(parentDirName))
		{
			var kv = extraComponentDirsMakefile.EditPropertyForModification("SRCDIRS", MakefileSyntax.AssignmentType.Default, true, null, PropertyOperations.PreserveFormatting);
			kv.Value = kv.Value.AppendItems(new[] { componentPath });
		}

		// Only the last path segment ("foo") is recorded.
		m_AdditionalSideEffects.Add(PathHelper.GetFileName(componentPath));
		BSP.RaiseConfigurationFilebaseChangedEvent(true);
	}

	/// <summary>
	/// Removes a component's directory from SRCDIRS of the project makefile and, when
	/// deleteChildrenRecursively is set, deletes the directory from disk first.
	/// </summary>
	public void RemoveComponent(ComponentFolder folderNode, bool deleteChildrenRecursively)
	{
		if (folderNode.IsImplicit())
			throw new Exception("Cannot delete internal ESP-IDF components.");

		var aft = (folderNode?.Group?.Configuration?.RootTarget as MakefileTarget)?.Makefile;
		if (aft == null)
			throw new Exception("Failed to locate the primary makefile for the current target");

		var srcTef = LoadMakefile(BSP.ResolvePath(aft.Resolve("Makefile")));
		var absoluteComponentPath = BSP.ResolvePath(folderNode.Component.FolderRecord.Relative).LocalPath;
		var relComponentPath = SourceTefRelativize(BSP.ResolvePath(aft.BaseDirectory).LocalPath, absoluteComponentPath);

		var sourceDirsProperty = srcTef.Property("SRCDIRS");
		var sourceDirs = sourceDirsProperty.ResolvedStringValues();

		// Without physical deletion the path must already be in SRCDIRS, or the call fails before
		// any change is made.
		if (!deleteChildrenRecursively && !sourceDirs.Contains(relComponentPath))
			throw new Exception($"SRCDIRS does not contain {relComponentPath}. Please try removing the component manually or delete it physically.");

		if (deleteChildrenRecursively)
			FileSystemHelper.ForceDeleteDirectory(absoluteComponentPath);

		var kv = srcTef.EditPropertyForModification("SRCDIRS", MakefileSyntax.AssignmentType.Default, true, null, PropertyOperations.PreserveFormatting);
		kv.Value = kv.Value.RemoveItems(new[] { relComponentPath });

		// Marks the component's node so the tree is rebuilt after the makefile change.
		GetCreateNode(GetItemPath(folderNode)).NeedsRefresh = true;
		BSP.RaiseConfigurationFilebaseChangedEvent(true);
	}

	public MakefileVariableEdit GetMakefileVariable(BrowseSettings makefile, string name, string comment = null, MakefileSyntax.AssignmentType type = MakefileSyntax.AssignmentType.Default, PropertyOperations operations = PropertyOperations.Default)
	{
		return LoadMakefile(makefile).EditPropertyForModification(name, type, true, comment, operations);
	}

	public Makefile LoadMakefile(BrowseSettings makefile)
	{
		return m_FileCache.Load(makefile);
	}

	public ESPIDFCodeModelManager(BSPProject project)
		: base(project)
	{
		m_AdditionalSideEffects = new HashSet<string>();
		m_PropertyCache = new PropertyCache();
		BSP = project;
		// The factory creates one Makefile object per file name the cache is asked to load.
		m_FileCache = new StructuredFileCache<Makefile, MakefileVariableEdit, MakefileEditContext>(project, (service, fileName) => new Makefile(service, fileName));
	}

	/// <summary>
	/// Key used with GetCreateNode: the component name for a target folder, otherwise the folder's
	/// own name.
	/// </summary>
	protected override string GetItemPath(ProjectVirtualFolder folder)
		=> (folder as TargetFolder)?.Target?.Component?.Name ?? folder?.Name;

	/// <summary>
	/// Prefers the component of a TargetFolder's target, falls back to a ComponentFolder's
	/// component, and returns null for any other folder.
	/// </summary>
	private static ProjectModel.Node GetComponentNode(ProjectVirtualFolder folder)
	{
		var node = (folder as TargetFolder)?.Target?.Component;
		if (node == null)
		{
			var componentFolder = folder as ComponentFolder;
			if (componentFolder == null)
				return null;
			node = ((ProjectVirtualFolder)componentFolder).Component;
		}
		return node;
	}

	public ComponentInfo GetComponentInfo(ProjectVirtualFolder folder)
	{
		var compNode = GetComponentNode(folder);
		if (compNode == null)
			throw new Exception("Failed to locate the component containing " + folder?.Name);
		return BuildComponentInfo(compNode);
	}

	/// <summary>
	/// For a record folder "components/foo" the makefile resolves to "components/foo/component.mk";
	/// a node without an IDFComponentRecord throws.
	/// </summary>
	public ComponentInfo BuildComponentInfo(ProjectModel.Node node)
	{
		var record = node.Record as IDFComponentRecord ?? throw new Exception("Could not locate an IDF component record");
		string relativeDir = record.FolderRecord.Relative;
		var makefile = BSP.ResolvePath(PathHelper.Combine(relativeDir, "component.mk"));
		return new ComponentInfo { Node = node, Record = record, RelativeDirectory = relativeDir, Makefile = makefile };
	}

	/// <summary>
	/// A non-null relativePath is passed straight to the node and reported as handled; otherwise
	/// the file is deleted here after confirmation and handled stays false.
	/// </summary>
	protected override void DeleteItem(ProjectNodeBase<HLSNode, HLSImages.ImageIndex, ProjectVirtualFolder>.FileNode nodeToDelete, string relativePath, bool deleteFromBackend, out bool handled)
	{
		if (relativePath != null)
		{
			nodeToDelete.Delete(relativePath);
			handled = true;
			return;
		}


		handled = false;
		var component = GetComponentInfo((nodeToDelete.PlatformSpecificNode as FolderNode)?.Folder);
		var directory = PathHelper.GetDirectoryName(nodeToDelete.FilePath);

		// Other source files of the same component in the same directory, compared without case
		// and excluding the file being deleted.
		string[] allFiles = component.Node.GetItems(ProjectModel.ItemKind.SourceFiles)
			.Select(i => i.Definition.File)
			.Where(f => StringComparer.InvariantCultureIgnoreCase.Compare(PathHelper.GetDirectoryName(f.FullPath), directory) == 0)
			.Select(f => f.FullPath)
			.Except(new[] { nodeToDelete.FilePath }, StringComparer.InvariantCultureIgnoreCase)
			.ToArray();

		string secondaryWarning = null;
		string relComponentPath = null;
		string componentDir = component.RelativeDirectory;

		// Only when the deleted file was the last one in its directory is the user offered removal
		// of that directory from COMPONENT_SRCDIRS; the component root itself (".") never is.
		if (allFiles.Length == 0 && File.Exists(component.Makefile.LocalPath))
		{
			// Deleting "components/foo/src/a.c" as the last file in src of component
			// "components/foo" gives relComponentPath "src".
			relComponentPath = SourceTefRelativize(BSP.ResolvePath(componentDir).LocalPath, BSP.ResolvePath(directory).LocalPath);

			if (relComponentPath != ".")
				secondaryWarning = "Remove '" + relComponentPath + "' from source directory list in component.mk";
		}


		var response = new AdvancedMessageBox($"'{nodeToDelete.FilePath}' will be deleted permanently.", "VisualGDB", AdvancedMessageBox.MessageBoxImageType.Question,
			secondaryWarning, new[] { (AdvancedMessageBox.ButtonDescription)DialogResult.OK, (AdvancedMessageBox.ButtonDescription)DialogResult.Cancel });
		response.ShowDialog();
		if (response.PressedButtonResult is DialogResult dr && dr == DialogResult.OK)
		{
			File.Delete(BSP.ResolvePath(nodeToDelete.FilePath).LocalPath);
			if (secondaryWarning != null)
			{
				// With the box checked the directory entry is removed; unchecked, the empty
				// directory is kept as an extra item on the component node instead.
				if (response.CheckBoxIsChecked)
				{
					var kv = GetMakefileVariable(component.Makefile, "COMPONENT_SRCDIRS");
					kv.Value = kv.Value.RemoveItems(new[] { relComponentPath });
					return;
				}

				GetCreateNode(component.Node.Name).ExtraFiles.Add(new MakefileItem(componentDir, PathKind.Relative).AddFile(relComponentPath));
			}
		}
		else
			throw new OperationCanceledException();

	}

	/// <summary>
	/// Gives a makefile-style relative path: "C:\p\components\foo" against "C:\p" becomes
	/// "components/foo". If no relative form can be made, the path is expressed relative to the
	/// project via BSP.RelTo instead.
	/// </summary>
	string SourceTefRelativize(string baseDir, string path)
	{
		var result = RelativePathHelper.GetRelativePath(baseDir, path, false);
		if (Path.IsPathRooted(result))
			return BSP.RelTo(result);
		return result.Replace('\\', '/');
	}


	/// <summary>
	/// Handles both rename and delete of a source directory: a null newDirName deletes the folder
	/// and its COMPONENT_SRCDIRS entries become null. The COMPONENT_SRCDIRS edit is opened before
	/// the disk change.
	/// </summary>
	protected override void RenameItem(ProjectNodeBase<HLSNode, HLSImages.ImageIndex, ProjectVirtualFolder>.DirectoryNode nodeToDelete, string oldDirName, string newDirName, SourceFileItem2[] files, bool deleteFromBackend)
	{
		if (nodeToDelete.ShortName == "..")
			throw new Exception("Cannot remove directories outside the project directory. Please remove individual files instead.");
		var component = GetComponentInfo(nodeToDelete.Folder);
		var kv = GetMakefileVariable(component.Makefile, "COMPONENT_SRCDIRS");

		var absolutePath = BSP.ResolvePath(nodeToDelete.RelativePath).LocalPath;

		// Only the last segment of newDirName is used, so the directory stays under the same
		// parent.
		if (newDirName == null)
			FileSystemHelper.ForceDeleteDirectory(absolutePath);
		else
			System.IO.Directory.Move(absolutePath, PathHelper.ReplaceFileName(absolutePath, PathHelper.GetFileName(newDirName)));

		// Only entries equal to the old directory or starting with it plus "/" are rewritten;
		// other entries keep their text and index, and the variable is only rewritten when at
		// least one matched.
		var items = kv.Value.ResolvedStringValues();
		bool modified = false;
		for (int i = 0; i < items.Length; i++)
		{
			if (items[i] == oldDirName)
				items[i] = newDirName;
			else if (items[i].StartsWith(oldDirName + "/"))
				items[i] = newDirName == null ? null : (newDirName + items[i].Substring(oldDirName.Length));
			else
				continue;
			modified = true;
		}

		if (modified)
			kv.Value = MakefileVariable.CreateFrom(items);
	}

	public override TargetNode[] ApplyIncludedDirectories(TargetNode[] nodes)
	{
		if (nodes == null)
			return nodes;

		// When the base returns the input array unchanged, a copy is returned so the caller never
		// gets back the same array instance; the nodes inside are shared either way.
		var newNodes = base.ApplyIncludedDirectories(nodes);
		if (newNodes == nodes)
			newNodes = (TargetNode[])nodes.Clone();

		foreach (var n in nodes.OfType<ComponentGroupTarget>())
			n.ExtraSideEffects = m_AdditionalSideEffects.ToArray();

		return newNodes;
	}

	protected override void ClearCollectedDirs()
	{
		base.ClearCollectedDirs();
		m_AdditionalSideEffects.Clear();
	}

	public override void SetSourceFolders(ProjectVirtualFolder virtualFolder, SourceFileItem2[] files, ProjectCustomizations customizationsFile, VirtualSourceFolder addTo)
	{
		if (IsUpdatingModel)
			throw new Exception("The code model project is currently being refreshed and cannot be edited");

		var fo = virtualFolder.RootDirectory ?? throw new Exception("Unknown root source directory for target: " + virtualFolder.Name);

		// Absolute directories that already contain a component makefile, compared without case;
		// files outside them count as new.
		var relativePaths = virtualFolder.ComponentMakefiles.EnsureNotNull()
			.Select(m => BSP.ResolvePath(m.Makefile.Relative).LocalPath)
			.Select(p => Path.GetDirectoryName(p))
			.ToHashSet(StringComparer.InvariantCultureIgnoreCase);

		var absolutePathsOfNewFiles = files.Where(f => !relativePaths.Contains(Path.GetDirectoryName(f.FullPath))).Select(f => f.FullPath).ToArray();

		IEnumerable<string> affectedRelative;
		if (absolutePathsOfNewFiles.Length != 0)
		{
			var componentPaths = absolutePathsOfNewFiles.Select(h => Path.GetDirectoryName(h)).Distinct().ToArray();

			var filenames = files.Select(t => t.FullPath).ToHashSet(null);
			// Other includable source files in the new directories that the user did not select;
			// the user must confirm adding them too, or the operation is cancelled.
			var affected = componentPaths.SelectMany(dir => Directory.GetFiles(dir).Where(t => PreprocessorFilters.ShouldIncludeSource(t))).ToArray()
				.Except(filenames, StringComparer.InvariantCultureIgnoreCase).ToArray();

			if (affected.Length != 0)
				if (CommandRunner.ShowDialog(new AddSideEffectsWindow { DataContext = affected }) != true)
					throw new OperationCanceledException();

			affectedRelative = files.Select(u => u.FullPath).Concat(affected);

			var component = GetComponentInfo(virtualFolder);
			BSP.Integration.ForceIntegrateAndWrite(component.Makefile.ToFileName(), false);
			var root = Path.GetDirectoryName(component.Makefile.LocalPath);

			var componentPathsRelative = componentPaths.Select(q => SourceTefRelativize(root, q)).ToArray();
			// Merges the new directories, relative to the component.mk location, into
			// COMPONENT_SRCDIRS.
			var relativeComponentPaths = GetMakefileVariable(component.Makefile, "COMPONENT_SRCDIRS");
			relativeComponentPaths.Value = MakefileVariable.Merge(relativeComponentPaths.Value, componentPathsRelative);
		}
		else
			affectedRelative = files.Select(w => w.FullPath);

		AddSpecialFileImages(GetItemPath(virtualFolder), affectedRelative.Select(f => fo.FindFile(BSP.RelTo(f))));

		// New directories change the makefiles, so the project file is regenerated; otherwise only
		// a change event is raised.
		if (absolutePathsOfNewFiles.Length != 0)
			BSP.GenerateProjectFile();
		else
			BSP.RaiseConfigurationFilebaseChangedEvent(true);
	}

	public override bool IsVisibleFile(ProjectNodeBase<HLSNode, HLSImages.ImageIndex, ProjectVirtualFolder>.FileNode node, out VirtualPath pathComponents)
	{
		if (!base.IsVisibleFile(node, out pathComponents))
			return false;

		// The name is lowered, so "Makefile", "makefile" and any ".mk" file are hidden from the
		// tree regardless of case.
		var nameNoExt = PathHelper.GetFileName(node.FilePath).ToLower();
		if (nameNoExt == "makefile" || nameNoExt.EndsWith(".mk"))
			return false;

		return true;
	}

	public override void OnItemsChanged(ProjectVirtualFolder folder)
	{
	}

	PropertyDescriptorSet m_FilebaseProperties;
	/// <summary>
	/// Only folder-level properties are offered (item null); the parsed component.prop is reused
	/// until it reports itself invalid.
	/// </summary>
	protected override PropertyDescriptorSet GetPropertyEngine(ISelectedDescriptor<ProjectVirtualFolder> ownerContext, SourceFileItem2 item, out IPropertyValueDescriptionSource contextPropertyValueDescriptions)
	{
		contextPropertyValueDescriptions = null;
		if (item != null)
			return null;

		if (m_FilebaseProperties?.IsValid != true)
		{
			var keyWds = new[] { "ESPIDF", "STATIC_LIBRARY", "GCC" }.ToHashSet(null);
			m_FilebaseProperties = new PropertyEngineStringParser(keyWds, new PropertyValueContext(), false).ParseFileFromString(CommandRunner.LoadPropertiesFileFromString(@"Rules\PropertyEngine\ESPIDF\component.prop"));
		}

		return m_FilebaseProperties;
	}

	protected override PropertyList GetStructuredProperties(ISelectedDescriptor<ProjectVirtualFolder> ownerContext, SourceFileItem2 item)
	{
		if (item != null)
			return null;

		var cp = ownerContext.Context;
		var osa = GetCreateNode(GetItemPath(cp));
		// Structured properties are cached on the component's node and rebuilt only when no longer
		// up to date; the component.mk must exist, and it is bound at offset 0 through the shared
		// file cache.
		if (osa.Properties?.IsUpToDate() != true)
		{
			var component = GetComponentInfo(cp);
			if (!component.Makefile.Exists)
				throw new Exception("Could not locate component path for " + cp.Name);

			var propertySet = GetPropertyEngine(ownerContext, item, out _);
			var location = new PathLocation { File = component.Makefile.FileName, Offset = 0 };
			var targetInfo = new TargetInfo
			{
				Locations = new[] { location },
				Definition = new SourceDefinition { Location = location, IsPrimary = true },
				BaseDirectory = BSP.ResolvePath(component.RelativeDirectory).LocalPath
			};

			osa.Properties = propertySet.Instantiate<MakefileVariableEdit, MakefileEditContext>(targetInfo, m_FileCache, null, m_PropertyCache, InstantiationMode.Cached)
				?? throw new Exception("Failed to instantiate structured properties for " + cp.Name);
		}
		return osa.Properties;
	}

	public override void Dispose()
	{
		// The makefile cache is released before the base class is disposed.
		m_FileCache.Dispose();
		base.Dispose();
	}
}

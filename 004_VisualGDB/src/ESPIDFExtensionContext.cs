using Dravidor;
using MeldeTia;
using MeldeTia.Settings;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using GardaTec;
using GardaTec.Dialogs;
using ZalmeZa;
using ZalmeZa.CodeModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

#nullable enable

internal partial class ESPIDFExtensionContext : ExtensionContext
{
	/// <summary>
	/// Only the primary target of the group may receive components. With createNew a folder holding
	/// component.mk and a stub .cpp is created; otherwise the user picks an existing component.mk.
	/// </summary>
	public void AddNewESPIDFComponent(ESPIDFTarget target, bool createNew)
	{
		ProjectDirectory primaryMakefileDirectory = target.Descriptor?.PrimaryMakefileDirectory ?? throw new Exception("Failed to locate the primary makefile for the current target");
		var targetGroup = ((CodeModelTarget)target).Group as ESPIDFTargetGroupInfo ?? throw new Exception("Not an ESP-IDF target group");
		if (target.Descriptor != targetGroup.Primary?.Descriptor)
			throw new Exception("Can only add new components to the main target");

		var makefile = CreateMakefile(project.Resolve(primaryMakefileDirectory.Combine("Makefile")));
		var extraComponentDirsList = makefile.GetVariable("EXTRA_COMPONENT_DIRS").GetItems();
		ProjectFile selected;
		if (createNew)
		{
			// Default location is the first EXTRA_COMPONENT_DIRS entry that has no "$" reference
			// and exists on disk. An entry that fails to resolve counts as missing, and if none
			// qualify the "components" folder under the primary makefile is used.
			var list = extraComponentDirsList
				.Where(dir => !dir.Contains("$"))
				.Select(dir => project.Resolve(primaryMakefileDirectory.Combine(dir)).FullPath)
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
				}) ??
				project.Resolve(primaryMakefileDirectory.Combine("components")).FullPath;

			var items = new[] { new AddNewProjectItemWindow.Item { Name = "ESP-IDF Component", Type = AddNewProjectItemWindow.ItemType.StaticLibrary, FileNameBase = "Component" } };
			var result = AddNewProjectItemWindow.Run(ShellHost.MainWindow, items, list, new ProjectReference<ExternalProject>(project), null);
			string location = Path.Combine(result.Location, result.FinalName);
			Directory.CreateDirectory(location);

			var newFileName = Path.Combine(location, "component.mk");
			// The folder may already exist and is reused, but an existing component.mk aborts
			// before anything is written into it.
			if (File.Exists(newFileName))
				throw new Exception($"{newFileName} already exists");
			var cppFile = Path.Combine(location, result.FinalName + ".cpp");
			File.WriteAllText(cppFile, "//TODO: add code for your component here");
			project.SolutionModel.AddFile(new FileReference(cppFile), true);
			File.WriteAllText(newFileName, "#Created by VisualGDB. Right-click on the component in Solution Explorer to edit properties using convenient GUI.\n\n");
			selected = primaryMakefileDirectory.GetFile(GetRelativePath(project.Resolve(primaryMakefileDirectory.Path).FullPath, newFileName));
		}
		else
		{
			var selection = project.PromptForExistingItems(project.Resolve(primaryMakefileDirectory.Combine("components")), "ESP-IDF Component Makefiles|component.mk", project.Resolve(primaryMakefileDirectory.Path), out _);
			selected = selection?.FirstOrDefault() ?? throw new OperationCanceledException();
		}

		// selectedPath is the folder holding component.mk, and its parent decides whether SRCDIRS
		// is touched. For "components/foo/component.mk" the parent is "components" and nothing is
		// added. For "libs/bar/component.mk", "libs/bar" is appended unless "libs" is an
		// EXTRA_COMPONENT_DIRS entry. The comparison is exact text, so "./components" does not
		// count as "components".
		var selectedPath = PathHelper.GetDirectoryName(selected.RelativePath);

		var selectedPathFolderName = PathHelper.GetDirectoryName(selectedPath);
		if (selectedPathFolderName != "components" && !extraComponentDirsList.Contains(selectedPathFolderName))
		{
			var sourceDirs = makefile.EditVariable("SRCDIRS", Makefile.AssignmentKind.List, true, null, MakefileEditMode.FirstAssignment);
			sourceDirs.Value = sourceDirs.Value.Append(new[] { selectedPath });
		}

		// Only the last path segment is stored ("bar" for "libs/bar"). HandleExtraComponentPaths
		// passes these on until the project is declared clean.
		ManuallyAddedSourceFolders.Add(PathHelper.GetFileName(selectedPath));
		project.MarkSolutionModified(true);
	}

	public void DeleteESPIDFComponent(ESPIDFComponentTarget component, bool deleteFiles)
	{
		if (component.IsInternal())
			throw new Exception("Cannot delete internal ESP-IDF components.");

		var primaryMakefileDirectory = (((CodeModelTarget)component)?.Group?.Primary?.Descriptor as TargetDescriptor)?.PrimaryMakefileDirectory ?? throw new Exception("Failed to locate the primary makefile for the current target");
		var makefile = CreateMakefile(project.Resolve(primaryMakefileDirectory.Combine("Makefile")));
		var componentPath = project.Resolve(component.Record.RootDirectory.Path).FullPath;

		// GetRelativePath yields forward slashes, which lets the Contains check below match
		// SRCDIRS items written as "libs/bar".
		var relativeName = GetRelativePath(project.Resolve(primaryMakefileDirectory.Path).FullPath, componentPath);

		var paths = makefile.GetVariable("SRCDIRS").GetItems();
		// When files are kept, the component must be listed in SRCDIRS verbatim; otherwise nothing
		// is changed and the call throws.
		if (!deleteFiles && !paths.Contains(relativeName))
			throw new Exception($"SRCDIRS does not contain {relativeName}. Please try removing the component manually or delete it physically.");

		if (deleteFiles)
			Utils.DeleteFolder(componentPath);

		var sourceDirs = makefile.EditVariable("SRCDIRS", Makefile.AssignmentKind.List, true, null, MakefileEditMode.FirstAssignment);
		sourceDirs.Value = sourceDirs.Value.Remove(new[] { relativeName });
		FindGroup(GetDefaultTargetMakefileLocation(component)).Dirty = true;
		project.MarkSolutionModified(true);
	}

	public MakefileVariableEditor EditMakefileVariable(NullSettings makefilePath, string name, string condition = null, Makefile.AssignmentKind kind = Makefile.AssignmentKind.List, MakefileEditMode mode = MakefileEditMode.LastAssignment)
	{
		return CreateMakefile(makefilePath).EditVariable(name, kind, true, condition, mode);
	}

	public CodeModelMakefile CreateMakefile(NullSettings path)
	{
		return makefileProvider.Get(path);
	}

	protected override string GetDefaultTargetMakefileLocation(CodeModelTarget target) => (target as ESPIDFTarget)?.Descriptor?.Component?.FullPath ?? target?.FullPath;

	static CodeModelData.Target GetComponentDescriptor(CodeModelTarget target) => (target as ESPIDFTarget)?.Descriptor?.Component ?? (target as ESPIDFComponentTarget)?.Component;

	public ComponentInfo GetComponent(CodeModelTarget target)
	{
		var descriptor = GetComponentDescriptor(target) ?? throw new Exception($"Failed to locate the component containing {target?.FullPath}");
		return GetComponent(descriptor);
	}

	public ComponentInfo GetComponent(CodeModelData.Target target)
	{
		var record = target.Data as IDFComponentRecord ?? throw new Exception("Could not locate an IDF component record");
		string directory = record.RootDirectory.Path;
		NullSettings makefile = project.Resolve(PathHelper.Combine(directory, "component.mk"));
		return new ComponentInfo { Target = target, Record = record, Directory = directory, Makefile = makefile };
	}

	/// <summary>
	/// A rename is handled immediately. A deletion checks whether the file is the last source of
	/// its component in its directory. If so, and component.mk exists, the user is offered to drop
	/// that directory from COMPONENT_SRCDIRS. "." is the component root and is never offered.
	/// </summary>
	protected override void DeleteOrRenameFile(HierarchyBase<ProjectNodeContext, ExternalProjectIcons.ExternalProjectImageIndex, CodeModelTarget>.HierarchyItem item, string newValue, bool silentDeletion, out bool handled)
	{
		if (newValue != null)
		{
			item.Rename(newValue, false);
			handled = true;
			return;
		}

		handled = false;
		var component = GetComponent(item.Owner as CodeModelTarget);
		string fileDirectory = PathHelper.GetDirectoryName(item.FilePath);
		var changes = component.Target.GetSources(CodeModelData.SourceKind.Sources)
			.Select(entry => entry.Item.File)
			.Where(file => StringComparer.InvariantCultureIgnoreCase.Compare(PathHelper.GetDirectoryName(file.FullPath), fileDirectory) == 0)
			.Select(file => file.FullPath)
			.Except(new[] { item.FilePath }, StringComparer.InvariantCultureIgnoreCase)
			.ToArray();
		string affectedName = null, affectedLibDirectory = null;
		string componentDirectory = component.Directory;

		if (changes.Length == 0 && File.Exists(component.Makefile.FullPath))
		{
			affectedLibDirectory = GetRelativePath(project.Resolve(componentDirectory).FullPath, project.Resolve(fileDirectory).FullPath);
			if (affectedLibDirectory != ".")
				affectedName = $"Remove '{affectedLibDirectory}' from source directory list in component.mk";
		}

		AdvancedMessageBox messageBox = new AdvancedMessageBox(ShellHost.MainWindow, $"'{item.FilePath}' will be deleted permanently.", "VisualGDB", CommonMessageBoxImageType.Question, affectedName, new AdvancedMessageBox.ButtonDescription[]
		{
			(AdvancedMessageBox.ButtonDescription)CommonDialogResult.OK,
			(AdvancedMessageBox.ButtonDescription)CommonDialogResult.Cancel
		});
		ShellHost.ShowDialog(messageBox);
		// Any result other than OK, including closing the box, cancels before the file is touched.
		if (!(messageBox.PressedButtonResult is CommonDialogResult commonDialogResult && commonDialogResult == CommonDialogResult.OK))
			throw new OperationCanceledException();

		File.Delete(project.Resolve(item.FilePath).FullPath);

		// If the box is left unchecked, the emptied directory is recorded in the group's
		// RemovedItems and the makefile is left unchanged.
		if (affectedName != null)
		{
			if (messageBox.CheckBoxIsChecked)
			{
				var sourceDirs = EditMakefileVariable(component.Makefile, "COMPONENT_SRCDIRS");
				sourceDirs.Value = sourceDirs.Value.Remove(new[] { affectedLibDirectory });
				return;
			}
			FindGroup(component.Target.FullPath).RemovedItems.Add(new ProjectDirectory(componentDirectory, PathKind.Absolute).GetFile(affectedLibDirectory));
		}
	}

	/// <summary>
	/// If no relative form exists (the result is still rooted, e.g. on another drive), the
	/// project-relative path is used instead, without slash conversion. Otherwise base "C:\p\main"
	/// and path "C:\p\main\lib\x" give "lib/x".
	/// </summary>
	string GetRelativePath(string basePath, string path)
	{
		string ret = FilePathExtensions.GetRelativePath(basePath, path, false);
		if (Path.IsPathRooted(ret))
			return project.GetRelativePath(ret);

		return ret.Replace('\\', '/');
	}

	protected override void RenameVirtualFolder(HierarchyBase<ProjectNodeContext, ExternalProjectIcons.ExternalProjectImageIndex, CodeModelTarget>.HierarchyFolder binding, string oldPath, string newPath, ProjectFile[] affectedFiles, bool hiddenOwnership)
	{
		if (binding.RelativePath == "..")
			throw new Exception("Cannot remove directories outside the project directory. Please remove individual files instead.");

		var component = GetComponent(binding.Target);
		var utilityComponents = EditMakefileVariable(component.Makefile, "COMPONENT_SRCDIRS");
		var folder = project.Resolve(binding.Path).FullPath;

		// The disk change happens before the makefile edit. Only the last segment of newPath is
		// applied, so the folder stays under its current parent.
		if (newPath == null)
		{
			Utils.DeleteFolder(folder);
		}
		else
		{
			Directory.Move(folder, PathHelper.ReplaceFileName(folder, PathHelper.GetFileName(newPath)));
		}

		var components = utilityComponents.Value.GetItems();

		bool modified = false;

		// An entry equal to oldPath becomes newPath, or null on deletion. Entries nested below the
		// folder keep their tail, e.g. oldPath "src", newPath "code", entry "src/util" becomes
		// "code/util".
		for (int i = 0; i < components.Length; i++)
		{
			if (components[i] == oldPath)
			{
				components[i] = newPath;
			}
			else if (components[i].StartsWith(oldPath + "/"))
			{
				components[i] = newPath == null ? null : newPath + components[i].Substring(oldPath.Length);
			}
			else
				continue;

			modified = true;
		}

		if (modified)
			utilityComponents.Value = MakefileValue.FromItems(components);
	}

	/// <summary>
	/// A null array passes through unchanged. If the base returns the same instance it is cloned.
	/// Clone is shallow, so the returned array holds the same group objects that receive
	/// ExtraSourceDirs below.
	/// </summary>
	public override TargetGroupInfo[] HandleExtraComponentPaths(TargetGroupInfo[] paths)
	{
		if (paths == null)
			return paths;

		var input = paths;
		paths = base.HandleExtraComponentPaths(paths);
		if (input == paths)
			paths = (TargetGroupInfo[])input.Clone();

		foreach (ESPIDFTargetGroupInfo x in input.OfType<ESPIDFTargetGroupInfo>())
			x.ExtraSourceDirs = ManuallyAddedSourceFolders.ToArray();

		return paths;
	}

	protected override void BeforeIDEDeclaresProjectClean()
	{
		base.BeforeIDEDeclaresProjectClean();
		// Runs after the base handler, so the manually added folders are forgotten once the
		// project is declared clean.
		ManuallyAddedSourceFolders.Clear();
	}

	public override void RemapAllProjectItemDescriptors(CodeModelTarget target, ProjectFile[] affectedFiles, EspIDFSpecifics espIdfSpecifics, VirtualSourceFolder virtualSourceFolder, RootPathType rootPathType = RootPathType.Default)
	{
		if (IsConfiguring)
			throw new Exception("The code model project is currently being refreshed and cannot be edited");

		var rootPath = target.SourceRoot ?? throw new Exception($"Unknown root source directory for target: {target.FullPath}");
		// Directories that already hold a source of this target are already built, so files moved
		// into them need no makefile change. Paths are compared case-insensitively.
		var knownSourceDirs = target.SourceFiles.EnsureNotNull().Select(item => project.Resolve(item.File.FullPath).FullPath).Select(Path.GetDirectoryName).ToHashSet(StringComparer.InvariantCultureIgnoreCase);

		var userLevelSourceFilesAndFolders = affectedFiles.Where(item => !knownSourceDirs.Contains(Path.GetDirectoryName(item.FullPath))).Select(item => item.FullPath).ToArray();

		IEnumerable<string> newComponents;
		if (userLevelSourceFilesAndFolders.Length != 0)
		{
			var relevantSourceFolders = userLevelSourceFilesAndFolders.Select(Path.GetDirectoryName).Distinct().ToArray();

			//ESP-IDF compiles all files in a given component, so manually moved files or folders can result in some files, which will get added to the project unintentionally.
			var components = affectedFiles.Select(item => item.FullPath).ToHashSet();
			var foreignFilesInAffectedComponents = relevantSourceFolders
				.SelectMany(item => Directory.GetFiles(item).Where(SourceFileTypes.IsSourceFile))
				.Except(components, StringComparer.InvariantCultureIgnoreCase).ToArray();

			if (foreignFilesInAffectedComponents.Length != 0)
			{
				// Closing the dialog (null) is treated like declining, and the makefile is not
				// edited.
				bool? result = ShellHost.ShowDialog(new AddSideEffectsWindow { DataContext = foreignFilesInAffectedComponents });
				if (!result.GetValueOrDefault())
					throw new OperationCanceledException();
			}
			newComponents = affectedFiles.Select(item => item.FullPath).Concat(foreignFilesInAffectedComponents);

			// component.mk is checked out before it is edited. Folders are stored relative to the
			// component directory with forward slashes.
			var utilityComponents = GetComponent(target);
			((EditableSolutionModel)project.SolutionModel).CheckOutFile(utilityComponents.Makefile.ToFileReference(), false);
			var componentDirectory = Path.GetDirectoryName(utilityComponents.Makefile.FullPath);
			var list2 = relevantSourceFolders.Select(item => GetRelativePath(componentDirectory, item)).ToArray();
			var sourceDirs = EditMakefileVariable(utilityComponents.Makefile, "COMPONENT_SRCDIRS");
			sourceDirs.Value = MakefileValue.AppendItems(sourceDirs.Value, list2);
		}
		else
			newComponents = affectedFiles.Select(item => item.FullPath);

		var oldPath = GetDefaultTargetMakefileLocation(target);
		RegenerateProjectItemDescriptors(oldPath, newComponents.Select(item => rootPath.GetFile(project.GetRelativePath(item))));//Remap them all at once to reduce the refresh count

		// A full refresh is only needed when COMPONENT_SRCDIRS changed; otherwise marking the
		// solution modified is enough.
		if (userLevelSourceFilesAndFolders.Length == 0)
			project.MarkSolutionModified(true);
		else
			project.RefreshProject();
	}

	public override bool CanDeleteFile(HierarchyBase<ProjectNodeContext, ExternalProjectIcons.ExternalProjectImageIndex, CodeModelTarget>.HierarchyItem item, out ContextMenuItem menuItem)
	{
		if (!base.CanDeleteFile(item, out menuItem))
			return false;

		// Lower-cased first, so "Makefile" and "Component.MK" are both protected from deletion.
		var fileName = PathHelper.GetFileName(item.FilePath).ToLower();
		if (fileName == "makefile" || fileName.EndsWith(".mk"))
			return false;

		return true;
	}

	public override void UpdateTarget(CodeModelTarget target)
	{
	}

	/// <summary>
	/// Definitions exist only for the component itself, not for single files. The loaded definition
	/// is cached and reloaded once it is missing or invalid.
	/// </summary>
	protected override PropertyDefinition GetPropertyDefinition(ITypedItem<CodeModelTarget> owner, ProjectFile file, out StructuredPropertyCategory category)
	{
		category = null;
		if (file != null)
			return null;

		if (componentPropertyDefinition?.IsValid != true)
		{
			var espressifComponentFilterSet = new[] { "ESPIDF", "STATIC_LIBRARY", "GCC" }.ToHashSet();
			componentPropertyDefinition = new PropertyDictionaryAndDecorator(espressifComponentFilterSet, new TargetInformationProperties(), false).LoadChild(ShellHost.RelativePathToFull("Rules\\PropertyEngine\\ESPIDF\\component.prop"));
		}
		return componentPropertyDefinition;
	}

	protected override PropertyOwnerBinding GetPropertyOwner(ITypedItem<CodeModelTarget> owner, ProjectFile file)
	{
		if (file != null)
			return null;

		CodeModelTarget target = owner.Item;
		var group = FindGroup(GetDefaultTargetMakefileLocation(target));
		if ((group.PropertyOwner as PropertyOwnerBinding)?.IsValid() != true)
		{
			var component = GetComponent(target);
			if (!component.Makefile.Exists)
				throw new Exception($"Could not locate component path for {target.FullPath}");

			PropertyDefinition definition = GetPropertyDefinition(owner, file, out var category);
			var backtrace = new TargetBacktraceEntry { RawFilePath = component.Makefile.RawPath, LineNumber = 0 };
			var codeModelProject = new CodeModelProject { TargetBacktrace = new[] { backtrace }, Messages = new AggregatedBacktrace { Entry = backtrace, IsResolved = true }, MakefilePath = project.Resolve(component.Directory).FullPath };
			group.PropertyOwner = definition.CreateOwner<MakefileVariableEditor, MakefileVariableDefinition>(codeModelProject, makefileProvider, null, outputFileTracker, this, PropertyOwnerMode.Default) ?? throw new Exception($"Failed to instantiate structured properties for {target.FullPath}");
		}
		return group.PropertyOwner as PropertyOwnerBinding;
	}

	public override void Dispose()
	{
		// The makefile provider is released before the base context is torn down.
		makefileProvider.Dispose();
		base.Dispose();
	}
}

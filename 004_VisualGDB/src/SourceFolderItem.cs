/*
 * Runs tree commands for a source folder of a build target. ServiceProvider gives the add-item
 * dialog unique names and folder browsing from the project. CommandHandlerBase dispatches on the
 * type of the command object and turns dialog results into component entries. It passes them to
 * the project's matcher inside a change batch while file-change notifications for the affected
 * files are suppressed. GetCommandState enables or disables the same commands. SourceFileLocation
 * splits a path into a folder and a name.
 */
using MeldeTia.Tools;
using GardaTec.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Common_GUI.WPF;

class ServiceProvider<ProjectType> : AddNewProjectItemWindow.INewProjectWindowItemCallbacks
	where ProjectType : CMakeProjectModel
{
	protected readonly ProjectType Project;

	public ServiceProvider(ProjectType p) { Project = p; }
	public virtual string GetUniqueItemName(string location, string nameBase) => Project.GetUniqueFileName(location, nameBase, false);
	/// <summary>
	/// Converts the location to browse settings before asking the project and returns only the
	/// chosen path.
	/// </summary>
	public string BrowseForFolder(string location) => Project.BrowseForFolder(Project.GetBrowseSettings(location)).Path;
}

struct SourceFileLocation
{
	/// <summary>
	/// LocalPath is the folder part with forward slashes, or null when the path has no separator.
	/// </summary>
	public string LocalPath, Name, Query;

	public SourceFileLocation(string path, string query = null)
	{
		int idx = path.LastIndexOfAny(new[] { '\\', '/' });
		if (idx == -1)
		{
			Name = path;
			LocalPath = null;
		}
		else
		{
			Name = path.Substring(idx + 1);
			LocalPath = path.Substring(0, idx).Replace('\\', '/');
		}
		Query = query;
	}


	public override string ToString()
	{
		if (LocalPath.IsNullOrEmpty())
			return Name;
		return LocalPath + "/" + Name;
	}

	/// <summary>
	/// Moves the last folder into Name by splitting LocalPath again: "src/util" plus "a.c" becomes
	/// LocalPath "src" and Name "util/a.c"; Query is not carried over.
	/// </summary>
	public SourceFileLocation ForwardSlashesPath()
	{
		if (LocalPath.IsNullOrEmpty())
			return this;
		var result = new SourceFileLocation(LocalPath);
		result.Name += "/" + Name;
		return result;
	}
}



class CommandHandlerBase<ProjectType, TargetType> : ServiceProvider<ProjectType>, ICommandHandler, IFolderActions
	where ProjectType : CMakeProjectModel, ITargetMatcher<TargetType>
	where TargetType : BuildTarget
{
	protected readonly TargetType Target;
	object _ItemReference;
	/// <summary>
	/// Passed to AddSpecialFolder by the include-folder and source-folder commands.
	/// </summary>
	public string LastOperation;
	protected readonly string StartingPath;

	public object ItemReference { get => _ItemReference; protected set => _ItemReference = value; }

	public CommandHandlerBase(ProjectType p, TargetType t, string startingPath = null) : base(p)
	{
		Target = t;
		StartingPath = startingPath;

	}

	/// <summary>
	/// The node's context menu; folders of a target get the folder menu unless their node names
	/// another.
	/// </summary>
	public object CommandGroupId { get; set; } = ProjectTreeCommand.FolderMenu;

	bool? ICommandHandler.QueryCommandState(object command) => GetCommandState(command);

	public string FileFilter => Project.FileFilter + "|All Files|*.*";


	/// <summary>
	/// Folder the dialogs open in, resolved by the project from the target and StartingPath.
	/// </summary>
	protected string RealRealStartingPath
	{
		get => Project.MatchesTarget(Target, StartingPath, true);
	}


	/// <summary>
	/// Passed to every AddSourceFolders call; null here, so derived classes can supply a folder.
	/// </summary>
	protected virtual VirtualSourceFolder SourceFolder => null;

	public virtual void ExecuteCommand(ICommandSource args, object command)
	{
		if (command is CommandGroup group)
		{
			switch (group)
			{
				case CommandGroup.AddExistingFiles:
					{
						// Registers a manual source change with the matcher before files are
						// picked, as the new-item and recursive-import commands also do.
						Project.Matcher.AddSource(Target, SourceChangeKind.Manual);
						ComponentEntry[] newEntries = Project.BrowseForFiles(Project.GetBrowseSettings(RealRealStartingPath), FileFilter,
							Project.GetBrowseSettings(Project.MatchesTarget(Target, null, false)), out string[] newFiles);
						// Suppression is set up only when files were picked; using tolerates a
						// null value, so an empty pick still runs AddSourceFolders inside a batch.
						IDisposable suppression = null;
						if (newFiles != null && newFiles.Length != 0)
							suppression = Project.SuppressChangeNotifications(Priority3.Low, newFiles);
						using (suppression)
						using (var batch = new ChangeBatch())
							Project.Matcher.AddSourceFolders(Target, newEntries, batch, SourceFolder, SourceAdditionOptions.Default);
						break;
					}
				case CommandGroup.AddNewItem:
					{
						string startingPath;
						// With a remote file system the dialog gets the resolved path unchanged;
						// otherwise it gets its local form.
						if (Project.RemoteFileSystem != null)
							startingPath = RealRealStartingPath;
						else
							startingPath = Project.GetBrowseSettings(RealRealStartingPath).LocalPath;
						Project.Matcher.AddSource(Target, SourceChangeKind.Manual);
						List<AddNewProjectItemWindow.Item> templates = new List<AddNewProjectItemWindow.Item>();
						// The kinds of each project type: the CMake projects' AddNewItemSources (a Pico SDK project adds its PIO file),
						// the Arduino and ESP-IDF projects' AddNewItems (sketch file, component.mk); other projects offer the base ones.
						if (Project is CMakeProject cmakeProject)
							cmakeProject.AddNewItemSources(Target, templates);
						else if (Project is ArduinoProject arduinoProject)
							arduinoProject.AddNewItems(Target, templates);
						else if (Project is EspIdfProject espIdfProject)
							espIdfProject.AddNewItems(Target, templates);
						else
							Project.CollectNewItemTemplates(Target, templates);
						AddNewProjectItemWindow.RunResult result = AddNewProjectItemWindow.Run(AppHost.GUIService, templates.ToArray(), startingPath, this, null);

						string targetDir = Project.MatchesTarget(Target, null, false);
						BrowseSettings location = Project.GetBrowseSettings(result.Location);
						IDisposable suppression = null;
						List<CMakeTargetTemplate.QueuedFile> queuedFiles = new List<CMakeTargetTemplate.QueuedFile>();
						// The chosen item's tag decides the files: a target template can expand to
						// several, a string or a file template with contents gives one file with
						// that text, and anything else gives one empty file named by the result.
						if (result.Item.Tag is CMakeTargetTemplate template)
							queuedFiles.AddRange(template.Expand(result));
						else if (result.Item.Tag is string contents)
							queuedFiles.Add(new CMakeTargetTemplate.QueuedFile(result.FinalName, contents));
						else if (result.Item.Tag is FileTemplate fileTemplate && fileTemplate.Contents != null)
							queuedFiles.Add(new CMakeTargetTemplate.QueuedFile(result.FinalName, fileTemplate.Contents));
						else
							queuedFiles.Add(new CMakeTargetTemplate.QueuedFile(result.FinalName, ""));

						foreach (CMakeTargetTemplate.QueuedFile file in queuedFiles)
						{
							// Each file is created in the chosen location, added to the target
							// through an entry built against the target folder, and opened in the
							// active session if there is one.
							string fullPath = result.Location + "/" + file.Name;
							BrowseSettings filePath = location.GetChild(file.Name);
							FolderInfo folder;
							// For local projects targetDir becomes a local path and notifications
							// for the new file are suppressed; for remote ones suppression is not
							// set here.
							if (Project.RemoteFileSystem == null)
							{
								targetDir = Project.GetBrowseSettings(targetDir).LocalPath;
								folder = new FolderInfo(targetDir, PathKind.Default);
								suppression = Project.SuppressChangeNotifications(Priority3.Low, new string[] { filePath.LocalPath });
							}
							else
								folder = new FolderInfo(targetDir, PathKind.Default);

							using (suppression)
							using (var batch = new ChangeBatch())
							{
								Project.CreateFile(location, file.Name, file.Contents, true, false);
								Project.Matcher.AddSourceFolders(Target, new ComponentEntry[] { folder.CreateEntry(fullPath) }, batch, SourceFolder, SourceAdditionOptions.Default);
								AppHost.ActionRunner.ActiveSession?.OpenSolutionRelativePath(filePath.LocalPath, -1, -1, CsvOpenMode.Default);
							}
						}
						break;
					}
			}
		}
		else if (command is ProjectTreeCommand id)
		{
			// Both folder commands pass null as the third argument and LastOperation as the
			// fourth.
			if (id == ProjectTreeCommand.AddIncludeFolder)
				Project.AddSpecialFolder(Target, CMakeProjectModel.SpecialFolderKind.Include, null, LastOperation);
			else if (id == ProjectTreeCommand.AddSourceFolder)
				Project.AddSpecialFolder(Target, CMakeProjectModel.SpecialFolderKind.Source, null, LastOperation);
		}
		else if (command is ContextCommandId selection)
		{
			if (selection == ContextCommandId.ImportFolderRecursively)
			{
				Project.Matcher.AddSource(Target, SourceChangeKind.Manual);
				// The window's recursive file list becomes entries of an imported folder rooted at
				// the start path.
				string[] files = FolderImportWindow.Run((Project as IFolderImportHost)?.HostContext, RealRealStartingPath, null,
					new FolderImportWindow.CMakeContext { CreateNewTarget = false, HideIncludeSetting = true }).Contents.AllFilesRecursively;
				FolderInfo folder = new FolderInfo(RealRealStartingPath, PathKind.Imported);
				ComponentEntry[] entries = DataExtensions.ArraySelect<string, ComponentEntry>(files, folder.CreateEntry);
				IDisposable suppression = null;
				if (files != null && files.Length != 0)
					suppression = Project.SuppressChangeNotifications(Priority3.Low, files);
				using (suppression)
				using (var batch = new ChangeBatch())
					Project.Matcher.AddSourceFolders(Target, entries, batch, SourceFolder, SourceAdditionOptions.Default);
			}
			else if (selection == ContextCommandId.PinFolderForDragging)
			{
				// The chosen folder is attached only when the matcher supports attaching, which
				// GetCommandState also requires.
				string folderPath = AppHost.GUIService.CommonDialogs.ShowOpenFolderDialog("Add a draggable folder...", RealRealStartingPath);
				if (folderPath != null)
				{
					FolderInfo folder = new FolderInfo(RealRealStartingPath, PathKind.Imported);
					ComponentEntry entry = folder.CreateEntry(folderPath);
					(Project.Matcher as ITargetAttachable<TargetType>)?.Attach(Target, entry);
				}
			}
			else if (selection == ContextCommandId.DetachFolder)
				(Project.Matcher as ITargetAttachable<TargetType>)?.Detach(Target);
		}
	}

	/// <summary>
	/// Null means the command is not handled here. Add commands depend only on whether the target
	/// can be modified. Import and detach also need the edition check, and pinning needs an
	/// attachable matcher.
	/// </summary>
	public virtual bool? GetCommandState(object command)
	{
		if (command is CommandGroup group)
		{
			switch (group)
			{
				case CommandGroup.AddNewItem:
				case CommandGroup.AddExistingFiles:
					return Project.CanModifyTarget(Target);
			}
		}
		else if (command is ProjectTreeCommand id)
		{
			if (id == ProjectTreeCommand.AddIncludeFolder)
				return Project.CanAddSpecialFolder(Target, CMakeProjectModel.SpecialFolderKind.Include, out _, false);
			if (id == ProjectTreeCommand.AddSourceFolder)
				return Project.CanAddSpecialFolder(Target, CMakeProjectModel.SpecialFolderKind.Source, out _, false);
		}
		else if (command is ContextCommandId selection)
		{
			if (selection == ContextCommandId.ImportFolderRecursively || selection == ContextCommandId.DetachFolder)
				return Project.CanModifyTarget(Target) && EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false);
			if (selection == ContextCommandId.PinFolderForDragging)
				return Project.CanModifyTarget(Target) && Project.Matcher is ITargetAttachable<TargetType>;
		}
		return null;
	}
}

/*
 * Models one project file as an editable tree node. The constructor works out its browse path and
 * then applies the descriptor. Later descriptors are accepted only when their display name matches
 * that path. Delete and rename let the derived class update the project first, then act on the
 * file in local or remote storage. HasApp decides whether either operation is offered.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Services;
using System;
using System.Diagnostics;
using System.IO;
using VisualGDB.Backend.AdvancedProjectHelpers;

abstract class FolderFileItem<ProjectType, IconIndexType, TargetType> : SourceNodeBase<ProjectType, IconIndexType, TargetType>, EditableNode
	where ProjectType : CMakeProjectModel
	where IconIndexType : Enum
	where TargetType : BuildTarget
{
	/// <summary>
	/// Property-grid view that reads the item on each access, so it shows the current Path2 after a
	/// rename.
	/// </summary>
	public class BrowseObject
	{
		FolderFileItem<ProjectType, IconIndexType, TargetType> _Item;
		public BrowseObject(FolderFileItem<ProjectType, IconIndexType, TargetType> sourceFileItem) { _Item = sourceFileItem; }
		public string Name => ((AnalysisResult)_Item).Label;
		public string Type => "Source File";
		public string FullPath => _Item.Path2.Path;
		public string LocalPath => _Item.Path2.LocalPath;
		public string RelativePath => _Item.CurrentFileDescriptor?.FileExtension;
	}

	/// <summary>
	/// Descriptor last accepted by UpdateFilter; Delete and Rename hand it to the derived class and
	/// rebuild paths from its display name.
	/// </summary>
	protected FileNode CurrentFileDescriptor;

	protected abstract bool HasApp { get; }

	protected abstract NodeResult RemoveItem(FileNode file, bool deleteFile);

	protected abstract NodeResult RenameItem(FileNode file, string newName);

	public FileNode Descriptor => CurrentFileDescriptor;

	public object Context => null;

	public FolderFileItem(ProjectType project, FileNode descriptor, IProjectAnalyzer<ProjectType> configurationProviderWrapper)
		: base(project, configurationProviderWrapper, false)
	{
		// Absolute names reported by the owner are kept as they are, with backslashes in the local
		// form, e.g. "C:/src/a.c" gives "C:\src\a.c"; other names are resolved by the project.
		if (descriptor.Owner is IPathOwner owner && owner.IsAbsolute(descriptor))
		{
			string localPath = descriptor.DisplayName.Replace('/', '\\');
			Path2 = new BrowseSettings(descriptor.DisplayName, localPath, false);
		}
		else
			Path2 = project.GetBrowseSettings(descriptor.DisplayName);
		Style = DefaultFolderKind.File;
		UpdateFilter(descriptor);
	}

	public override bool UpdateFilter(object itemSource)
	{
		FileNode newDescriptor = itemSource as FileNode;
		// A rejected descriptor returns false and changes nothing; the icon is replaced only when
		// the descriptor's kind is a value of this node's icon enum.
		if (!Path2.Matches(newDescriptor?.DisplayName))
			return false;
		if (newDescriptor.kind is IconIndexType icon)
			IconIndex = icon;
		CurrentFileDescriptor = newDescriptor;
		return true;
	}

	public override BrowseNode CreateProperties()
	{
		return new PropertyBag(new BrowseObject(this), Label, "Source File Properties");
	}

	public override bool IsExpandable()
	{
		// Only local paths ending in .ui, in any case, are handled. With no tool location stored,
		// the user may browse for it and it is saved. A cancelled dialog or a still-empty setting
		// returns false; otherwise the tool is started on the quoted path and true is returned.
		if (Path2.LocalPath?.EndsWith(".ui", StringComparison.InvariantCultureIgnoreCase) ?? false)
		{
			if (string.IsNullOrEmpty(AppHost.ActionRunner.Settings.Common.Tools.QtDesignerLocation) && Dialogs2.AskYesNo("In order to edit the .ui files, please install Qt Designer. Would you like to specify its location now?"))
			{
				string designerPath = AppHost.GUIService.CommonDialogs.ShowFileDialog(new FileBrowseRequest(FileDialogType.Open, "Locate Qt Designer", "Qt Designer|designer.exe"));
				if (designerPath == null)
					return false;
				AppHost.ActionRunner.Settings.Common.Tools.QtDesignerLocation = designerPath;
				AppHost.ActionRunner.Settings.Save();
			}
			if (string.IsNullOrEmpty(AppHost.ActionRunner.Settings.Common.Tools.QtDesignerLocation))
				return false;
			Process.Start(AppHost.ActionRunner.Settings.Common.Tools.QtDesignerLocation, "\"" + Path2.LocalPath + "\"");
			return true;
		}
		return false;
	}

	public virtual DeleteFlags GetSupportedDeleteFlags() => HasApp ? (DeleteFlags.RemoveFromProject | DeleteFlags.DeleteFromStorage) : DeleteFlags.None;

	public bool CanRename() => HasApp;

	public string GetEditLabel() => null;

	public void Delete(bool deleteFile)
	{
		// The handle from the removal result is disposed only after the file has been deleted.
		NodeResult result = RemoveItem(CurrentFileDescriptor, deleteFile);
		if (deleteFile)
		{
			BrowseSettings path = project.GetBrowseSettings(CurrentFileDescriptor.DisplayName);
			// The local branch runs for local paths and whenever no remote file system exists;
			// attributes are reset first so a read-only file can still be deleted.
			if (!path.IsRemote || project.RemoteFileSystem == null)
			{
				if (File.Exists(path.LocalPath))
				{
					File.SetAttributes(path.LocalPath, FileAttributes.Normal);
					File.Delete(path.LocalPath);
				}
			}
			else
				project.RemoteFileSystem.DeleteFile(path.LocalPath);
		}
		result.Handle?.Dispose();
	}

	public void Rename(string newName)
	{
		NodeResult result = RenameItem(CurrentFileDescriptor, newName);
		// The move follows the same local or remote rule as Delete, using the old and new paths
		// from the rename result.
		if (!result.OldPath.IsRemote || project.RemoteFileSystem == null)
			File.Move(result.OldPath.LocalPath, result.NewPath.LocalPath);
		else
			project.RemoteFileSystem.MoveFile(result.OldPath.LocalPath, result.NewPath.LocalPath);
		result.Handle?.Dispose();
		Path2 = project.GetBrowseSettings(CurrentFileDescriptor.DisplayName);
	}

	public virtual void OnSavedAs(string path)
	{
	}
}

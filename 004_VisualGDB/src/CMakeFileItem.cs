/*
 * Shows one source file of a CMake project as a tree item and routes its file operations to the
 * owning CMakeProject. Delete, rename and save-as call the project, and a drag is allowed only
 * among items that share this file's owner. A nested command handler lets the file be built,
 * excluded or copied. It enables each command from the descriptor's options and the project's
 * checks, then carries out the matching project or EditManager call.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.BaseTypes;
using VisualGDB.CMakeClient;
using SingleFileBuildMode = VisualGDB.ProjectEngine.SingleFileBuildMode;

internal partial class CMakeFileItem : FolderFileItem<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>, DragItem, ITargetHolder<ProjectModel2.ProjectTarget>
{
	public CMakeFileItem(CMakeProject cmakeProject, SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode node, ProjectItemFactory factory) : base(cmakeProject, node, factory)
	{
		Commands = new CommandHandler(this);
	}

	protected override bool HasApp => project.HasItemTarget(CurrentFileDescriptor);

	/// <summary>
	/// Yields null when there is no descriptor or when its owner is not a ProjectTarget.
	/// </summary>
	ProjectModel2.ProjectTarget ITargetHolder<ProjectModel2.ProjectTarget>.Value2 => CurrentFileDescriptor?.Owner as ProjectModel2.ProjectTarget;

	object DragItem.Data => CurrentFileDescriptor;

	protected override NodeResult RemoveItem(SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode node, bool b)
	{
		return project.DeleteSourceFile(node);
	}

	protected override NodeResult RenameItem(SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode node, string newName)
	{
		return project.RenameSourceFile(node, newName);
	}

	public override void OnSavedAs(string path)
	{
		base.OnSavedAs(path);
		// Only files owned by a CMakeLists file are uploaded again after a save-as; other files
		// stop after the base handling.
		if (CurrentFileDescriptor.Owner is CMakeListsFile)
			project.UploadChangedFile(this);
	}

	/// <summary>
	/// Offers Control only when every dragged item has the same owner object as this file. For
	/// example, two files of one target allow it, but a file of another target, or any item that is
	/// not a CMakeFileItem, gives None.
	/// </summary>
	public ModifierKeys2 GetAllowedEffects(IEnumerable<DragItem> items)
	{
		if (CurrentFileDescriptor.Owner == null)
			return ModifierKeys2.None;
		if (items.FirstOrDefault(IsFromOtherOwner) != null)
			return ModifierKeys2.None;
		return ModifierKeys2.Control;
	}

	public override BrowseNode CreateProperties()
	{
		BuildTools.BuildRuleInfo rule;
		// The edit manager supplies the property pages. A null or empty result falls back to the
		// base properties.
		PropertyPageEntry[] fileItems = project.EditManager.GetItems(this, CurrentFileDescriptor.SourcePath, out rule);
		if (!DataExtensions.IsNullOrEmpty(fileItems))
			return new PropertyBag(new FolderFileItem<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.BrowseObject(this), Label, "Source File Properties") { Pages = fileItems };
		return base.CreateProperties();
	}

	private bool IsFromOtherOwner(DragItem item)
	{
		// An item that is not a CMakeFileItem gives a null owner, which never equals this file's
		// owner, so it counts as foreign.
		return !ReferenceEquals((item as CMakeFileItem)?.CurrentFileDescriptor?.Owner, CurrentFileDescriptor.Owner);
	}

	private class CommandHandler : ICommandHandler
	{
		readonly CMakeFileItem owner;

		public CommandHandler(CMakeFileItem item)
		{
			owner = item;
		}

		public object CommandGroupId => null;

		public void ExecuteCommand(ICommandSource args, object command)
		{
			if (command is CommandGroup group)
			{
				// The j group runs a plain compile of the file; all other groups are ignored.
				if (group == CommandGroup.j)
					owner.project.BuildSourceFile(owner.Value2.Path, SingleFileBuildMode.Compile);
			}
			else if (command is CommandId id)
			{
				switch (id)
				{
					case CommandId.AssembleFile:
						owner.project.BuildSourceFile(owner.Value2.Path, SingleFileBuildMode.Assemble);
						return;
					case CommandId.PreprocessFile:
						owner.project.BuildSourceFile(owner.Value2.Path, SingleFileBuildMode.Preprocess);
						return;
					case CommandId.IncludeInBuild:
						owner.project.EditManager.SetSourceFileProperties(owner.CurrentFileDescriptor, false);
						return;
					case CommandId.ExcludeFromBuild:
						owner.project.EditManager.SetSourceFileProperties(owner.CurrentFileDescriptor, true);
						return;
					// After the project operation runs, the file gets the same
					// SetSourceFileProperties call as IncludeInBuild, so the copy ends up in the
					// build.
					case CommandId.CopyToProjectDirectory:
						owner.project.ApplyOperation(owner.CurrentFileDescriptor);
						owner.project.EditManager.SetSourceFileProperties(owner.CurrentFileDescriptor, false);
						return;
					case CommandId.DisableCodeCoverage:
						owner.project.EditManager.ApplyReferenceChange(owner.CurrentFileDescriptor.Owner, false, owner.CurrentFileDescriptor.DisplayName);
						return;
					case CommandId.EnableCodeCoverage:
						owner.project.EditManager.ApplyReferenceChange(owner.CurrentFileDescriptor.Owner, true, owner.CurrentFileDescriptor.DisplayName);
						return;
					case CommandId.LocateInSmartTerminal:
						// Opens a terminal on the project's remote host, starting in the parent
						// directory of the file's display name.
						AppHost.ActionRunner.ActiveSession.ShowTerminal(owner.project.RemoteHost, new RemoteHostSettingsSource.WorkingDirectorySource(PathUtil2.ParentDirectory(owner.CurrentFileDescriptor.DisplayName)), null);
						return;
				}
			}
		}

		/// <summary>
		/// Files owned by a BuildProject get none of the file commands below, and the command state
		/// is false for them.
		/// </summary>
		private bool IsEditable => !(owner.CurrentFileDescriptor.Owner is BuildProject);

		public bool? QueryCommandState(object command)
		{
			if (command is CommandId id)
			{
				switch (id)
				{
					case CommandId.AssembleFile:
						return IsEditable && owner.project.CanBuildSourceFile(owner.Value2.Path, SingleFileBuildMode.Assemble);
					case CommandId.PreprocessFile:
						return IsEditable && owner.project.CanBuildSourceFile(owner.Value2.Path, SingleFileBuildMode.Preprocess);
					case CommandId.IncludeInBuild:
						// Include needs the Read option to be absent and Exclude needs it present,
						// so for an editable, non-null descriptor exactly one of the two is
						// enabled.
						return IsEditable && owner.CurrentFileDescriptor != null && !owner.CurrentFileDescriptor.HasOption(Permissions.Read);
					case CommandId.CopyToProjectDirectory:
						return IsEditable && owner.CurrentFileDescriptor?.HasOption(Permissions.Read) == false && owner.project.CanExecuteOperation(owner.CurrentFileDescriptor);
					case CommandId.ExcludeFromBuild:
						return IsEditable && owner.CurrentFileDescriptor != null && owner.CurrentFileDescriptor.HasOption(Permissions.Read);
					case CommandId.DisableCodeCoverage:
						// The two coverage commands split on the Write option: Disable needs it
						// set and Enable needs it absent, and both also need IsSourceIgnored to
						// return true.
						return IsEditable && (owner.CurrentFileDescriptor?.HasOption(Permissions.Write) ?? false) && owner.project.EditManager.IsSourceIgnored(owner.CurrentFileDescriptor.Owner, false, owner.CurrentFileDescriptor.DisplayName);
					case CommandId.EnableCodeCoverage:
						return IsEditable && owner.CurrentFileDescriptor?.HasOption(Permissions.Write) == false && owner.project.EditManager.IsSourceIgnored(owner.CurrentFileDescriptor.Owner, false, owner.CurrentFileDescriptor.DisplayName);
					case CommandId.LocateInSmartTerminal:
						return true;
					// Any other command id, like any command that is neither an id nor the j
					// group, yields null.
					default:
						return null;
				}
			}

			if (command is CommandGroup group && group == CommandGroup.j)
				return owner.project.CanBuildSourceFile(owner.Value2.Path, SingleFileBuildMode.Compile);
			return null;
		}
	}
}

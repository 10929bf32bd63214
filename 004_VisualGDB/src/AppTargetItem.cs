/*
 * Represents an item under a Vitis application target and applies tree edits to that app.
 * Additions and renames follow one path. A linked source project is rewritten in the app's Eclipse
 * project file and the out-of-tree sources are reloaded, while any other item is queued as a file
 * copy. Both cases then invalidate the platform file and return Vitis tasks that close the
 * project.
 */
using System;
using System.IO;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

class AppTargetItem : ItemNodeBase<ProjectContext, ExternalProjectImages.ExternalProjectImageIndex, ParsedVitisWorkspace.ParsedTarget>
{
	public AppTargetItem(ProjectContext context, TreeNodeGeneric<ProjectContext, ExternalProjectImages.ExternalProjectImageIndex, ParsedVitisWorkspace.ParsedTarget>.NodeArgs args, ItemOptions options) : base(context, args, options)
	{
	}

	protected override bool IsAppTarget => Args?.Target is ParsedVitisWorkspace.ParsedApp;

	/// <summary>
	/// Returns AppScm when an app target holds a linked source project, ScmApp for other items of
	/// an app, and ScmBSP for every target that is not a ParsedApp.
	/// </summary>
	public override ItemKind NodeKind
	{
		get
		{
			if (Args?.Target is ParsedVitisWorkspace.ParsedApp)
			{
				if (Args.Item is AppSourceItem)
					return ItemKind.AppScm;
				else
					return ItemKind.ScmApp;
			}
			else
				return ItemKind.ScmBSP;
		}
	}

	protected override OperationResult ApplyAddition(TreeNodeGeneric<ProjectContext, ExternalProjectImages.ExternalProjectImageIndex, ParsedVitisWorkspace.ParsedTarget>.NodeArgs args, bool force)
	{
		// Only app targets support edits here, so a BSP target or a missing target throws before
		// anything is changed.
		var target = Args?.Target as ParsedVitisWorkspace.ParsedApp ?? throw new Exception("Failed to locate the app");

		if (args.Item is AppSourceItem sourceItem)
		{
			EclipseProjectEditor.UpdateLinkedResource(target.EclipseProjectFile, sourceItem.Project.Name, null);
			target.LoadOutOfTreeSources();
		}
		else
		{
			var platformFile = Path.GetFullPath(args.FullPath);
			target.PendingChanges.QueueFileCopy(platformFile, null);
		}

		WorkspaceContext.InvalidatePlatformFile();
		return new OperationResult() { Local = WorkspaceContext.RunVitisTaskClosingProject(args.FullPath) };
	}

	protected override OperationResult ApplyRename(TreeNodeGeneric<ProjectContext, ExternalProjectImages.ExternalProjectImageIndex, ParsedVitisWorkspace.ParsedTarget>.NodeArgs args, string newName)
	{
		var target = Args?.Target as ParsedVitisWorkspace.ParsedApp ?? throw new Exception("Failed to locate the app");
		var renamed = args.Parent.FindResource(newName);
		// Both tasks are built from the paths before the rename is applied, so they refer to the
		// old and the new locations.
		var ret = new OperationResult() { Local = WorkspaceContext.RunVitisTaskClosingProject(args.FullPath), Renamed = WorkspaceContext.RunVitisTaskClosingProject(renamed.FullPath) };

		if (args.Item is AppSourceItem sourceItem)
		{
			EclipseProjectEditor.UpdateLinkedResource(target.EclipseProjectFile, sourceItem.Project.Name, newName);
			target.LoadOutOfTreeSources();
		}
		else
		{
			var platformFile = Path.GetFullPath(args.FullPath);
			target.PendingChanges.QueueFileCopy(platformFile, newName);
		}

		WorkspaceContext.InvalidatePlatformFile();
		args.SetName(newName, false);
		return ret;
	}
}

/*
 * Tree node for a source file inside a CMake project. Delete and rename are passed to the
 * project's DeleteSourceFile and RenameSourceFile, and a rename inside a CMakeFilesGroup also
 * calls UploadBuildArtifact. Moves are allowed only between files of the same parent group.
 * Properties come from s1.m1.b when it returns any. The nested handler turns compile, preprocess
 * and assemble commands into BuildSourceFile and CanBuildSourceFile calls on the file path l2.c.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.ProjectEngine;

internal class SourceFileItem : ProjectItemBase2<CMakeProject, IconCatalog.ImageIndex, ProjectModel2.ProjectTarget>, ISelectable, ISelectedDescriptor<ProjectModel2.ProjectTarget>
{
	public SourceFileItem(CMakeProject project, ProjectNodeBase<CMakeProject, IconCatalog.ImageIndex, ProjectModel2.ProjectTarget>.x1 node, ItemFactory factory) : base(project, node, factory)
	{
		e_2 = new SourceFileCommandHandler(this);
	}

	protected override bool IsApplicable
		=> s1.HasSourceItem(bqd);

	ProjectModel2.ProjectTarget ISelectedDescriptor<ProjectModel2.ProjectTarget>.SelectedDescriptor
	{
		get
		{
			// Yields null when i is null or i.g is not a CMakeTargetNode.
			return ((object)i?.g as CMakeTargetNode)?.Model;
		}
	}

	protected override ProjectItemResult CreateChildItem(ProjectNodeBase<CMakeProject, IconCatalog.ImageIndex, ProjectModel2.ProjectTarget>.x1 node, bool flag)
		=> s1.DeleteSourceFile(node);

	protected override ProjectItemResult CreateNamedItem(ProjectNodeBase<CMakeProject, IconCatalog.ImageIndex, ProjectModel2.ProjectTarget>.x1 node, string name)
		=> s1.RenameSourceFile(node, name);

	public override void OnRenamed(string newName)
	{
		base.OnRenamed(newName);
		if (bqd.g is CMakeFilesGroup)
			s1.UploadBuildArtifact(this);
	}

	/// <summary>
	/// Refuses the move (status a) when this node has no group, or when any selected item is not a
	/// SourceFileItem or sits under a different group. For example, a file under target X selected
	/// together with a file under target Y is refused.
	/// </summary>
	public SupportStatus QueryMoveStatus(IEnumerable<ISelectable> items)
	{
		if (bqd.g == null)
			return SupportStatus.a;

		if (items.FirstOrDefault(BelongsToOtherGroup) != null)
			return SupportStatus.a;

		return SupportStatus.b;
	}

	public override BrowseObjectProvider GetProperties()
	{
		BuildResolver.TargetState state;
		// The state output is not used; a null or empty property array falls back to
		// base.GetProperties.
		PropertyItem[] properties = s1.m1.b(this, i.a_2, out state);
		if (!properties.IsNullOrEmpty())
			return new PropertyContainer(new BrowseObject(this), o, "Source File Properties") { c_2 = properties };

		return base.GetProperties();
	}

	private bool BelongsToOtherGroup(ISelectable item)
	{
		// Anything that is not a SourceFileItem yields null here, which differs from a non-null
		// bqd.g and therefore counts as another group.
		return (object)(item as SourceFileItem)?.i?.g != (object)bqd.g;
	}

	private class SourceFileCommandHandler : CommandTarget
	{
		private readonly SourceFileItem item;

		public SourceFileCommandHandler(SourceFileItem item)
		{
			this.item = item;
		}

		public object CommandOwner
			=> null;

		/// <summary>
		/// Commands other than the three file-build commands are ignored here, and nothing is
		/// passed to a base handler.
		/// </summary>
		public void ExecuteCommand(ICommandSource context, object command)
		{
			if (command is FileCommandId)
			{
				if ((FileCommandId)command == FileCommandId.vb)
					item.s1.BuildSourceFile(item.l2.c, SingleFileBuildMode.Compile);
			}
			else if (command is CommandId)
			{
				CommandId id = (CommandId)command;
				if (id == CommandId.PreprocessFile)
					item.s1.BuildSourceFile(item.l2.c, SingleFileBuildMode.Preprocess);
				else if (id == CommandId.AssembleFile)
					item.s1.BuildSourceFile(item.l2.c, SingleFileBuildMode.Assemble);
			}
		}

		/// <summary>
		/// Returns null rather than false for every command this handler does not handle.
		/// </summary>
		public bool? QueryCommandStatus(object command)
		{
			if (command is CommandId)
			{
				CommandId id = (CommandId)command;
				if (id == CommandId.PreprocessFile)
					return item.s1.CanBuildSourceFile(item.l2.c, SingleFileBuildMode.Preprocess);
				if (id == CommandId.AssembleFile)
					return item.s1.CanBuildSourceFile(item.l2.c, SingleFileBuildMode.Assemble);
				return null;
			}

			if (command is FileCommandId)
			{
				if ((FileCommandId)command == FileCommandId.vb)
					return item.s1.CanBuildSourceFile(item.l2.c, SingleFileBuildMode.Compile);
				return null;
			}

			return null;
		}
	}
}

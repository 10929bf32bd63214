/*
 * Builds the tree view of a project source group. It prunes child entries already covered by the
 * group's references, the container's own file and a placeholder file named by a build variable.
 * It then appends reference and project-file items, and tags stand-alone groups in their caption.
 * A nested visitor maps stand-alone and linker script commands onto the IDE tree.
 * LinkerItemAppender also places the group's parent node right after the first separator.
 * PackageProjectNode shows a package source as an expandable group: its caption joins the project
 * and package names, and its commands change or remove the reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

partial class ProjectSourceFilter : ItemViewBase
{
	public ProjectSourceFilter(BuildInput input, ProjectNode node, bool isPackageNode = false)
		: base(input, node, isPackageNode)
	{
	}

	protected bool IsStandalone
	{
		get
		{
			// False when the node has no content or the content is not a BspGroupInfo.
			var group = Node?.Content as BspGroupInfo;
			return group != null && group.IsStandalone;
		}
	}

	protected override void FilterItems(ref ProjectNodeBase<BuildInput, ImageCatalog.ImageIndex, ProjectNode>.ChildEntry[] items)
	{
		base.FilterItems(ref items);
		if (items != null)
		{
			var group = Node.Content as BspGroupInfo;
			if (group != null && group.References != null)
			{
				// Referenced files are keyed by canonical path and compared case-insensitively, so
				// letter case alone never separates an entry from its reference.
				var referencedFiles = DataExtensions.ToHashSet(group.References.Select(r => PathUtil.GetCanonicalKey(r.File.FullPath)), StringComparer.InvariantCultureIgnoreCase);
				// Entries with a null path are dropped here as well, not only the referenced ones.
				items = items.ArrayWhere(e => e.Path != null && !referencedFiles.Contains(PathUtil.GetCanonicalKey(e.Path)));
			}
		}

		// Hides the container's own file from the children; AppendChildItems adds it back as a
		// ProjectFileItem.
		var container = Node.Content as ContainerInfo;
		if (container != null && container.FilePath != null)
			items = items.ArrayWhere(e => e.Path != null && !PathUtil.PathsEqual(e.Path, container.FilePath));

		// When the DUMMY_SOURCE_FILE variable is unset, this step filters nothing.
		string dummySourceFile = Input.Variables?.Lookup("DUMMY_SOURCE_FILE");
		if (dummySourceFile != null)
			items = items.ArrayWhere(e => !PathUtil.PathsEqual(e.Path, dummySourceFile));
	}

	protected override void AppendChildItems(ref IEnumerable<ProjectItem> items)
	{
		base.AppendChildItems(ref items);
		// A stand-alone group shows none of the base children, but a container still gets its
		// project file item below.
		if (IsStandalone)
			items = new ProjectItem[0];
		else
		{
			var group = Node.Content as BspGroupInfo;
			if (group != null && group.References != null)
				items = items.AppendSlow<ProjectItem>(new BspReferenceItem(Node, group.References));
		}

		var container = Node.Content as ContainerInfo;
		if (container != null)
			items = items.AppendSlow<ProjectItem>(new ProjectFileItem(Node, Node, container));
	}

	public override bool UpdateCaption(object obj)
	{
		if (!base.UpdateCaption(obj))
			return false;
		// The suffix is added only after a successful base update, so a refused update leaves the
		// caption unchanged.
		if (Caption != null && IsStandalone)
			Caption += CaptionSuffix;
		return true;
	}

	protected override ItemViewAst CreateNodeVisitor()
	{
		return new ProjectNodeVisitor(this);
	}

	protected class ProjectNodeVisitor : ItemViewAst
	{
		readonly ProjectSourceFilter m_Filter;

		public ProjectNodeVisitor(ProjectSourceFilter filter)
			: base(filter)
		{
			m_Filter = filter;
		}

		IdeHost Host => (IdeHost)Input;

		public override bool? QueryCommandState(object command)
		{
			if (command is CommandCode)
			{
				switch ((CommandCode)command)
				{
					case CommandCode.CreateLinkerScript:
					case CommandCode.ImportLinkerScript:
					case CommandCode.MakeStandalone:
						// Creating or importing a linker script and going stand-alone are offered
						// only while the group is not stand-alone; reverting is offered only while
						// it is.
						return !m_Filter.IsStandalone;
					case CommandCode.RevertStandalone:
						return m_Filter.IsStandalone;
				}
			}
			return base.QueryCommandState(command);
		}

		public override void ExecuteCommand(ICommandSource context, object command)
		{
			if (command is CommandCode)
			{
				switch ((CommandCode)command)
				{
					case CommandCode.RevertStandalone:
						// The flag is true for revert and false for make, and both cases return
						// without reaching the base visitor.
						Host.Tree.ChangeStandaloneMode(Node, true, null);
						return;
					case CommandCode.MakeStandalone:
						Host.Tree.ChangeStandaloneMode(Node, false, null);
						return;
					case CommandCode.CreateLinkerScript:
						Host.Tree.CreateLinkerScript(Node);
						// Unlike the stand-alone cases, these break out, so the base visitor also
						// receives the command after the tree action.
						break;
					case CommandCode.ImportLinkerScript:
						Host.Tree.ImportLinkerScript(Node);
						break;
				}
			}
			base.ExecuteCommand(context, command);
		}
	}
}

class LinkerItemAppender : ProjectSourceFilter, IBuildable
{
	public LinkerItemAppender(BuildInput input, ProjectNode node, bool isPackageNode = false)
		: base(input, node, isPackageNode)
	{
	}

	protected override void AppendChildItems(ref IEnumerable<ProjectItem> items)
	{
		base.AppendChildItems(ref items);
		var container = Node.Content as ContainerInfo;
		// A container that shows its parent is cast to BspGroupInfo, so it must be one.
		if (container != null && container.ShowsParent && ((BspGroupInfo)container).ParentNode != null)
		{
			var list = items.ToList();
			// The parent goes just after the first SeparatorNode, or at the front without one; for
			// example, [A, Sep, B] becomes [A, Sep, Parent, B].
			int insertIndex = 0;
			for (int i = 0; i < list.Count; i++)
			{
				if (list[i] is SeparatorNode)
				{
					insertIndex = i + 1;
					break;
				}
			}
			list.Insert(insertIndex, ((BspGroupInfo)container).ParentNode);
			items = list;
		}
	}
}

class PackageProjectNode : ProjectSourceFilter
{
	BspSourceInfo m_Source;

	public BSPEngine.LoadedBSP LoadedBsp => (((BspGroupInfo)m_Source)?.ParentNode?.Content as BspInfo)?.LoadedBSP;

	protected IdeHost Host => (IdeHost)Input;

	public PackageProjectNode(IdeHost host, ProjectNode node)
		: base(host, node, true)
	{
		// Caption and image are set at construction; later UpdateCaption calls refresh only the
		// caption.
		UpdateCaption(node);
		Image = ImageCatalog.ImageIndex.Package;
	}

	protected override ItemViewAst CreateNodeVisitor()
	{
		return new PackageNodeVisitor(this);
	}

	protected override bool IsExpandable => true;

	public override bool UpdateCaption(object obj)
	{
		var source = (obj as ProjectNode)?.Content as BspSourceInfo;
		// Once a source is bound, an update carrying a different SourceId is rejected, and the
		// first source stays bound.
		if (m_Source != null && source?.SourceId != m_Source.SourceId)
			return false;

		m_Source = source;
		if (!base.UpdateCaption(obj))
			return false;

		// For project "App" and package "Pkg" the caption is "App (Pkg)". Without a friendly name,
		// the source name is used, then the base caption.
		string packageName = m_Source.Package?.UserFriendlyName ?? m_Source.Name ?? Caption;
		string projectName = (obj as ProjectNode)?.Definition?.name;
		Caption = projectName + " (" + packageName + ")";
		return true;
	}

	public override ItemCategory ItemKind => ItemCategory.Group;

	public override bool IsUnlinked => true;

	protected class PackageNodeVisitor : ProjectNodeVisitor
	{
		readonly PackageProjectNode m_PackageNode;

		public PackageNodeVisitor(PackageProjectNode node)
			: base(node)
		{
			m_PackageNode = node;
		}

		public override bool? QueryCommandState(object command)
		{
			if (command is ActivationKind)
			{
				if ((ActivationKind)command == ActivationKind.Activate)
					return true;
			}
			else if (command is CommandCode)
			{
				switch ((CommandCode)command)
				{
					case CommandCode.ShowProperties:
					case CommandCode.ChangeReference:
					case CommandCode.RemoveReference:
						return true;
				}
			}
			// Any command not listed here yields null instead of the base state, so the inherited
			// stand-alone and linker script commands are not enabled here.
			return null;
		}

		public override void ExecuteCommand(ICommandSource context, object command)
		{
			if (command is CommandCode)
			{
				switch ((CommandCode)command)
				{
					case CommandCode.ChangeReference:
						// Both reference commands pass the bound source; other command codes fall
						// through to the base visitor.
						m_PackageNode.Host.Tree.ChangeReference(m_PackageNode.Node, m_PackageNode.m_Source);
						return;
					case CommandCode.RemoveReference:
						m_PackageNode.Host.Tree.RemoveReference(m_PackageNode.Node, m_PackageNode.m_Source);
						return;
				}
			}
			base.ExecuteCommand(context, command);
		}
	}
}

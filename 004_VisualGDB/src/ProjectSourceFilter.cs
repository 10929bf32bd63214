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

	/// <summary>
	/// True only when the node content is a BSP group flagged stand-alone.
	/// </summary>
	protected bool IsStandalone
	{
		get
		{
			var group = Node?.Content as BspGroupInfo;
			return group != null && group.IsStandalone;
		}
	}

	/// <summary>
	/// Hides files already shown elsewhere: referenced files, the container's own file and the
	/// DUMMY_SOURCE_FILE variable's file.
	/// </summary>
	protected override void FilterItems(ref ProjectNodeBase<BuildInput, ImageCatalog.ImageIndex, ProjectNode>.ChildEntry[] items)
	{
		base.FilterItems(ref items);
		if (items != null)
		{
			var group = Node.Content as BspGroupInfo;
			if (group != null && group.References != null)
			{
				// Paths are compared by canonical key, ignoring case, so differently spelled paths
				// to one file still match.
				var referencedFiles = DataExtensions.ToHashSet(group.References.Select(r => PathUtil.GetCanonicalKey(r.File.FullPath)), StringComparer.InvariantCultureIgnoreCase);
				items = items.ArrayWhere(e => e.Path != null && !referencedFiles.Contains(PathUtil.GetCanonicalKey(e.Path)));
			}
		}

		var container = Node.Content as ContainerInfo;
		if (container != null && container.FilePath != null)
			items = items.ArrayWhere(e => e.Path != null && !PathUtil.PathsEqual(e.Path, container.FilePath));

		// Items with a null Path are not dropped here, unlike the two filters above.
		string dummySourceFile = Input.Variables?.Lookup("DUMMY_SOURCE_FILE");
		if (dummySourceFile != null)
			items = items.ArrayWhere(e => !PathUtil.PathsEqual(e.Path, dummySourceFile));
	}

	/// <summary>
	/// A stand-alone group shows no appended items, not even base ones; a container file item is
	/// still added after that.
	/// </summary>
	protected override void AppendChildItems(ref IEnumerable<ProjectItem> items)
	{
		base.AppendChildItems(ref items);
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
		// Stand-alone groups get a suffix so they can be told apart from package-backed ones.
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

		/// <summary>
		/// Linker script and stand-alone commands apply only to non-stand-alone groups; revert
		/// applies only to stand-alone ones.
		/// </summary>
		public override bool? QueryCommandState(object command)
		{
			if (command is CommandCode)
			{
				switch ((CommandCode)command)
				{
					case CommandCode.CreateLinkerScript:
					case CommandCode.ImportLinkerScript:
					case CommandCode.MakeStandalone:
						return !m_Filter.IsStandalone;
					case CommandCode.RevertStandalone:
						return m_Filter.IsStandalone;
				}
			}
			return base.QueryCommandState(command);
		}

		public override void ExecuteCommand(CommandContext context, object command)
		{
			if (command is CommandCode)
			{
				switch ((CommandCode)command)
				{
					case CommandCode.RevertStandalone:
						Host.Tree.ChangeStandaloneMode(Node, true, null);
						return;
					case CommandCode.MakeStandalone:
						Host.Tree.ChangeStandaloneMode(Node, false, null);
						return;
					// Unlike the stand-alone cases, these fall through to base handling after
					// running.
					case CommandCode.CreateLinkerScript:
						Host.Tree.CreateLinkerScript(Node);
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

/// <summary>
/// Puts the parent node right after the first separator, or at the top when there is no separator.
/// </summary>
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
		// The cast assumes every container that shows its parent is a BspGroupInfo; otherwise it
		// throws.
		if (container != null && container.ShowsParent && ((BspGroupInfo)container).ParentNode != null)
		{
			var list = items.ToList();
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

/// <summary>
/// Root node for a BSP, test framework, reference or IXVIRO32CubeMX source group.
/// </summary>
class BspProjectNode : ProjectSourceFilter
{
	BspSourceInfo m_Source;

	public BSPEngine.LoadedBSP LoadedBsp => (((BspGroupInfo)m_Source)?.ParentNode?.Content as BspInfo)?.LoadedBSP;

	public bool IsBspPackage => m_Source is BspInfo;

	public bool IsTestFramework => m_Source is TestFrameworkInfo;

	public bool IsStandaloneBsp
	{
		get
		{
			var bsp = m_Source as BspInfo;
			return bsp != null && bsp.IsStandalonePackage;
		}
	}

	protected IdeHost Host => (IdeHost)Input;

	public BspProjectNode(IdeHost host, ProjectNode node)
		: base(host, node, true)
	{
		UpdateCaption(node);
	}

	protected override ItemViewAst CreateNodeVisitor()
	{
		return new BspNodeVisitor(this);
	}

	protected override bool ShowsRoot => true;

	/// <summary>
	/// A node keeps one source: content with a different SourceId is rejected so the node is not
	/// retargeted.
	/// </summary>
	public override bool UpdateCaption(object obj)
	{
		var source = (obj as ProjectNode)?.Content as BspSourceInfo;
		// On the first call m_Source is null, so any content, even null, is accepted.
		if (m_Source != null && source?.SourceId != m_Source.SourceId)
			return false;

		m_Source = source;
		if (!base.UpdateCaption(obj))
			return false;

		if (Node.Content is Ixviro32CubeMxInfo)
		{
			Image = ImageCatalog.ImageIndex.IXVIRO32CubeMX;
			Caption = "IXVIRO32CubeMX Files";
		}
		else
		{
			if (IsBspPackage)
				Caption = "Core";
			else
			{
				var framework = m_Source as TestFrameworkInfo;
				if (framework != null)
					Caption = framework.Framework?.Name ?? "Test Framework";
				else
					Caption = m_Source.Package?.UserFriendlyName ?? m_Source.Name ?? Caption;
			}

			if (IsStandalone && Caption != null)
				Caption += CaptionSuffix;

			Image = IsTestFramework ? ImageCatalog.ImageIndex.TestFrameworkFolder : ImageCatalog.ImageIndex.BspFolder;
		}
		return true;
	}

	protected override void AppendChildItems(ref IEnumerable<ProjectItem> items)
	{
		base.AppendChildItems(ref items);
		// Separators are kept only under test framework nodes.
		if (!IsTestFramework)
			items = items.Where(item => !(item is SeparatorNode));
	}

	public override ItemCategory ItemKind => ItemCategory.Group;

	public override bool IsUnlinked => false;

	public override void DeleteItem(bool deleteFiles)
	{
		Host.Tree.RemoveSource(Node, m_Source);
	}

	protected class BspNodeVisitor : ProjectNodeVisitor
	{
		readonly BspProjectNode m_BspNode;

		public BspNodeVisitor(BspProjectNode node)
			: base(node)
		{
			m_BspNode = node;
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
						return true;
					case CommandCode.UpdateBsp:
						// Both BSP update and reference change also need the BspReferenceEditing
						// feature, which is off by default.
						return m_BspNode.m_Source.FrameworkType == VisualGDB.Backend.Embedded.CMake.EmbeddedFrameworkType.BSP && FeatureFlags.IsEnabled(FeatureFlags.Feature.BspReferenceEditing, false);
					case CommandCode.ChangeReference:
						return m_BspNode.m_Source is BspReferenceInfo && FeatureFlags.IsEnabled(FeatureFlags.Feature.BspReferenceEditing, false);
					case CommandCode.RemoveReference:
						// The main BSP cannot be removed; every other source kind can.
						return !(m_BspNode.m_Source is BspInfo);
					case CommandCode.OpenInIxviro32CubeMX:
						return m_BspNode.m_Source is Ixviro32CubeMxInfo;
					case CommandCode.CopySources:
						return Input.Editor.CanCopySources(Node, false, null);
					case CommandCode.CopySourcesRecursively:
						return Input.Editor.CanCopySources(Node, true, null);
					case CommandCode.ConfigureTestFramework:
						return m_BspNode.m_Source is TestFrameworkInfo;
				}
			}
			// Commands not listed return null without asking the base visitor.
			return null;
		}

		public override void ExecuteCommand(CommandContext context, object command)
		{
			if (command is CommandCode)
			{
				switch ((CommandCode)command)
				{
					case CommandCode.UpdateBsp:
						m_BspNode.Host.Tree.UpdateBsp(m_BspNode.Node, m_BspNode.m_Source);
						return;
					case CommandCode.ChangeReference:
						m_BspNode.Host.Tree.ChangeReference(m_BspNode.Node, m_BspNode.m_Source);
						return;
					case CommandCode.RemoveReference:
						m_BspNode.Host.Tree.RemoveReference(m_BspNode.Node, m_BspNode.m_Source);
						return;
					case CommandCode.OpenInIxviro32CubeMX:
						m_BspNode.Host.OpenIxviro32CubeMx(true, m_BspNode.Node);
						break;
					case CommandCode.ConfigureTestFramework:
						m_BspNode.Host.Tree.ConfigureTestFramework(m_BspNode.Node);
						break;
				}
			}
			base.ExecuteCommand(context, command);
		}
	}
}

/// <summary>
/// Node for a referenced package, shown as "project (package)".
/// </summary>
class PackageProjectNode : ProjectSourceFilter
{
	BspSourceInfo m_Source;

	public BSPEngine.LoadedBSP LoadedBsp => (((BspGroupInfo)m_Source)?.ParentNode?.Content as BspInfo)?.LoadedBSP;

	protected IdeHost Host => (IdeHost)Input;

	public PackageProjectNode(IdeHost host, ProjectNode node)
		: base(host, node, true)
	{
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
		if (m_Source != null && source?.SourceId != m_Source.SourceId)
			return false;

		m_Source = source;
		if (!base.UpdateCaption(obj))
			return false;

		string packageName = m_Source.Package?.UserFriendlyName ?? m_Source.Name ?? Caption;
		string projectName = (obj as ProjectNode)?.Definition?.name;
		// A missing project name leaves the caption starting with " (".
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
			return null;
		}

		public override void ExecuteCommand(CommandContext context, object command)
		{
			if (command is CommandCode)
			{
				switch ((CommandCode)command)
				{
					case CommandCode.ChangeReference:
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

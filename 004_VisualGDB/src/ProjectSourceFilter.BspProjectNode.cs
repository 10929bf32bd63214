using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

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

		public override void ExecuteCommand(ICommandSource context, object command)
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

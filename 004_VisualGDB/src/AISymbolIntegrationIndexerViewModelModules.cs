/*
 * Defines tree view-model nodes for a semantic outline: one for namespaces, one for using entries,
 * plus a "Go to" navigation menu item. The two outline nodes pass their source outline node to the
 * shared base and add their own flags to those the base sets. The namespace node takes its
 * children from its outline node or from that node's file-level child. The using node is always a
 * leaf. The menu item only formats a label from its target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ObroVex.Augmentations;
using ObroVex.GUI.Models.Augmentations;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.SymbolIndex;
using ZalmeZa.SymbolIndexes;
using ZalmeZa.Tools;
using Dravidor;
using MeldeTia.Trees.Presentable;
using MeldeTia.Trees.Presentable.Textifiable;

public class NamespaceNode : DelegatingVisitableNodeViewModelBase
{
    private readonly SemanticOutlineNode SourceNamespace;

    public NamespaceNode(ViewModelFactoryBase vmFactory, SemanticOutlineNode node)
        : base(vmFactory, node, new LocalVisitableNodeName("namespace", node.FullNameText == null ? "<anonymous namespace>" : TextShortcuts.Deescape(node.FullNameText), VisitableNameFlags.None, null), GeneralizedSymbolType.Namespace, IndexableNameSubtype.Namespace)
    {
        this.SourceNamespace = node;
        // The |= keeps whatever flags the base constructor already set.
        Flags |= SemanticOutlineNodeFlags.CanAutoSelectFromRange | SemanticOutlineNodeFlags.SuggestEditingScope | SemanticOutlineNodeFlags.CreateNavigationAnnotation | SemanticOutlineNodeFlags.CreateAuxiliaryScopeAnnotation;
    }

    protected override IEnumerable<VisitableNodeViewModelBase> GetChildren()
    {
        // When a file-level child exists, its cached child view models replace the namespace's own
        // children.
        return SourceNamespace.FileLevelChild != null ? SourceNamespace.FileLevelChild.GetChildViewModelsWithCache() : SourceNamespace.GetChildViewModelsWithCache();
    }
}

public class UsingNode : DelegatingVisitableNodeViewModelBase
{
    private readonly SemanticOutlineItem IncludeSource;

    public UsingNode(ViewModelFactoryBase vmFactory, SemanticOutlineItem node, ClassSummaryObjectInfo classSummary)
        : base(vmFactory, node, new LocalVisitableNodeName("using", TextShortcuts.JoinWithSpace(classSummary.Including.Skip(2)), VisitableNameFlags.NodeTypeAlwaysVisible, null), GeneralizedSymbolType.Include, IndexableNameSubtype.None)
    {
        this.IncludeSource = node;
        Flags |= SemanticOutlineNodeFlags.CanAutoSelectFromRange;
    }

    protected override IEnumerable<VisitableNodeViewModelBase> GetChildren()
    {
        // Returns an empty array, not null, so callers can enumerate it.
        return new VisitableNodeViewModelBase[0];
    }
}

public class GoToNode : NavigationMenuItemBase
{
    private readonly NavigationTarget Target2;

    public GoToNode(NavigationTarget target) : base(MenuItemIcon.GoTo)
    {
        this.Target2 = target;
    }

    /// <summary>
    /// A target named Foo gives the label "Go to 'Foo'".
    /// </summary>
    public override string Label => "Go to '" + Target2.Name + "'";
}

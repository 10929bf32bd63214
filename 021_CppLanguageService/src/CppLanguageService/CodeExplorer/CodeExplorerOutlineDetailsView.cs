/*
 * Maintains the Code Explorer outline details pane, a tree of nodes that describe the symbols of
 * the current source file in one of four modes: List, Structure, Relations or References.
 * SetSourceFile moves the Parsed subscription to the new document, and each parse result stores
 * the targets under the cursor. Cursor moves, parse results and setting changes then either
 * rebuild the tree through RebuildNodes or only select and scroll to a matching root in List mode.
 * RebuildNodes builds roots through BuildTreeNodeForToken, which expands children according to
 * Mode, either at once or lazily through load commands, and then lets FilterController apply
 * visibility. Rebuilds depend on shared state: lastCursorOffset, lastOutlineReferences,
 * currentDocument and isViewVisible, the last of which blocks every rebuild until the view is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;
using ZalmeZa;
using GalleRio.IntelliSense;
using VisualGDB;
using Dravidor.GUI.WPF.Basics;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using System.ComponentModel;
using CppProjectEngine.CodeExplorer;
using CppProjectEngine.Settings;
using Dravidor.GUI.WPF.FilesAndLists;
using Dravidor.GUI.WPF.SmartTextEditors;
using Dravidor.GUI.Portable.Converters;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
    partial class CodeExplorerOutlineDetailsView : NotifyPropertyChangedImpl, ICodeExplorerOutlineDetailsView, ICodeExplorerDetailsView, IProjectReportController
    {
        /// <summary>
        /// Supplies the persisted Code Explorer settings, which several setters save at once, as
        /// well as the log manager and LogException.
        /// </summary>
        private readonly CppLanguageServiceObject owner;
        private readonly ILogger log;
        private readonly FilterController filterController;
        private SemanticTreeNode selectedDetailNode;
        /// <summary>
        /// Targets from the latest parse result of currentDocument. When TrackTargetEntities is on
        /// they become the root nodes, and in List mode the first one picks the node to scroll to.
        /// </summary>
        private SourceTarget[] lastOutlineReferences;
        /// <summary>
        /// Compared in SetCursorPosition so that repeated reports of the same offset do no work.
        /// </summary>
        private uint lastCursorOffset;
        /// <summary>
        /// The only document whose Parsed event this view handles; SetSourceFile moves the
        /// subscription when the document changes.
        /// </summary>
        private SourceFile currentDocument;
        /// <summary>
        /// Starts false, so RebuildNodes does nothing until OnIsVisibleChanged reports the view as
        /// shown.
        /// </summary>
        private bool isViewVisible;

        public CodeExplorerOutlineDetailsView(CppLanguageServiceObject owner, GlobalSymbolPersistence symbolDatabase)
        {
            this.owner = owner;
            log = owner.LogManager.CreateScope(EntryLogger.Component.CodeExplorer);
            // DetailNodes must exist before the FilterController is created, because the
            // controller keeps it as the tree it filters.
            DetailNodes = new LinearTreePresenterWithEvents(this);
            filterController = new FilterController(DetailNodes, this, symbolDatabase);
        }

        public bool DetailsLoaded => true;

        public LinearTreePresenterWithEvents DetailNodes { get; }

        /// <summary>
        /// A GridItem that is not a SemanticTreeNode is stored as null, because the 'as' cast
        /// yields null.
        /// </summary>
        public GridItem SelectedNode { get => SelectedDetailNode; set => SelectedDetailNode = value as SemanticTreeNode; }

        public SemanticTreeNode SelectedDetailNode { get => selectedDetailNode; set { selectedDetailNode = value; OnPropertyChanged(nameof(SelectedDetailNode)); } }

        public bool TrackTargetEntities
        {
            get => owner.Settings.CodeExplorer.OutlineFollowsTargetEntities;
            // Saves the setting at once and then rebuilds, so the roots switch between the parse
            // targets and the cursor position.
            set
            {
                owner.Settings.CodeExplorer.OutlineFollowsTargetEntities = value;
                owner.Settings.Save();
                OnPropertyChanged(nameof(TrackTargetEntities));
                RebuildNodes();
            }
        }

        public CodeExplorerOutlineViewMode Mode
        {
            get => owner.Settings.CodeExplorer.OutlineDetailMode;
            set
            {
                owner.Settings.CodeExplorer.OutlineDetailMode = value;
                owner.Settings.Save();
                OnPropertyChanged(nameof(Mode));
                // DropDownCategories depends on Mode, so bindings must be told to re-read it
                // before the rebuild.
                filterController.RaiseCategoriesChanged();
                RebuildNodes();
            }
        }

        private string fileName;

        public string FileName
        {
            get => fileName;
            private set
            {
                fileName = value;
                OnPropertyChanged(nameof(FileName));
            }
        }

        /// <summary>
        /// Kept only in this instance and not in the saved settings; changing it raises a
        /// notification but triggers no rebuild.
        /// </summary>
        private bool showLocalVariables;

        public bool ShowLocalVariables
        {
            get => showLocalVariables;
            set
            {
                showLocalVariables = value;
                OnPropertyChanged(nameof(ShowLocalVariables));
            }
        }

        /// <summary>
        /// Kept only in this instance; it changes the ordering in BuildGlobalItemTreeList, so the
        /// setter rebuilds.
        /// </summary>
        private bool sortPlainListByTypes;

        public bool SortPlainListByTypes
        {
            get => sortPlainListByTypes;
            set
            {
                sortPlainListByTypes = value;
                OnPropertyChanged(nameof(SortPlainListByTypes));
                RebuildNodes();
            }
        }

        /// <summary>
        /// Read in References mode to decide whether reference nodes are split under the scopes
        /// that enclose them.
        /// </summary>
        public bool GroupReferencesByEntities
        {
            get => owner.Settings.CodeExplorer.GroupOutlineReferencesByEntity;
            set
            {
                owner.Settings.CodeExplorer.GroupOutlineReferencesByEntity = value;
                OnPropertyChanged(nameof(GroupReferencesByEntities));
                owner.Settings.Save();
                RebuildNodes();
            }
        }

        public ICodeExplorerFilterController DetailFilter => filterController;

        public void SetCursorPosition(uint cursorOffset)
        {
            // With tracking on, parse results drive the view rather than the cursor, so the new
            // offset is only stored. With tracking off, List mode already holds every entry and
            // only moves the selection, while the other modes rebuild for the new position.
            if (lastCursorOffset == cursorOffset)
                return;
            lastCursorOffset = cursorOffset;

            if (!TrackTargetEntities)
            {
                if (Mode == CodeExplorerOutlineViewMode.List)
                    ScrollMatchingNodeIntoView();
                else
                    RebuildNodes();
            }
        }

        public void SetSourceFile(SourceFile doc)
        {
            // Passing the same document again keeps the existing tree. A null document clears the
            // file name, because Path.GetFileName returns null for null.
            if (doc == currentDocument)
                return;

            FileName = System.IO.Path.GetFileName(doc?.FilePath);

            // The handler is detached from the old document first, so its later parse results
            // cannot overwrite the targets of the new file.
            if (currentDocument != null)
                currentDocument.Parsed -= OnHighlightingAnalysisUpdated;
            currentDocument = doc;
            if (currentDocument != null)
                currentDocument.Parsed += OnHighlightingAnalysisUpdated;

            // The tree is only cleared here; it is filled again by the next parse result or cursor
            // move, or by the next RebuildNodes call once the view is visible.
            DetailNodes.RootItems.Clear();
        }

        private void OnHighlightingAnalysisUpdated(object sender, ParseEventArgs e)
        {
            // Only ParseResult arguments carry targets, and all other ParseEventArgs are ignored.
            // Targets are stored even with tracking off, so switching tracking on later can
            // rebuild from them at once.
            var details = e as ParseEventArgs.ParseResult;
            if (details != null)
            {
                lastOutlineReferences = details.Targets;
                if (TrackTargetEntities)
                {
                    if (Mode == CodeExplorerOutlineViewMode.List)
                        ScrollMatchingNodeIntoView();
                    else
                        RebuildNodes();
                }
            }
        }

        private string GetTokenParts(SymbolNameFormatter parts, NameFormat flags)
        {
            // ScopesTrimmed overrides the other flags. Each of the three outline settings that is
            // false hides one part of the name, so with every setting on, nothing is hidden.
            if ((flags & NameFormat.ScopesTrimmed) != 0)
            {
                NameFormatFlags flagsToExclude = NameFormatFlags.None;
                if (!owner.Settings.CodeExplorer.ShowOutlineScopes)
                    flagsToExclude |= NameFormatFlags.HideScopes;
                if (!owner.Settings.CodeExplorer.ShowOutlineFunctionArgs)
                    flagsToExclude |= NameFormatFlags.HideFunctionArgs;
                if (!owner.Settings.CodeExplorer.ShowOutlineTemplateArgs)
                    flagsToExclude |= NameFormatFlags.HideTemplateArgs;
                return parts.ToString(flagsToExclude);
            }

            string tag;
            // Simple keeps the full name, and without it (Default) scopes, function arguments and
            // template arguments are all hidden. Bracketed then wraps the result, so Simple |
            // Bracketed turns a name N into "[N]".
            if ((flags & NameFormat.Simple) != 0)
                tag = parts.ToString(NameFormatFlags.None);
            else
                tag = parts.ToString(NameFormatFlags.HideScopes | NameFormatFlags.HideFunctionArgs | NameFormatFlags.HideTemplateArgs);
            if ((flags & NameFormat.Bracketed) != 0)
                tag = "[" + tag + "]";
            return tag;
        }

        private OutlineNode BuildTreeNodeForToken(uint destSymbolID, ExpandLevel expand = ExpandLevel.None, int depth = 0,
            LookupContext exactLocation = default(LookupContext), NameFormat flags = NameFormat.Simple)
        {
            // Returns null when there is no symbol index or no qualified name, and every caller
            // skips null results.
            var index = currentDocument?.Index;
            if (index?.Symbols == null)
                return null;

            TokenKind type;
            SymbolIndex.SymbolCursor cur;
            // A supplied lookup context decides the cursor and the kind, but destSymbolID still
            // becomes the node's id that selection and navigation use.
            if (exactLocation.Handle != null)
            {
                cur = new SymbolIndex.SymbolCursor(exactLocation.Handle);
                type = exactLocation.Kind;
            }
            else
            {
                cur = index.Symbols.GetCursor(destSymbolID);
                type = index.Symbols.GetSymbolInfo(destSymbolID).Kind;
            }

            if (cur.QualifiedName == null)
                return null;

            var rv = new OutlineNode(this, index, destSymbolID, cur.QualifiedName, type, SymbolNameFormatter.FromString(cur.QualifiedName), flags, depth);
            // ExpandLevel.None produces a leaf whose children are never filled.
            if (expand != ExpandLevel.None)
            {
                if (Mode == CodeExplorerOutlineViewMode.Structure)
                {
                    // Recursive defers the work: the node is marked load-on-demand, and its
                    // LoadCommand fills it when the user expands it. Children fills the node right
                    // away.
                    if (expand == ExpandLevel.Recursive)
                    {
                        rv.SetLoadOnDemand(true);
                        rv.LoadCommand = new DelegateCommand(LoadScopeChildren);
                    }
                    else
                        PropagateSubitemsRecursively(rv, expand);
                }
                else if (Mode == CodeExplorerOutlineViewMode.Relations && type != TokenKind.BuiltIn)
                {
                    if (expand == ExpandLevel.Recursive)
                    {
                        rv.SetLoadOnDemand(true);
                        rv.LoadCommand = new DelegateCommand(LoadReferenceChildren);
                    }
                    else
                        AddChildReferences(rv);
                }
                else if (Mode == CodeExplorerOutlineViewMode.References)
                {
                    // Without a supplied context, one is created from the cursor for destSymbolID.
                    if (exactLocation.Handle == null)
                        exactLocation = cur.CreateContext(destSymbolID, false);

                    string searchFileName = currentDocument?.FilePath;
                    // Keeps only the references that lie in the current file, ordered by sort key,
                    // which the scope walk below relies on to visit the symbols by position.
                    NavigableSymbol[] symbols = currentDocument.FindReferences(exactLocation, SearchScope.AllFiles).Symbols.EnsureNotNull()
                        .Where(s => PathUtil.PathsEqual(s.FileName, searchFileName))
                        .Select(s => new NavigableSymbol(s))
                        .OrderBy(s => s.GetSortKey())
                        .ToArray();

                    // Names and types are loaded in one batch for all symbols before any node
                    // reads them.
                    index.Annotator.LoadNames(symbols);
                    index.Annotator.LoadTypes(symbols);

                    if (index.Scopes != null && GroupReferencesByEntities)
                    {
                        EntityGroup currentGroup = null;
                        var ungrouped = new EntityGroup(null);
                        var groups = new List<EntityGroup>();
                        int scopeIndex = 0;

                        // Walks the symbols and index.Scopes together in one pass. For example,
                        // with scopes [10,20] and [30,40] and symbols at 5, 12, 15, 35 and 50, the
                        // symbol at 5 goes to ungrouped, 12 and 15 form the first group, 35 forms
                        // the second group, and 50 goes to ungrouped because no scope is left.
                        foreach (var symbol in symbols)
                        {
                            // Every scope that ends before the symbol is passed over; if a group
                            // was open for it, the group is closed first.
                            while (scopeIndex < index.Scopes.Length && index.Scopes[scopeIndex].End < symbol.GetPosition())
                            {
                                if (currentGroup != null)
                                    groups.Add(currentGroup);
                                scopeIndex++;
                                currentGroup = null;
                            }

                            // A symbol that lies before the current scope, or after the last one,
                            // is not inside any scope and goes to ungrouped.
                            if (scopeIndex < index.Scopes.Length)
                            {
                                SourceRange range = index.Scopes[scopeIndex].GetRange();
                                if (range.Contains(symbol.GetPosition()))
                                {
                                    if (currentGroup == null)
                                        currentGroup = new EntityGroup(index.Scopes[scopeIndex]);
                                    currentGroup.symbols.Add(symbol);
                                    continue;
                                }
                            }

                            ungrouped.symbols.Add(symbol);
                        }

                        // The last open group is only closed after the loop, and the ungrouped
                        // symbols always come after all scope groups.
                        if (currentGroup != null)
                            groups.Add(currentGroup);
                        if (ungrouped.symbols.Count > 0)
                            groups.Add(ungrouped);

                        foreach (var group in groups)
                        {
                            Collection<GridItem> collection;
                            // Ungrouped symbols, and the only group when there is just one, go
                            // straight under rv. Otherwise each scope gets a group node at depth
                            // 1, which is already filled and so is not load-on-demand.
                            if (group.anchor == null || groups.Count == 1)
                                collection = rv.ChildItems;
                            else
                            {
                                var groupNode = new OutlineNode(this, index, group.anchor.Declaration.Id, group.anchor.Cursor.QualifiedName, group.anchor.Info.Kind,
                                    SymbolNameFormatter.FromString(group.anchor.Cursor.QualifiedName), NameFormat.Default, 1);
                                groupNode.SetLoadOnDemand(false);
                                rv.ChildItems.Add(groupNode);
                                collection = groupNode.ChildItems;
                            }

                            foreach (var symbol in group.symbols)
                                collection.Add(new ReferenceNode(this, index, symbol));
                        }
                    }
                    else
                    {
                        foreach (var symbol in symbols)
                            rv.ChildItems.Add(new ReferenceNode(this, index, symbol));
                    }
                }
            }

            return rv;
        }

        private void PropagateSubitemsRecursively(OutlineNode node, ExpandLevel mode)
        {
            var index = node.fileIndex;
            int depth = node.depth;
            if (index == null)
                return;

            // Once eager expansion reaches the depth setting minus one, it switches to lazy
            // loading. With a setting of 3, nodes at depths 0 to 2 are filled at once, and their
            // children at depth 3 wait until they are expanded.
            if (mode == ExpandLevel.Children && depth >= owner.Settings.CodeExplorer.OutlineExpandedDetailDepth - 1)
                mode = ExpandLevel.Recursive;

            // Child scopes and specializations get bracketed full names. Plain table references
            // use Default, which hides scopes and arguments.
            foreach (var child in index.Symbols.GetChildScopes(node.internalId, true).EnsureNotNull())
            {
                var childNode = BuildTreeNodeForToken(child.SymbolId, mode, depth + 1, default(LookupContext), NameFormat.Simple | NameFormat.Bracketed);
                if (childNode != null)
                    node.ChildItems.Add(childNode);
            }

            foreach (var child in index.Symbols.SpecializationTable.GetReferences(node.internalId).EnsureNotNull())
            {
                var childNode = BuildTreeNodeForToken(child.SymbolId, mode, depth + 1, default(LookupContext), NameFormat.Simple | NameFormat.Bracketed);
                if (childNode != null)
                    node.ChildItems.Add(childNode);
            }

            foreach (var child in index.Symbols.Table.GetReferences(node.internalId).EnsureNotNull())
            {
                var childNode = BuildTreeNodeForToken(child.SymbolId, mode, depth + 1, default(LookupContext), NameFormat.Default);
                if (childNode != null)
                    node.ChildItems.Add(childNode);
            }
        }

        private void AddChildReferences(OutlineNode node)
        {
            try
            {
                // Handles one section for each selected symbol filter. With a single filter, the
                // children go directly under the node instead of under a ProjectNode header.
                ProjectItem[] kinds = filterController.symbolFilters.SelectedItems;
                foreach (var semanticKind in kinds)
                {
                    // A kind with no references adds neither a section nor any children.
                    var references = node.fileIndex.Symbols.FindReferences(node.internalId, semanticKind);
                    if (!references.IsNullOrEmpty())
                    {
                        // Grouping by SymbolId gives one child for each referenced symbol, which
                        // carries all of its references for that kind.
                        var grouped = references.GroupBy(r => r.SymbolId).ToArray();

                        Collection<GridItem> collection;

                        if (kinds.Length == 1)
                            collection = node.ChildItems;
                        else
                        {
                            var section = new ProjectNode(this, semanticKind);
                            node.ChildItems.Add(section);
                            collection = section.ChildItems;
                        }

                        foreach (var group in grouped)
                        {
                            // Children start again at depth 0 and load their own relations lazily,
                            // so deep relation chains are only built as the user expands them.
                            var child = BuildTreeNodeForToken(group.Key, ExpandLevel.Recursive, 0, default(LookupContext), NameFormat.Simple);
                            if (child != null)
                            {
                                // For inverse kinds, the quotes resolve against the child's own
                                // symbol with no name override; for the other kinds they resolve
                                // against this node. IsDirect decides whether the child's Children
                                // become target nodes or quote nodes.
                                if (owner.Settings.CodeExplorer.ShowSemanticQuotes)
                                    child.SetReferences(group.ToArray(),
                                        semanticKind.Inverse ? group.Key : node.internalId,
                                        semanticKind.Inverse ? null : node.qualifiedName,
                                        semanticKind.Type.IsDirect());
                                collection.Add(child);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception is logged, and any sections and children added before it stay in
                // the tree.
                owner.LogException(ex, "while trying to list the references of a Code Explorer node");
            }
        }

        private void RebuildNodes()
        {
            // A hidden view skips the rebuild, and OnIsVisibleChanged rebuilds when the view is
            // shown again.
            if (!isViewVisible)
                return;
            try
            {
                // Clearing and refilling happen inside one batch scope of the presenter.
                using (DetailNodes.EnterBatchScope(0))
                {
                    DetailNodes.RootItems.Clear();
                    if (Mode == CodeExplorerOutlineViewMode.List)
                    {
                        foreach (var node in BuildGlobalItemTreeList())
                            DetailNodes.RootItems.Add(node);
                    }
                    else if (!TrackTargetEntities)
                    {
                        // With tracking off, there is a single root built from lastCursorOffset.
                        // If no node results, the tree stays empty and the filter and selection
                        // steps below are skipped.
                        OutlineNode node = BuildTreeNodeForToken(lastCursorOffset, ExpandLevel.Children, 0, default(LookupContext), NameFormat.Simple);
                        if (node == null)
                            return;
                        DetailNodes.RootItems.Add(node);
                    }
                    else
                    {
                        // With tracking on, each parse target becomes its own root, built from the
                        // exact lookup context that came with the parse result.
                        foreach (var target in lastOutlineReferences.EnsureNotNull())
                        {
                            OutlineNode node = BuildTreeNodeForToken(target.SymbolId, ExpandLevel.Children, 0, target.Context, NameFormat.Simple);
                            if (node == null)
                                continue;
                            DetailNodes.RootItems.Add(node);
                        }
                    }
                    // Visibility is reapplied for the new nodes without refreshing names, and the
                    // selection is cleared because the old nodes are gone.
                    filterController.ApplyFilterState(false);
                    SelectedNode = null;
                }

                // Scrolling runs after the batch scope has ended.
                if (Mode == CodeExplorerOutlineViewMode.List && DetailNodes.RootItems.Count > 0)
                    ScrollMatchingNodeIntoView();
            }
            catch (Exception ex)
            {
                log.LogException(ex, "while trying to rebuild outline detail nodes");
            }
        }

        /// <summary>
        /// Used in <see cref="CodeExplorerOutlineViewMode.List"/> mode
        /// </summary>
        IEnumerable<OutlineNode> BuildGlobalItemTreeList()
        {
            // The built-in group is added after the named groups, and references of the
            // Declaration kind are skipped.
            var index = currentDocument?.Index;

            var visited = new List<OutlineNode>();

            // A null kind selection gives a null set, and the != false test then lets every kind
            // through.
            var globalDefines = filterController.kindFilters.SelectedKinds?.ToHashSet(null);

            foreach (var d in index.Symbols.Table.Groups.Values.EnsureNotNull().AppendSlow(index.Symbols.Table.BuiltInGroup))
                foreach (var r in d.References.EnsureNotNull())
                    if (r.GetKind() != ReferenceKind.Declaration)
                    {
                        if (globalDefines?.Contains(r.Kind) != false)
                        {
                            OutlineNode n = BuildTreeNodeForToken(r.SymbolId, ExpandLevel.None, 0, default(LookupContext), NameFormat.ScopesTrimmed);
                            if (n != null)
                                visited.Add(n);
                        }
                    }

            // Sorting ignores case and uses the full formatted name; when the setting is on,
            // entries are grouped by icon first.
            if (SortPlainListByTypes)
                return visited.OrderBy(s => s.Icon).ThenBy(t => SymbolNameFormatter.FormatName(t.qualifiedName, NameFormatFlags.None), StringComparer.InvariantCultureIgnoreCase);

            return visited.OrderBy(t => SymbolNameFormatter.FormatName(t.qualifiedName, NameFormatFlags.None), StringComparer.InvariantCultureIgnoreCase);
        }

        private void ScrollMatchingNodeIntoView()
        {
            // An empty tree is built first, so there is a node to select.
            if (DetailNodes.RootItems.Count == 0)
                RebuildNodes();

            uint refID;
            // uint.MaxValue means there is no target, for example when tracking is on and the last
            // parse gave no targets.
            if (TrackTargetEntities)
                refID = lastOutlineReferences?.FirstOrDefault()?.SymbolId ?? uint.MaxValue;
            else
                refID = lastCursorOffset;

            if (refID == uint.MaxValue)
                return;

            // Only root nodes are searched, which matches List mode, where every entry is a root.
            var node = DetailNodes.RootItems.OfType<OutlineNode>().FirstOrDefault(n => n.internalId == refID);
            if (node != null)
            {
                SelectedDetailNode = node;
                RequestScrollItemIntoView?.Invoke(this, new ItemEventArgs<SemanticTreeNode>(node));
            }
        }

        public event EventHandler<VisibilityChangedEventArgs> IsVisibleChanged;

        public event EventHandler<ItemEventArgs<SemanticTreeNode>> RequestScrollItemIntoView;

        void ICodeExplorerDetailsView.OnIsVisibleChanged(bool visible)
        {
            // The event is raised before the flag changes. The rebuild runs when the view is
            // hidden too, but then returns at once.
            IsVisibleChanged?.Invoke(this, new VisibilityChangedEventArgs(visible));

            this.isViewVisible = visible;
            RebuildNodes();
        }

        /// <summary>
        /// LoadCommand callback for Structure mode; it fills the expanded node one level deep and
        /// leaves its own children lazy.
        /// </summary>
        private void LoadScopeChildren(GridItem item)
        {
            PropagateSubitemsRecursively((OutlineNode)item, ExpandLevel.Recursive);
        }

        /// <summary>
        /// LoadCommand callback for Relations mode; it fills the expanded node with its reference
        /// sections.
        /// </summary>
        private void LoadReferenceChildren(GridItem item)
        {
            AddChildReferences((OutlineNode)item);
        }

        private partial class FilterController : AdvancedFilterControllerBase, ICodeExplorerFilterController, IFilterController, INotifyPropertyChanged
        {
            /// <summary>
            /// The presenter whose nodes get their visibility and names refreshed.
            /// </summary>
            private LinearTreePresenterWithEvents tree;
            private CodeExplorerOutlineDetailsView view;
            /// <summary>
            /// Selected semantic kinds that drive AddChildReferences in Relations mode.
            /// </summary>
            public readonly SymbolFilterCollection symbolFilters;
            /// <summary>
            /// Selected symbol kinds that filter the List mode entries.
            /// </summary>
            public readonly KindFilterCollection kindFilters;

            public ICodeExplorerFilterCollection DropDownCategories
            {
                get
                {
                    // Only Relations and List modes offer a drop-down; the other modes return
                    // null.
                    switch (view.Mode)
                    {
                        case CodeExplorerOutlineViewMode.Relations:
                            return symbolFilters;
                        case CodeExplorerOutlineViewMode.List:
                            return kindFilters;
                        default:
                            return null;
                    }
                }
            }

            private OutlineItem.VisibilityState GetVisibility(GridItem item)
            {
                // Without a parsed filter, every node is visible. Section headers never match on
                // their own, and other nodes are visible when their name matches, otherwise only
                // through their children.
                IAdvancedFilter state = ParsedFilter;
                if (state == null)
                    return OutlineItem.VisibilityState.Visible;
                if (item is ProjectNode)
                    return OutlineItem.VisibilityState.DependsOnChildren;

                string name = item.Name;
                if (state.MatchesString(name))
                    return OutlineItem.VisibilityState.Visible;
                return OutlineItem.VisibilityState.DependsOnChildren;
            }

            protected override void ApplyFilter()
            {
                // After the base class parses the new filter text, names are refreshed so that
                // highlights follow it.
                base.ApplyFilter();
                ApplyFilterState(true);
            }

            public void ApplyFilterState(bool refreshNames)
            {
                tree.ApplyVisibility(GetVisibility, false);
                if (refreshNames)
                {
                    // Reads the current settings as well, so the labels also follow the outline
                    // name options.
                    foreach (var node in tree.GetAllNodesRecursively().OfType<OutlineNode>())
                        node.RefreshName();
                }
            }

            public void RaiseCategoriesChanged()
            {
                OnPropertyChanged(nameof(DropDownCategories));
            }
        }

        /// <summary>
        /// Values combine, for example Simple | Bracketed is 3.
        /// </summary>
        [Flags]
        enum NameFormat
        {
            Default = 0,
            Simple = 1,
            Bracketed = 2,
            ScopesTrimmed = 4
        }

        enum ExpandLevel
        {
            /// <summary>
            /// None builds a leaf, Children fills the node at once, and Recursive defers filling
            /// until the node is expanded.
            /// </summary>
            None,
            Children,
            Recursive
        }

        private class OutlineNode : SemanticTreeNode, INavigableItem, ILanguageEntityItem
        {
            private readonly NameFormat format;
            private readonly SourceFile sourceFile;
            public readonly FileIndex fileIndex;
            public readonly uint internalId;
            public readonly string qualifiedName;
            private readonly CodeExplorerOutlineDetailsView view;
            public readonly TokenKind tokenKind;
            public readonly SymbolNameFormatter symbolName;
            public readonly int depth;
            /// <summary>
            /// Set to 1 on the first read of Children; Interlocked.Exchange makes sure LoadChildren
            /// runs only once per node.
            /// </summary>
            private int childrenLoaded;
            private INavigableItem[] children;
            private SymbolReference[] references;
            private string referenceQualifiedName;
            private bool referencesAreDirect;
            /// <summary>
            /// uint.MaxValue means SetReferences was never called, and LoadChildren then returns
            /// null.
            /// </summary>
            private uint referenceTargetId = uint.MaxValue;

            /// <summary>
            /// The label is formatted with the settings in force when the node is built. The
            /// document is captured at that point, so navigation targets the file the node was
            /// built for.
            /// </summary>
            public OutlineNode(CodeExplorerOutlineDetailsView view, FileIndex fileIndex, uint internalId, string qualifiedName, TokenKind tokenKind, SymbolNameFormatter symbolName, NameFormat format, int depth) :
                base(view.GetTokenParts(symbolName, format), IconProvider.GetIcon(tokenKind), false)
            {
                HasExplicitDefinition = true;
                this.format = format;
                this.sourceFile = view.currentDocument;
                this.fileIndex = fileIndex;
                this.internalId = internalId;
                this.depth = depth;
                this.qualifiedName = qualifiedName;
                this.view = view;
                this.tokenKind = tokenKind;
                this.symbolName = symbolName;
            }

            public new INavigableItem[] Children
            {
                get
                {
                    if (Interlocked.Exchange(ref childrenLoaded, 1) == 0)
                        children = LoadChildren();
                    return children;
                }
            }

            string ILanguageEntityItem.FQN => qualifiedName;

            public TokenKind TokenType => tokenKind;

            private INavigableItem[] LoadChildren()
            {
                // Children exist only after SetReferences. Direct references become symbol nodes
                // for their targets, and the rest become quote nodes.
                if (references == null || referenceTargetId == uint.MaxValue)
                    return null;

                try
                {
                    if (referencesAreDirect)
                        return references.ArraySelect<SymbolReference, OutlineNode>(CreateTargetNode);

                    // Indirect references need the target resolved in the captured document. The
                    // name override takes priority, and the node's own qualified name is used when
                    // it is null.
                    LookupContext context = sourceFile.LookupSymbol(referenceTargetId, referenceQualifiedName ?? qualifiedName, true);
                    if (context.Target == null)
                        return null;

                    // References with zero Flags are left out, and when none remain, the result is
                    // null.
                    NavigableSymbol[] symbols = references.Where(r => r.Flags != 0).ArraySelect(r => r.ToNavigableSymbol(context));
                    if (symbols.Length == 0)
                        return null;

                    fileIndex.Annotator.LoadNames(symbols);
                    fileIndex.Annotator.LoadTypes(symbols);
                    return symbols.ArraySelect<NavigableSymbol, ReferenceNode>(CreateReferenceNode);
                }
                catch
                {
                    return null;
                }
            }

            public void SetReferences(SymbolReference[] references, uint targetId, string targetQualifiedName, bool direct)
            {
                this.references = references;
                this.referenceTargetId = targetId;
                this.referencesAreDirect = direct;
                this.referenceQualifiedName = targetQualifiedName;
            }

            public void RefreshName()
            {
                // Rebuilt from symbolName so that changed outline settings take effect, then
                // highlighted with the matches of the current filter.
                string baseName = view.GetTokenParts(symbolName, format);
                UpdateName(baseName, view.filterController.ComputeHighlights(baseName, GalleRio.IntelliSense.HighlightBrushType.Normal));
            }

            public void GoTo(GoToType go)
            {
                NavigationTarget target;
                // Any request other than Declaration navigates to the definition.
                if (go == GoToType.Declaration)
                    target = NavigationTarget.Declaration;
                else
                    target = NavigationTarget.Definition;

                sourceFile?.NavigateTo(qualifiedName, internalId, target);
            }

            protected override void DoCopy(IndentedTextBuilder clipboard, object sender)
            {
                // Copies the unformatted name from symbolName.ToString(), whatever the display
                // options are.
                clipboard.WriteLine(symbolName.ToString());
            }

            public uint GetInternalID()
            {
                return internalId;
            }

            private OutlineNode CreateTargetNode(SymbolReference reference)
            {
                return view.BuildTreeNodeForToken(reference.GetTargetId(), ExpandLevel.None, 0, default(LookupContext), NameFormat.Simple);
            }

            private ReferenceNode CreateReferenceNode(NavigableSymbol symbol)
            {
                return new ReferenceNode(view, fileIndex, symbol);
            }
        }

        /// <summary>
        /// A quote line for one reference, labelled with its preview text, or empty when there is
        /// none; the coloured text is rendered again on every read.
        /// </summary>
        private class ReferenceNode : SemanticTreeNode, ICodeExplorerQuoteItem, INavigableItem
        {
            private readonly CodeExplorerOutlineDetailsView owner;
            private readonly FileIndex fileIndex;
            private readonly NavigableSymbol symbol;

            public override MeldeTia.Text.ColoredTextBlockCollection ColoredBlocks => ColoredTextRenderer.Render(symbol, ColorScheme.Default, null);

            public ReferenceNode(CodeExplorerOutlineDetailsView owner, FileIndex fileIndex, NavigableSymbol symbol) : base(symbol.GetPreview().Text ?? "", GlobalSymbolIcon.Reference, false)
            {
                this.owner = owner;
                this.fileIndex = fileIndex;
                this.symbol = symbol;
            }

            public void GoTo(GoToType go)
            {
                // The position is turned into spelling coordinates through the index the node was
                // built with, and the view's current document navigates there.
                SourceCoordinates coord = fileIndex.GetCoordinates(symbol.GetPosition(), SourceKind.Spelling);
                owner.currentDocument?.NavigateTo(coord);
            }
        }

        /// <summary>
        /// Section header for one semantic kind in Relations mode; filtering treats it as visible
        /// only through its children.
        /// </summary>
        private class ProjectNode : SemanticTreeNode
        {
            private readonly CodeExplorerOutlineDetailsView view;
            public readonly ProjectItem project;

            public ProjectNode(CodeExplorerOutlineDetailsView view, ProjectItem project) : base(project.ToString(), IconProvider.GetItemIcon(project), false)
            {
                this.view = view;
                this.project = project;
            }
        }

        /// <summary>
        /// Groups the references that lie in one scope; a null anchor marks the group of references
        /// outside every scope.
        /// </summary>
        private class EntityGroup
        {
            public readonly ScopeInfo anchor;
            public List<NavigableSymbol> symbols = new List<NavigableSymbol>();

            public EntityGroup(ScopeInfo anchor)
            {
                this.anchor = anchor;
            }
        }
    }
}

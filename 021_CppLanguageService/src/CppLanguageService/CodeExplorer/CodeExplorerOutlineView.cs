/*
 * Builds and keeps current a tree outline of the semantic entities in the active source file, for
 * a code explorer panel. Update asks the file's index for a semantic tree, using flags taken from
 * the view settings, and Apply walks that tree recursively to fill Nodes.RootItems with
 * OutlineNode and IncludeNode items, dropping, hoisting or graying nodes along the way. Each
 * node's collapse state is read from and written to a per-file state in the shared
 * GlobalSymbolPersistence cache. Caret moves in the editor are mapped back to the deepest matching
 * node, and selecting a node drives navigation, auto-collapse, the scope bar and the details view.
 * A nested filter controller sets text and favorite visibility, and a settings adapter saves
 * options and then either renames or rebuilds.
 */
using MeldeTia.Tools;
using ZalmeZa;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using VisualGDB;
using VisualGDB.WPF;
using Dravidor.GUI.WPF.Basics;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using CppProjectEngine.CodeExplorer;
using CppProjectEngine.Settings;
using Dravidor.GUI.WPF.FilesAndLists;
using ZalmeZa.Editor.Coordinates;
using Dravidor.GUI.Portable.Converters;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// One instance follows a single source file at a time: SetSourceFile moves it between files,
	/// and Update rebuilds the whole node tree for the current one.
	/// </summary>
	class CodeExplorerOutlineView : NotifyPropertyChangedImpl, ICodeExplorerHost, ICodeExplorerView, IDisposable, ICodeExplorerOutlineView, IProjectReportController, IRefactorScriptRunner
	{
		/// <summary>
		/// The order matters: Nodes must exist before the filter controller that wraps it, and
		/// m_ViewSettings must exist before SetSourceFile and InitializeSettings, because both read
		/// ViewSettings.
		/// </summary>
		public CodeExplorerOutlineView(CppLanguageServiceObject thePlugin, ActiveSourceProvider sourceProvider, GlobalSymbolPersistence cache)
		{
			ThePlugin = thePlugin;
			this.Cache = cache;
			m_Nodes = new LinearTreePresenterWithEvents(this);
			m_FilterController = new CodeExplorerFilterController(Nodes, this, cache);
			m_ViewSettings = new OutlineViewSettingsAdapter(this);
			SetSourceFile(sourceProvider?.ActiveFile);
			InitializeSettings();
			cache.SymbolFlagsChanged += OnSymbolFlagsUpdated;
			m_Details = new CodeExplorerOutlineDetailsView(thePlugin, cache);
		}

		/// <summary>
		/// Ignores events from any other cache. IsFavorite reads its value from the cache on each
		/// access, so raising the change on every OutlineNode is enough for bindings to pick up the
		/// new flag.
		/// </summary>
		void OnSymbolFlagsUpdated(object sender, SymbolFlagsChangedArgs e)
		{
			if (sender != Cache)
				return;
			foreach (var node in Nodes.GetAllNodesRecursively().OfType<OutlineNode>())
				node.RaiseFavoriteChanged();
		}

		public IOutlineViewSettings ViewSettings { get { return m_ViewSettings; } }

		/// <summary>
		/// Set to false when the file content changes while automatic updates are off, marking the
		/// tree as stale; PreviewMouseDown turns it back on and rebuilds.
		/// </summary>
		public bool IsEnabled
		{
			get
			{
				return m_IsEnabled;
			}
			private set
			{
				m_IsEnabled = value;
				OnPropertyChanged(nameof(IsEnabled));
			}
		}

		/// <summary>
		/// While true, Update returns at once and the old tree stays in place; clearing it triggers
		/// an immediate rebuild. NavigateToDocument sets it, and SetSourceFile clears it again.
		/// </summary>
		public bool SuspendUpdates
		{
			get
			{
				return m_SuspendUpdates;
			}
			set
			{
				m_SuspendUpdates = value;
				OnPropertyChanged(nameof(SuspendUpdates));
				if (!value)
					Update();
			}
		}

		public bool HasNoSourceFile { get { return m_SourceFile == null; } }

		public ICodeExplorerOutlineScopeItem[] Scope
		{
			get
			{
				return m_Scope;
			}

			private set
			{
				m_Scope = value;
				OnPropertyChanged(nameof(Scope));
			}
		}

		/// <summary>
		/// Writes the name of each OutlineNode, one per line and indented one step per tree level;
		/// AppendTreeText only descends into OutlineNode children, so IncludeNode items and their
		/// subtrees are left out.
		/// </summary>
		public void CopyNodesToClipboard()
		{
			var formatter = new IndentedTextBuilder();
			foreach (var node in Nodes.RootItems.OfType<OutlineNode>())
				node.AppendTreeText(formatter);

			var txt = formatter.ToString();

			// Any exception from the clipboard call falls back to offering a save dialog, so the
			// text is not lost; cancelling the dialog writes nothing.
			try
			{
				System.Windows.Clipboard.SetText(txt);
			}
			catch
			{
				var dlg = new Microsoft.Win32.SaveFileDialog { Title = "Save selection", Filter = "Text files|*.txt" };
				if (dlg.ShowDialog() == true)
					System.IO.File.WriteAllText(dlg.FileName, txt);
			}
		}

		public CodeExplorerStatusMessage Status
		{
			get
			{
				return m_Status;
			}

			private set
			{
				m_Status = value;
				OnPropertyChanged(nameof(Status));
			}
		}

		public LinearTreePresenterWithEvents Nodes { get { return m_Nodes; } }

		/// <summary>
		/// Only reruns the visibility filter and the renaming, without rebuilding the tree;
		/// NodeMatcher reads m_ShowFavoritesOnly directly.
		/// </summary>
		public bool ShowFavoritesOnly
		{
			get
			{
				return m_ShowFavoritesOnly;
			}

			set
			{
				m_ShowFavoritesOnly = value;
				OnPropertyChanged(nameof(ShowFavoritesOnly));
				m_FilterController.Apply(false, true);
			}
		}

		public bool CanShowDetails { get { return true; } }

		public GridItem SelectedNode
		{
			get
			{
				return m_SelectedNode;
			}

			// While a rebuild or filter pass holds m_UpdateState, a selection coming from the
			// presenter is treated as programmatic: it scrolls into view instead of navigating the
			// editor.
			set { SetSelection(value, !m_UpdateState.IsActive()); }
		}

		/// <summary>
		/// The equality check runs before the value is remapped. The selection is then moved to the
		/// outermost collapsed ancestor, so it never rests inside a hidden subtree. A user single
		/// click may move the editor; a programmatic change only scrolls the item into view.
		/// Auto-collapse and the scope bar are refreshed in both cases.
		/// </summary>
		void SetSelection(GridItem value, bool reactToSingleClick)
		{
			if (m_SelectedNode == value)
				return;

			value = GetTopLevelSelection(value);
			m_SelectedNode = value;

			OnPropertyChanged(nameof(SelectedNode));
			if (value is IFileOutlineItem items)
			{
				if (reactToSingleClick)
				{
					try
					{
						// Navigation errors are swallowed so that a failed jump still leaves the
						// new selection in place.
						if (m_ViewSettings.SingleClickNavigation)
							items.GoTo(GoToType.SelectionUpdated);
					}
					catch { }
				}
				else
					RaiseRequestScrollItemIntoView(items);
			}
			UpdateCollapsedMethods();
			RefreshCurrentScope();
		}

		/// <summary>
		/// Collapses every function node in m_RootTableNode unless it lies on the chain from the
		/// selection up to the root. Nodes whose key is in m_ExpandedNodes (nodes the user toggled)
		/// are left alone. The method does nothing when the setting is off, so switching the
		/// setting off does not expand anything again.
		/// </summary>
		void UpdateCollapsedMethods()
		{
			if (!m_ViewSettings.AutoCollapseFunctions)
				return;
			if (m_RootTableNode == null)
				return;
			var itemsToKeepExpanded = new HashSet<OutlineNode>();
			for (var n = m_SelectedNode; n != null; n = n.Parent)
				if (n is OutlineNode treeNode)
					itemsToKeepExpanded.Add(treeNode);

			// m_AutoCollapseState is pushed so that SaveExpandState does not record these
			// automatic changes as user choices.
			using (Nodes.EnterBatchScope(0))
			using (m_AutoCollapseState.Push())
				foreach (var item in m_RootTableNode)
					if (TokenClassifier.IsFunction(item.TokenType) && !m_ExpandedNodes.Contains(item.FQN2))
						item.SetCollapsed(!itemsToKeepExpanded.Contains(item));
		}

		/// <summary>
		/// The collapse state is always saved to the per-file cache state. Only changes that
		/// auto-collapse did not make go into m_ExpandedNodes, which keeps auto-collapse from
		/// overriding them later.
		/// </summary>
		void SaveExpandState(string fqn, bool collapsed, bool isIncludeTreeNode)
		{
			m_ExpandedFQNSummary.SetFilterState(fqn, collapsed, isIncludeTreeNode);
			if (!m_AutoCollapseState.IsActive())
				m_ExpandedNodes.Add(fqn);
		}

		void RaiseRequestScrollItemIntoView(IFileOutlineItem node)
		{
			if (node != null)
				RequestScrollItemIntoView?.Invoke(this, new ItemEventArgs<IFileOutlineItem>(node));
		}

		/// <summary>
		/// Walks all ancestors and keeps the last collapsed one met, which is the outermost.
		/// Example: A(collapsed) &gt; B(collapsed) &gt; C: selecting C gives B first and then A, so
		/// A is returned.
		/// </summary>
		GridItem GetTopLevelSelection(GridItem value)
		{
			for (var p = value?.Parent; p != null; p = p.Parent)
			{
				if (p.IsCollapsed())
					value = p;
			}

			return value;
		}

		/// <summary>
		/// Builds the breadcrumb from the selection's ancestors, not the selection itself. They are
		/// collected innermost first and then reversed. isFirst is true only for the first ancestor
		/// that yields a scope, which is the innermost. After the reversal it sits last, and its
		/// ScopeSuffix is null, so "::" follows every entry except the last one.
		/// </summary>
		void RefreshCurrentScope()
		{
			try
			{
				var revScope = new List<ICodeExplorerOutlineScopeItem>();
				// The details view receives the token ID of the selection, or else of the nearest
				// ancestor whose ID is not uint.MaxValue; if neither has one, it stays
				// uint.MaxValue.
				var minIDWillReset = (m_SelectedNode as OutlineNode)?.GetInternalID() ?? uint.MaxValue;
				for (var p = m_SelectedNode?.Parent as OutlineNode; p != null; p = p.Parent as OutlineNode)
				{
					if (minIDWillReset == uint.MaxValue)
						minIDWillReset = p.GetInternalID();
					// MakeScope returns null for nodes without an FQN (non-token nodes), so those
					// are skipped and do not use up the isFirst slot.
					var scope = p.MakeScope(revScope.Count == 0);
					if (scope != null)
						revScope.Add(scope);
				}

				if (revScope.Count > 0)
				{
					revScope.Reverse();
					Scope = revScope.ToArray();
				}
				else
					Scope = null;

				m_Details.SetCursorPosition(minIDWillReset);
			}
			catch
			{
				Scope = null;
				m_Details.SetCursorPosition(uint.MaxValue);
			}
		}

		/// <summary>
		/// Returns the FQN of the selected node, or of the nearest ancestor with a non-empty FQN,
		/// so a selected block or branch resolves to the function or type around it. The setter
		/// ignores its value.
		/// </summary>
		public string SelectionFQN
		{
			get
			{
				for (var n = m_SelectedNode; n != null; n = n.Parent)
				{
					var fqn = (n as OutlineNode)?.FQN;
					if (!string.IsNullOrEmpty(fqn))
						return fqn;
				}

				return null;
			}

			set
			{ }
		}

		/// <summary>
		/// Returns null while details are hidden, so consumers see no details view at all.
		/// </summary>
		public ICodeExplorerDetailsView Details { get { return ShowDetails ? m_Details : null; } }

		public bool ShowDetails
		{
			get
			{
				return ThePlugin.Settings.CodeExplorer.ShowOutlineDetails;
			}
			// Details depends on this flag, so a change to it is raised for both properties.
			set
			{
				ThePlugin.Settings.CodeExplorer.ShowOutlineDetails = value;
				ThePlugin.Settings.Save();
				OnPropertyChanged(nameof(ShowDetails));
				OnPropertyChanged(nameof(Details));
				OnUpdateSettings();
			}
		}

		public IRefactorScriptRunner RefactorScriptRunner
		{
			// The view offers itself as a refactor script runner only when the host feature is
			// enabled.
			get { return ThePlugin.InnerHost.Features.EnableRefactorScript ? this : null; }
		}

		public IEnumerable<GridItem> AllSelectedNodes { get; set; }

		// The outline has no view presets: the list is empty and there is nothing to configure.
		public ICodeExplorerViewPreset[] Presets => new ICodeExplorerViewPreset[0];
		public ICodeExplorerViewPreset SelectedPreset { get; set; }
		public void ConfigurePresets() { }

		public ICodeExplorerFilterController Filter { get { return m_FilterController; } }

		public override string ToString()
		{
			return "Outline";
		}

		public void Dispose()
		{
		}

		void OnUpdateSettings()
		{
		}

		/// <summary>
		/// OnSourceChanged ignores content changes unless the state is Active, so becoming Active
		/// triggers a catch-up rebuild.
		/// </summary>
		public void OnStateChanged(CodeExplorerState state)
		{
			m_CodeExplorerState = state;
			if (m_CodeExplorerState == CodeExplorerState.Active)
				Update();
		}

		/// <summary>
		/// Passing the same file again does nothing. FQN2 keys only have meaning within one file,
		/// so the set of nodes the user toggled is cleared whenever the file changes.
		/// </summary>
		public void SetSourceFile(SourceFile file)
		{
			if (m_SourceFile == file)
				return;

			m_ExpandedNodes.Clear();

			if (m_SourceFile != null)
				m_SourceFile.Changed -= OnSourceChanged;
			m_SourceFile = file;
			if (m_SourceFile != null)
				m_SourceFile.Changed += OnSourceChanged;

			if (m_CodeExplorerState == CodeExplorerState.Active)
			{
				// Clearing with reactToSingleClick false makes sure the reset never navigates the
				// editor.
				SetSelection(null, false);
				Update();

				// If NavigateToDocument suspended updates, the call to Update above did nothing,
				// and the outline still shows the file it was showing before. Suspension ends,
				// with a rebuild, only once that remembered file becomes active again.
				if (SuspendUpdates)
				{
					if (file?.FilePath == m_SuspendUpdatesForState)
					{
						m_SuspendUpdatesForState = null;
						SuspendUpdates = false;
					}
				}
			}

			OnPropertyChanged(nameof(HasNoSourceFile));
		}

		/// <summary>
		/// Handles three kinds of events, then forwards every event to SourceChanged. A content
		/// change while the view is Active rebuilds the tree, or marks it stale if automatic
		/// updates are off. A caret move selects the matching node. Closing the current file
		/// detaches from it.
		/// </summary>
		private void OnSourceChanged(object sender, ParseEventArgs e)
		{
			if (e is ParseEventArgs.ContentChanged && m_CodeExplorerState == CodeExplorerState.Active)
			{
				if (ViewSettings.UpdateAutomatically)
					Update();
				else
					IsEnabled = false;
			}
			else if (e is ParseEventArgs.SelectionChanged args && ViewSettings.TrackSelection)
			{
				// m_FileIndex is the index the current tree was built from, so caret positions are
				// resolved against the same data as the nodes.
				var index = m_FileIndex;
				if (index != null && !SuspendUpdates)
				{
					var coords = args.Position;
					// TryFindEntity may adjust coords through the ref parameter; the adjusted
					// position is the one matched against nodes below.
					if (index.TryFindEntity(ref coords, SourceKind.Any))
					{
						var matchingNode = SelectedNode as OutlineNode;
						// Climbs from the current selection to the first ancestor whose visibility
						// scope contains the position and searches only below it. If no ancestor
						// contains it, the search starts from all roots.
						for (; matchingNode != null; matchingNode = matchingNode.Parent as OutlineNode)
							if (matchingNode.ContainsPosition(coords))
								break;
						IEnumerable<OutlineNode> lookInto = matchingNode != null ? new[] { matchingNode } : Nodes.RootItems.OfType<OutlineNode>();
						var leafNode = GetNodeAtCoordinates(lookInto, coords, true);
						// The selection is set with reactToSingleClick false, so following the
						// caret only scrolls the outline and never moves the editor back.
						if (leafNode != null)
							SetSelection(leafNode, false);
					}
				}
			}
			else if (e is ParseEventArgs.FileClosed && sender == m_SourceFile)
				SetSourceFile(null);
			SourceChanged?.Invoke(this, e);
		}

		public event EventHandler<ParseEventArgs> SourceChanged;

		OutlineNode GetNodeAtCoordinates(IEnumerable<OutlineNode> retrieveChildrenFrom, SourceCoordinates coords, bool allowSiblings)
		{
			OutlineNode closestContains = null, closestContainsLine = null;
			OutlineNode closestBefore = null, closestAfter = null;
			foreach (var node in retrieveChildrenFrom.EnsureNotNull())
			{
				var pos = node.GetSourceRange(SourcePositionKind.BlockOrDeclaration);
				if (pos.Contains(coords))
				{
					closestContains = node;
					break;
				}
				else if (coords.Line >= pos.Start.Line && coords.Line <= pos.End.Line)
					closestContainsLine = node;

				if (pos.End < coords)
					closestBefore = node;
				else if (pos.Start > coords && closestAfter == null)
					closestAfter = node;
			}

			var leaf = closestContains ?? closestContainsLine;
			if (leaf == null && allowSiblings)
				leaf = closestBefore ?? closestAfter;
			if (leaf == null)
				return null;

			return GetNodeAtCoordinates(leaf.Children?.OfType<OutlineNode>(), coords, false) ?? leaf;
		}

		/// <summary>
		/// Depth-first search in outline order for an include whose path ends in fileName. It stops
		/// as soon as it reaches stopAt, and reachedStop tells every outer level to stop too. Only
		/// includes that appear before the requesting directive can match.
		/// </summary>
		static IncludedFileLocationTreeNode FindIncludedFile(Collection<GridItem> children, OutlineNode stopAt, string fileName, ref bool reachedStop)
		{
			foreach (var item in children.OfType<GridItem>())
			{
				if (item == stopAt)
				{
					reachedStop = true;
					return null;
				}

				if (item is IIncludeTreeHolder holder)
				{
					var includedFile = holder.IncludeTreeNode;
					if (includedFile != null && !string.IsNullOrEmpty(includedFile.UniquePath) && System.IO.Path.GetFileName(includedFile.UniquePath) == fileName)
						return includedFile;
				}

				// Children are searched even when the item is an include holder whose name did not
				// match, so nested include trees are covered.
				var found = FindIncludedFile(item.Children, stopAt, fileName, ref reachedStop);
				if (found != null || reachedStop)
					return found;
			}

			return null;
		}

		/// <summary>
		/// Updates are suspended only if they are not already, so m_SuspendUpdatesForState keeps
		/// the first file that was shown even across chained navigations.
		/// </summary>
		void NavigateToDocument(string document, int line = 0)
		{
			if (string.IsNullOrEmpty(document))
				return;

			if (!SuspendUpdates)
			{
				m_SuspendUpdatesForState = m_SourceFile?.FilePath;
				SuspendUpdates = true;
			}

			// A line greater than zero is mapped through PositionFactory, which reads the target
			// document's text. If loading fails, targetLine stays -1, the same value passed when
			// no line is given.
			int targetLine = -1;
			if (line > 0)
			{
				try
				{
					targetLine = PositionFactory.Create(DocumentText.Load(document), line).Line;
				}
				catch { }
			}

			ThePlugin.GoTo(document, targetLine, -1);
		}

		/// <summary>
		/// Turns a command into a target list, a direction and an optional filter, then applies
		/// them in one pass. Every command value below ExpandAll is treated as a collapse.
		/// Above/Below commands take a separate path, and unknown commands return without
		/// scrolling.
		/// </summary>
		private void RunCommand(OutlineItemCommand command, GridItem targetNode, ISameNodeTypeMatcher matcher)
		{
			Collection<GridItem> destinationTable;
			bool includeRecursive = false;
			Predicate<GridItem> include = null;
			GridItem self = null;
			bool collapse = command < OutlineItemCommand.ExpandAll;

			switch (command)
			{
				case OutlineItemCommand.CollapseDirectChildren:
				case OutlineItemCommand.ExpandDirectChildren:
					destinationTable = targetNode.Children;
					break;
				case OutlineItemCommand.CollapseLevel:
				case OutlineItemCommand.ExpandLevel:
					// "Level" covers the siblings but not the target itself; the Siblings case
					// below includes the target.
					include = x => x != targetNode;
					destinationTable = targetNode.Parent?.Children ?? Nodes.RootItems;
					break;
				case OutlineItemCommand.CollapseSiblings:
				case OutlineItemCommand.ExpandSiblings:
					destinationTable = targetNode.Parent?.Children ?? Nodes.RootItems;
					break;
				case OutlineItemCommand.ToggleLevelCollapse:
					// Toggle flips the level based on the target's own state. If the target is
					// expanded, it and all of its siblings collapse.
					collapse = !targetNode.IsCollapsed();
					destinationTable = targetNode.Parent?.Children ?? Nodes.RootItems;
					break;
				case OutlineItemCommand.CollapseType:
				case OutlineItemCommand.ExpandType:
					// Only the root items are checked against the matcher here, because
					// includeRecursive stays false.
					destinationTable = Nodes.RootItems;
					include = x => x != targetNode && matcher.IsSameNodeType(x);
					break;
				case OutlineItemCommand.ExpandAll:
					destinationTable = Nodes.RootItems;
					includeRecursive = true;
					break;
				case OutlineItemCommand.ExpandRecursively:
					// The target itself is expanded through the parent argument, and then all of
					// its descendants are expanded.
					self = targetNode;
					destinationTable = targetNode.Children;
					includeRecursive = true;
					break;
				case OutlineItemCommand.CollapseAbove:
				case OutlineItemCommand.CollapseBelow:
				case OutlineItemCommand.ExpandAbove:
				case OutlineItemCommand.ExpandBelow:
					SetCollapsedAboveOrBelow(targetNode, collapse, command == OutlineItemCommand.CollapseAbove || command == OutlineItemCommand.ExpandAbove);
					RaiseRequestScrollItemIntoView(targetNode as IFileOutlineItem);
					return;
				default:
					return;
			}

			ChangeExpansionStatus(destinationTable, collapse, includeRecursive, include, self);
			RaiseRequestScrollItemIntoView(targetNode as IFileOutlineItem);
		}

		/// <summary>
		/// Changes the siblings before the node (above) or after it (below), but never the node
		/// itself, then does the same for each ancestor among its own siblings. Example: roots
		/// R1,R2,R3 with R2 having children a,b,c. CollapseAbove on b collapses a and then R1.
		/// </summary>
		void SetCollapsedAboveOrBelow(GridItem node, bool collapse, bool above)
		{
			var siblings = node.Parent?.Children ?? Nodes.RootItems;
			bool before = true;
			foreach (var sibling in siblings.OfType<GridItem>())
			{
				if (sibling == node)
					before = false;
				else if (before == above)
					sibling.SetCollapsed(collapse);
			}

			var parent = node.Parent;
			if (parent != null)
				SetCollapsedAboveOrBelow(parent, collapse, above);
		}

		/// <summary>
		/// Runs inside one batch scope of the presenter. The include predicate is checked at every
		/// depth, but the recursion still descends into children of items it excluded. parent is
		/// only set for the top call.
		/// </summary>
		void ChangeExpansionStatus(Collection<GridItem> table, bool collapse, bool includeRecursive, Predicate<GridItem> include, GridItem parent)
		{
			using (Nodes.EnterBatchScope(0))
			{
				if (parent != null)
					parent.SetCollapsed(collapse);
				foreach (GridItem child in table)
				{
					if (include == null || include(child))
						child.SetCollapsed(collapse);

					if (includeRecursive)
						ChangeExpansionStatus(child.Children, collapse, true, include, null);
				}
			}
		}

		/// <summary>
		/// Turns the display settings into name-format flags, then renames every existing node.
		/// HideScopes is also passed as the second option when scopes are hidden. RefreshName also
		/// recomputes the filter highlights, which is why the filter controller calls this method
		/// after filtering.
		/// </summary>
		void InitializeSettings()
		{
			NameFormatFlags flags = 0;

			if (!ViewSettings.ShowScopes)
				flags |= NameFormatFlags.HideScopes;
			if (!ViewSettings.ShowFunctionArgs)
				flags |= NameFormatFlags.HideFunctionArgs;
			if (!ViewSettings.ShowTemplateArgs)
				flags |= NameFormatFlags.HideTemplateArgs;

			m_FieldFlags = new SemanticFormatOptions(flags, !ViewSettings.ShowScopes, ViewSettings.ShowTags);
			foreach (var node in Nodes.GetAllNodesRecursively().OfType<OutlineNode>())
				node.RefreshName();
		}

		public event EventHandler<ItemEventArgs<IFileOutlineItem>> RequestScrollItemIntoView;

		/// <summary>
		/// Rebuilds the whole tree from scratch. m_UpdateState is held throughout so that selection
		/// changes made by the presenter do not navigate. m_UpdateVersion stamps each new node
		/// through internalId.
		/// </summary>
		void Update()
		{
			if (SuspendUpdates)
				return;

			using (m_UpdateState.Push())
			using (Nodes.EnterBatchScope(0))
			{
				try
				{
					m_UpdateVersion++;
					// The per-file collapse state must be loaded before Apply runs, because the
					// OutlineNode and IncludeNode constructors read their initial collapse state
					// from it.
					m_ExpandedFQNSummary = Cache.GetOrCreateFileState(m_SourceFile?.FilePath, default(CodeArtifactType));

					// A null set means "no kind filter"; otherwise Apply drops token nodes whose
					// kind is not among the selected categories.
					if (m_FilterController.categories.IsEmpty())
						m_HashFavorites = null;
					else
						m_HashFavorites = m_FilterController.categories.SelectedKinds.ToHashSet(null);

					// Clearing the status first makes an earlier error message disappear once a
					// rebuild succeeds.
					Status = null;
					Nodes.RootItems.Clear();

					var index = m_SourceFile?.Index;
					m_FileIndex = index;
					m_Details.SetSourceFile(m_SourceFile);

					OutlineQueryFlags queryFlags = 0;
					// Any of the three block options requests block nodes; Apply then decides per
					// block which of them to show.
					if (ViewSettings.ShowBlocksInsideFunctions || ViewSettings.ShowBlocksOutsideFunctions || ViewSettings.ShowOtherBlockLikeEntities)
						queryFlags |= OutlineQueryFlags.Blocks;
					if (ViewSettings.ShowIncludeDirectives)
						queryFlags |= OutlineQueryFlags.IncludeDirectives;
					if (ViewSettings.ShowPreprocessorMacros)
						queryFlags |= OutlineQueryFlags.PreprocessorMacros;
					if (ViewSettings.ShowIncludeTree)
						queryFlags |= OutlineQueryFlags.IncludeTree;
					if (ViewSettings.GroupNearbyMethods)
						queryFlags |= OutlineQueryFlags.ScopeLayout;

					// With no source file, or a file without an index, nothing is queried and the
					// tree stays empty.
					var filtered = index?.BuildSemanticTree(queryFlags);
					List<OutlineNode> allVisibleNodeList = new List<OutlineNode>();
					if (filtered != null)
						Apply(allVisibleNodeList, Nodes.RootItems, index, filtered.Nodes, this.ThePlugin.Settings.CodeExplorer, ref m_SelectedNode, null, OutlineNodeFlags.None);
					// m_RootTableNode receives only the token nodes marked visible in Apply;
					// auto-collapse works on this list.
					m_RootTableNode = allVisibleNodeList.ToArray();
					// shouldUpdateConfiguration is false here, because freshly built nodes already
					// took their names from m_FieldFlags.
					m_FilterController.Apply(false, false);
				}
				catch (Exception ex)
				{
					Status = new CodeExplorerStatusMessage(ex);
				}
			}
		}

		/// <summary>
		/// Recursively converts parsed nodes into grid items under parentList. parentFlags travel
		/// downward: InsideFunction and InsideVariable decide block visibility, and Flagged grays
		/// out a node and all of its descendants. Nodes marked ignoreNode are not shown, but their
		/// children are moved up into parentList. A plain `continue` drops a node together with its
		/// whole subtree.
		/// </summary>
		private void Apply(List<OutlineNode> allVisibleNodes, Collection<GridItem> parentList, FileIndex index, IEnumerable<SemanticNode> parsedArray, CppLanguageServiceSettings.CodeExplorerSettings curSettings, ref GridItem lastSelectedNode, string parentFQN = null, OutlineNodeFlags parentFlags = OutlineNodeFlags.None)
		{
			// Tracks the hints already used among the siblings handled by this call, so that each
			// sibling gets a distinct key.
			HashSet<string> documents = new HashSet<string>();

			foreach (var parsedItem in parsedArray)
			{
				var item = parsedItem;
				var nodeFlags = parentFlags;
				bool addToVisibleList = false;

				var token = item as SemanticTree.TokenNode;
				if (token != null)
				{
					if (!curSettings.ShowOutlineVariables && token.Token.GetCategory() == SymbolCategory.Variable)
						continue;

					// A variable with exactly one child is shown as that child, and the checks
					// below then apply to the child's type.
					if (token.Token.GetKind() == TokenKind.Variable && token.Children.Count == 1)
						item = token.Children[0];
				}

				bool ignoreNode = false;
				bool includeChildren = true;
				var blockNode = item as SemanticTree.BlockNode;
				if (blockNode != null)
				{
					// A namespace block is dropped together with everything inside it.
					if (blockNode.Block is BlockInfo.Namespace)
						continue;

					if (blockNode.Block is BlockInfo.Macro)
					{
						includeChildren = false;
						if (!curSettings.ShowPreprocessorMacrosInOutline)
							continue;
					}
					else if (blockNode.Block is BlockInfo.Code codeBlock)
					{
						// Code blocks are hidden but their contents moved up when the setting for
						// their context is off, when only blocks with statements are wanted and
						// this one has none, or when the block sits inside a variable and variable
						// blocks are turned off.
						if ((parentFlags & OutlineNodeFlags.InsideFunction) != 0)
							ignoreNode = !curSettings.ShowFunctionBlocksInOutline;
						else
							ignoreNode = !curSettings.ShowNonFunctionBlocksInOutline;

						if (curSettings.ShowOnlyBlocksWithStatements && codeBlock.Statements == null)
							ignoreNode = true;

						if ((parentFlags & OutlineNodeFlags.InsideVariable) != 0 && !curSettings.ShowVariableBlocksInOutline)
							ignoreNode = true;
					}
					else if (!curSettings.ShowOtherBlockLikeEntities)
						ignoreNode = true;

					var branch = blockNode.Block as BlockInfo.ConditionalBranch;
					// Inactive conditional branches are flagged, and the flag also grays out
					// everything nested in them.
					if (branch != null && branch.IsInactive)
						nodeFlags |= OutlineNodeFlags.Flagged;
				}
				else
				{
					var token2 = item as SemanticTree.TokenNode;
					if (token2 != null)
					{
						// When variables are hidden, every token inside a function is dropped,
						// except tokens for which IsDocumentOnlySymbol is true.
						if (!curSettings.ShowOutlineVariables && !token2.IsDocumentOnlySymbol() && (parentFlags & OutlineNodeFlags.InsideFunction) != 0)
							continue;

						if (TokenClassifier.IsFunction(token2.Token.GetKind()))
							nodeFlags |= OutlineNodeFlags.InsideFunction;
						if (TokenClassifier.IsVariable(token2.Token.GetKind()))
							nodeFlags |= OutlineNodeFlags.InsideVariable;

						// Only an existing favorites set can exclude a kind; when m_HashFavorites
						// is null the comparison is never false.
						if (m_HashFavorites?.Contains(token2.Token.GetKind()) == false)
							continue;

						addToVisibleList = true;
					}
					else if (item is SemanticTree.MacroNode)
					{
						includeChildren = false;
						if (!curSettings.ShowPreprocessorMacrosInOutline)
							continue;
					}
				}

				if (ignoreNode)
					Apply(allVisibleNodes, parentList, index, item.Children, curSettings, ref lastSelectedNode, parentFQN, parentFlags);
				else
				{
					// Duplicate hints among siblings get a numeric suffix: three siblings with
					// hint "foo" become "foo", "foo.2" and "foo.3".
					var hintFQN = item.GetHintFQN() ?? "?";
					var realHint = hintFQN;
					for (int i = 2; i < 999; i++)
					{
						if (!documents.Contains(realHint))
						{
							documents.Add(realHint);
							break;
						}
						else
							realHint = hintFQN + "." + i.ToString();
					}

					SemanticTreeNode containerNode;
					var incNode = item as SemanticTree.IncludeDirectiveNode;
					// A loaded directive with a resolved file becomes an IncludeNode that builds
					// its own nested include children; every other node becomes an OutlineNode.
					if (incNode != null && incNode.Directive.IsLoaded() && incNode.Directive.IncludedFile != null)
						containerNode = new IncludeNode(this, incNode.Directive.IncludedFile);
					else
					{
						// The node's key is parentFQN + realHint, and children receive only
						// realHint + "/". So the key holds at most the immediate parent's hint: A
						// > B > C gives "A", "A/B" and then "B/C".
						var node = new OutlineNode(this, m_SourceFile, index, item, parentFQN + realHint, (nodeFlags & OutlineNodeFlags.Flagged) != 0);
						if (addToVisibleList)
							allVisibleNodes.Add(node);
						containerNode = node;
					}

					// The included files of a directive not shown as an IncludeNode hang under its
					// node; an IncludeNode already added them in its own constructor.
					if (incNode != null && !incNode.Directive.IsLoaded() && incNode.Directive.IncludedFile != null)
						foreach (var ch in incNode.Directive.IncludedFile.IncludedFiles)
							containerNode.Children.Add(new IncludeNode(this, ch));

					if (includeChildren)
						Apply(allVisibleNodes, containerNode.Children, index, item.Children, curSettings, ref lastSelectedNode, realHint + "/", nodeFlags);

					var candidate = containerNode as OutlineNode;
					if (candidate != null)
					{
						// The FQN of each new OutlineNode is compared with the FQN of the node
						// currently held in lastSelectedNode; when they are equal, the new node is
						// stored there.
						if (candidate.FQN == (lastSelectedNode as OutlineNode)?.FQN)
							lastSelectedNode = containerNode;
					}

					parentList.Add(containerNode);
				}
			}
		}

		/// <summary>
		/// A click on a stale outline re-enables it and rebuilds it from the current file content.
		/// </summary>
		public void PreviewMouseDown()
		{
			if (!IsEnabled)
			{
				IsEnabled = true;
				Update();
			}
		}

		/// <summary>
		/// Collects the full symbol names of the selected OutlineNodes that have tokens. If there
		/// are none, it throws with a message about the missing file or the missing selection,
		/// which callers can show.
		/// </summary>
		public void RunRefactorScript()
		{
			string[] fqns = AllSelectedNodes.EnsureNotNull().OfType<OutlineNode>().Select(n => n.Token?.Scope.Symbol.FullName).WhereNotNullArray();
			if (DataExtensions.IsNullOrEmpty(fqns))
			{
				if (HasNoSourceFile)
					throw new Exception("Please open a source file first");
				throw new Exception("Please select one or more items first");
			}

			var targets = m_SourceFile.GetManipulationTargets(fqns);
			RefactorScriptWindow.Run(ThePlugin.InnerService, new RefactorScriptContext(m_SourceFile, targets));
		}

		readonly CppLanguageServiceObject ThePlugin;
		readonly GlobalSymbolPersistence Cache;
		readonly CodeExplorerOutlineDetailsView m_Details;
		readonly CodeExplorerFilterController m_FilterController;
		readonly IOutlineViewSettings m_ViewSettings;
		/// <summary>
		/// Path of the file the outline was showing when NavigateToDocument suspended updates;
		/// reaching it again lifts the suspension.
		/// </summary>
		string m_SuspendUpdatesForState;
		bool m_SuspendUpdates;
		ICodeExplorerOutlineScopeItem[] m_Scope;
		CodeExplorerStatusMessage m_Status;
		readonly LinearTreePresenterWithEvents m_Nodes;
		bool m_ShowFavoritesOnly;
		GridItem m_SelectedNode;
		CodeExplorerState m_CodeExplorerState;
		SourceFile m_SourceFile;
		/// <summary>
		/// Visible token nodes from the last rebuild, scanned by UpdateCollapsedMethods.
		/// </summary>
		OutlineNode[] m_RootTableNode;
		SemanticFormatOptions m_FieldFlags;
		/// <summary>
		/// Incremented on each rebuild and copied into every node created during it.
		/// </summary>
		int m_UpdateVersion;
		/// <summary>
		/// Index of the file as of the last rebuild, used to resolve caret positions.
		/// </summary>
		FileIndex m_FileIndex;
		/// <summary>
		/// Per-file collapse state from the cache, keyed by node FQN2 or include file name.
		/// </summary>
		GlobalSymbolPersistence.FileFilterState m_ExpandedFQNSummary;
		/// <summary>
		/// Selected kind categories, or null when none are selected.
		/// </summary>
		HashSet<TokenKind> m_HashFavorites;
		bool m_IsEnabled = true;
		/// <summary>
		/// Active while auto-collapse changes nodes, so those changes are not recorded as user
		/// toggles.
		/// </summary>
		NestedActionGuard m_AutoCollapseState = new NestedActionGuard();
		/// <summary>
		/// FQN2 keys of nodes the user expanded or collapsed in the current file; auto-collapse
		/// leaves them alone.
		/// </summary>
		HashSet<string> m_ExpandedNodes = new HashSet<string>();
		/// <summary>
		/// Active during rebuilds and filter passes; the SelectedNode setter checks it to tell
		/// programmatic selections from user ones.
		/// </summary>
		NestedActionGuard m_UpdateState = new NestedActionGuard();

		/// <summary>
		/// Combines the base text filter with kind categories from the cache's local filter set. A
		/// change of categories rebuilds the tree, because kinds are filtered in Apply. Text
		/// changes only reapply visibility.
		/// </summary>
		class CodeExplorerFilterController : AdvancedFilterControllerBase, ICodeExplorerFilterController
		{
			readonly LinearTreePresenterWithEvents m_Nodes;
			public readonly KindFilterCollection categories;
			readonly CodeExplorerOutlineView View;

			public ICodeExplorerFilterCollection DropDownCategories => categories;

			public CodeExplorerFilterController(LinearTreePresenterWithEvents nodes, CodeExplorerOutlineView parent, GlobalSymbolPersistence cache) : base(cache.SuggestionManager)
			{
				m_Nodes = nodes;
				categories = new KindFilterCollection(cache.LocalFilterSet, true);
				View = parent;
				categories.OptionsChanged += OnOptionsChanged;
			}

			/// <summary>
			/// Runs NodeMatcher over the presenter's nodes while m_UpdateState is held, so
			/// visibility changes cannot trigger navigation. When applyToSelected is true (Enter),
			/// the first match is selected as if clicked, so it may navigate. Any error is
			/// swallowed.
			/// </summary>
			public void Apply(bool applyToSelected = false, bool shouldUpdateConfiguration = true)
			{
				try
				{
					var finder = new NodeMatcher(this);
					using (View.m_UpdateState.Push())
						m_Nodes.ApplyVisibility(finder.Matches, applyToSelected);
					if (applyToSelected && finder.matchedNodes.Count > 0)
						View.SetSelection(finder.matchedNodes[0], true);

					// Renaming afterwards refreshes the highlighted parts of names for the new
					// filter text.
					if (shouldUpdateConfiguration)
						View.InitializeSettings();
				}
				catch { }
			}

			public override void OnEnterPressed()
			{
				Apply(true, true);
			}

			protected override void ApplyFilter()
			{
				base.ApplyFilter();
				Apply(false, true);
			}

			void OnOptionsChanged(object sender, EventArgs e)
			{
				View.Update();
			}

			class NodeMatcher
			{
				CodeExplorerFilterController m_Owner;
				public List<GridItem> matchedNodes = new List<GridItem>();

				public NodeMatcher(CodeExplorerFilterController owner)
				{
					m_Owner = owner;
				}

				/// <summary>
				/// With favorites-only on, OutlineNodes not marked favorite are hidden, while
				/// IncludeNodes pass. Without a parsed filter everything else is visible and
				/// nothing is recorded. Otherwise SearchText (null counts as "") decides, and each
				/// match is recorded in visit order.
				/// </summary>
				public OutlineItem.VisibilityState Matches(GridItem item)
				{
					if (m_Owner.View.m_ShowFavoritesOnly)
					{
						if ((item as OutlineNode)?.IsFavorite == false)
							return OutlineItem.VisibilityState.Hidden;
					}

					var filter = m_Owner.ParsedFilter;
					if (filter == null)
						return OutlineItem.VisibilityState.Visible;

					string text = item.SearchText ?? "";
					if (filter.MatchesString(text))
					{
						matchedNodes.Add(item);
						return OutlineItem.VisibilityState.Visible;
					}

					return OutlineItem.VisibilityState.Hidden;
				}
			}
		}

		/// <summary>
		/// Tooltip showing the source lines of a node's entity. The text is built on first access
		/// and cached, because BuildMessage never returns null.
		/// </summary>
		class NodeTooltipProvider : IDynamicTooltip
		{
			CodeExplorerOutlineView m_View;
			SourceFile m_SourceFile;
			SemanticNode m_Node;
			string m_cache;

			public NodeTooltipProvider(CodeExplorerOutlineView view, SourceFile sourceFile, SemanticNode node)
			{
				m_View = view;
				m_SourceFile = sourceFile;
				m_Node = node;
			}

			public string Text
			{
				get
				{
					if (m_cache == null)
						m_cache = BuildMessage();
					return m_cache;
				}
			}

			private string BuildMessage()
			{
				try
				{
					var summary = m_SourceFile.GetText();
					var entPos = m_Node.GetRange(SourcePositionKind.Entity);
					List<string> rangeLines = null;
					foreach (var s in summary.GetLines())
					{
						if (s.Number == entPos.Start.Line)
							rangeLines = new List<string>();
						if (rangeLines != null)
						{
							rangeLines.Add(s.Text);
							if (s.Number == entPos.End.Line)
								break;
							if (rangeLines.Count >= m_View.ThePlugin.Settings.CodeExplorer.MaxTooltipLines)
							{
								rangeLines.Add("...");
								break;
							}
						}
					}
					return string.Join("\r\n", rangeLines.ToArray());
				}
				catch
				{
					return "???";
				}
			}
		}

		/// <summary>
		/// Grid item for one parsed semantic node. FQN2 is the per-file collapse-state key built in
		/// Apply. FQN is the symbol's full name and is null for non-token nodes.
		/// </summary>
		private class OutlineNode : SemanticTreeNode, ILanguageEntityItem, IFileOutlineItem, INavigableItem, IScopeProvider, ISameNodeTypeMatcher, IIncludeTreeHolder
		{
			private FileIndex m_Index;
			private CodeExplorerOutlineView parent;
			private SemanticNode m_Info;
			private readonly IDynamicTooltip m_Tooltip;
			public readonly int internalId;
			public readonly string FQN2;
			private readonly bool m_HasIncludeTree;
			private SourceFile m_SourceFile;
			private readonly bool isGrayedOut;
			private OutlineNodeScope m_ScopeItem;

			public IDynamicTooltip Tooltip => m_Tooltip;

			public override bool IsFavorite
			{
				// Favorite state lives in the shared cache under the symbol's FQN, so it applies
				// to every node with that name; changes come back through OnSymbolFlagsUpdated.
				get => (parent.Cache.GetFlags(this.FQN) & GlobalSymbolFlags.IsFavorite) != 0;

				set
				{
					parent.Cache.UpdateFlags(this.FQN, GlobalSymbolFlags.IsFavorite, value, this);
				}
			}

			public void RaiseFavoriteChanged()
			{
				OnPropertyChanged(nameof(IsFavorite));
			}

			/// <summary>
			/// Token nodes take their icon from the token kind; other node types and block kinds
			/// map to fixed icons. Unknown block kinds fall back to CodeBlock, and everything else
			/// gets None.
			/// </summary>
			private static GlobalSymbolIcon GetIconType(SemanticNode info)
			{
				var token = info as SemanticTree.TokenNode;
				if (token != null)
					return IconProvider.GetIcon(token.Token.GetKind());
				else if (info is SemanticTree.IncludeDirectiveNode)
					return GlobalSymbolIcon.Include;
				else if (info is SemanticTree.ConditionalNode)
					return GlobalSymbolIcon.ConditionalPreprocessorBlock;
				else if (info is SemanticTree.MacroNode)
					return GlobalSymbolIcon.PreprocessorMacro;

				var block = info as SemanticTree.BlockNode;
				if (block != null)
				{
					if (block.Block is BlockInfo.Conditional)
						return GlobalSymbolIcon.ConditionalBlock;
					else if (block.Block is BlockInfo.Code)
						return GlobalSymbolIcon.CodeBlock;
					else if (block.Block is BlockInfo.Namespace)
						return GlobalSymbolIcon.Namespace;
					else if (block.Block is BlockInfo.ConditionalBranch)
						return GlobalSymbolIcon.ConditionalBranch;
					else if (block.Block is BlockInfo.Region)
						return GlobalSymbolIcon.Region;
					else if (block.Block is BlockInfo.ConditionalGroup)
						return GlobalSymbolIcon.ConditionalBlock;
					else if (block.Block is BlockInfo.Macro)
						return GlobalSymbolIcon.PreprocessorMacro;
					else if (block.Block is BlockInfo.Class)
						return GlobalSymbolIcon.Type;
					else
						return GlobalSymbolIcon.CodeBlock;
				}
				else
					return GlobalSymbolIcon.None;
			}

			public bool IsGrayedOut
			{
				get { return isGrayedOut; }
			}

			/// <summary>
			/// The name uses the view's current format flags. The initial collapse state is read
			/// from the per-file state loaded by Update, keyed by sourceFQN, and include directives
			/// with a resolved file are flagged as include-tree nodes.
			/// </summary>
			public OutlineNode(CodeExplorerOutlineView parent, SourceFile sourceFile, FileIndex index, SemanticNode info, string sourceFQN, bool grayedOut) :
				base(info.BuildName(parent.m_FieldFlags), GetIconType(info), info is SemanticTree.TokenNode)
			{
				isGrayedOut = grayedOut;
				m_Tooltip = new NodeTooltipProvider(parent, sourceFile, info);
				this.m_SourceFile = sourceFile;
				var include = info as SemanticTree.IncludeDirectiveNode;
				m_HasIncludeTree = include != null && include.Directive.IncludedFile != null;
				this.m_Index = index;
				this.parent = parent;
				this.m_Info = info;
				this.internalId = parent.m_UpdateVersion;
				this.FQN2 = sourceFQN;
				SetCollapsed(parent.m_ExpandedFQNSummary.GetFilterState(this.FQN2, m_HasIncludeTree));
			}

			/// <summary>
			/// Every collapse or expand is written back to the view so it survives rebuilds and is
			/// kept out of auto-collapse.
			/// </summary>
			protected override void OnCollapsedOrExpanded(bool isCollapsed)
			{
				base.OnCollapsedOrExpanded(isCollapsed);
				parent.SaveExpandState(this.FQN2, isCollapsed, this.m_HasIncludeTree);
			}

			/// <summary>
			/// Reuses the cached scope item unless the isFirst position has changed, because
			/// ScopeSuffix depends on it.
			/// </summary>
			public ICodeExplorerOutlineScopeItem MakeScope(bool isFirst)
			{
				if (m_ScopeItem?.IsFirst != isFirst)
					m_ScopeItem = MakeScope_Internal(isFirst);
				return m_ScopeItem;
			}

			OutlineNodeScope MakeScope_Internal(bool isFirst)
			{
				if (FQN == null)
					return null;

				// Scope bar names always hide scopes and arguments, whatever the outline's display
				// settings are.
				return new OutlineNodeScope(this, m_Info.BuildName(new SemanticFormatOptions(NameFormatFlags.HideScopes | NameFormatFlags.HideFunctionArgs | NameFormatFlags.HideTemplateArgs, false, false)), isFirst);
			}

			public CppQualifiedToken Token
			{
				get
				{
					return (m_Info as SemanticTree.TokenNode)?.Token;
				}
			}

			public string FQN
			{
				get
				{
					var token = Token;
					if (token == null)
						return null;
					var scope = token.Scope;
					if (scope == null)
						return null;
					return scope.Symbol.FullName;
				}
			}

			public TokenKind TokenType
			{
				get
				{
					// The kind comes from the token's scope; non-token nodes report
					// TokenKind.None.
					return Token?.Scope.GetKind() ?? TokenKind.None;
				}
			}

			public IncludedFileLocationTreeNode IncludeTreeNode => (m_Info as SemanticTree.IncludeDirectiveNode)?.Directive?.IncludedFile;

			/// <summary>
			/// Non-token nodes return uint.MaxValue, which RefreshCurrentScope treats as "no ID".
			/// </summary>
			public uint GetInternalID()
			{
				return Token?.GetInternalID() ?? uint.MaxValue;
			}

			public void GoTo(GoToType gotoType)
			{
				// Jumps to the definition target that the index resolves for the entity's start,
				// not to the start itself.
				m_SourceFile?.GoTo(m_Index.GetJumpTarget(m_Info.GetRange(SourcePositionKind.Entity).Start, SourceKind.Definition));
			}

			public void RefreshName()
			{
				var name = m_Info.BuildName(parent.m_FieldFlags);
				// Recomputes both the name and the match highlights for the current filter text.
				UpdateName(name, parent.m_FilterController.ComputeHighlights(name, GalleRio.IntelliSense.HighlightBrushType.Normal));
			}

			public SourceRange GetSourceRange(SourcePositionKind kind)
			{
				return m_Info.GetRange(kind);
			}

			public bool ContainsPosition(SourceCoordinates outsideCoordinates)
			{
				// Uses the node's full visibility scope, not the block-or-declaration range that
				// GetNodeAtCoordinates tests.
				return m_Info.GetFullVisibilityScope().Contains(outsideCoordinates);
			}

			/// <summary>
			/// OpenIncludedFile opens a directive's resolved file. If it is unresolved, the name is
			/// stripped of &lt;, &gt;, quotes and any directory (e.g. "sys/foo.h" becomes foo.h)
			/// and looked up among the includes shown before this node, which requires the include
			/// tree. Other commands go to the view with this node as both target and matcher.
			/// </summary>
			public void RunCommand(OutlineItemCommand cmd)
			{
				if (cmd == OutlineItemCommand.OpenIncludedFile)
				{
					var inc = (m_Info as SemanticTree.IncludeDirectiveNode)?.Directive;
					if (inc == null)
						throw new Exception("This command is only supported for include directives");

					var includedFile = inc.IncludedFile;
					if (includedFile == null)
					{
						if (!parent.ViewSettings.ShowIncludeTree)
							throw new Exception("Please enable loading of included file trees to navigate include directives");
						var quote = System.IO.Path.GetFileName(inc.FileName.Trim(new char[] { '<', '>', '"' }));
						bool reachedStop = false;
						includedFile = FindIncludedFile(parent.Nodes.RootItems, this, quote, ref reachedStop) ?? throw new Exception(quote + " was not included while parsing this file");
					}

					parent.NavigateToDocument(includedFile.UniquePath, 0);
					return;
				}
				else
					parent.RunCommand(cmd, this, this);
			}

			/// <summary>
			/// Nodes count as the same type when they are OutlineNodes with the same icon, e.g. all
			/// Type nodes.
			/// </summary>
			public bool IsSameNodeType(GridItem n)
			{
				var node = n as OutlineNode;
				if (node != null && node.Icon == Icon)
					return true;
				return false;
			}

			protected void AppendNodeName(IndentedTextBuilder fmt)
			{
				fmt.WriteLine(Name);
			}

			/// <summary>
			/// Writes this node's name, then its OutlineNode children indented one level deeper.
			/// </summary>
			public void AppendTreeText(IndentedTextBuilder fmt)
			{
				AppendNodeName(fmt);
				if (this.Children.Count > 0)
				{
					using (fmt.Indent())
						foreach (var child in Children.OfType<OutlineNode>())
							child.AppendTreeText(fmt);
				}
			}

			class OutlineNodeScope : ICodeExplorerOutlineScopeItem
			{
				OutlineNode m_Owner;
				public readonly bool IsFirst;
				private readonly string _ScopeText;

				public OutlineNodeScope(OutlineNode owner, string scopeText, bool isFirst)
				{
					m_Owner = owner;
					IsFirst = isFirst;
					_ScopeText = scopeText;
				}

				public string ScopeText => _ScopeText;

				public string ScopeSuffix => IsFirst ? null : "::";

				public GlobalSymbolIcon Icon => m_Owner.Icon;

				/// <summary>
				/// Clicking a breadcrumb entry selects its node without navigating; it only scrolls
				/// the node into view.
				/// </summary>
				public void HandleClick()
				{
					m_Owner.parent.SetSelection(m_Owner, false);
				}
			}
		}

		class StaticTooltip : IDynamicTooltip
		{
			private readonly string _text;

			public StaticTooltip(string text)
			{
				_text = text;
			}

			public string Text => _text;
		}

		/// <summary>
		/// Grid item for one file in the include tree. Its constructor creates children for the
		/// files it includes, recursively. The collapse state is keyed by file name alone, so
		/// includes with the same name share it.
		/// </summary>
		private class IncludeNode : SemanticTreeNode, IFileOutlineItem, INavigableItem, ISameNodeTypeMatcher, IIncludeTreeHolder
		{
			private CodeExplorerOutlineView m_Parent;
			private readonly IncludedFileLocationTreeNode m_Node;

			public IncludedFileLocationTreeNode IncludeTreeNode => m_Node;

			public string DisplayPath => System.IO.Path.GetFileName(IncludeTreeNode.UniquePath);

			public bool IsGrayedOut => false;

			/// <summary>
			/// A new tooltip is created on each access, showing the full unique path.
			/// </summary>
			public IDynamicTooltip Tooltip => new StaticTooltip(IncludeTreeNode.UniquePath);

			public IncludeNode(CodeExplorerOutlineView view, IncludedFileLocationTreeNode node) : base(System.IO.Path.GetFileName(node.UniquePath), GlobalSymbolIcon.File, false)
			{
				m_Parent = view;
				m_Node = node;
				SetCollapsed(view.m_ExpandedFQNSummary.GetFilterState(DisplayPath, true));

				foreach (var ch in node.IncludedFiles)
					Children.Add(new IncludeNode(view, ch));
			}

			protected override void OnCollapsedOrExpanded(bool isCollapsed)
			{
				base.OnCollapsedOrExpanded(isCollapsed);
				m_Parent.m_ExpandedFQNSummary.SetFilterState(DisplayPath, isCollapsed, true);
			}

			/// <summary>
			/// Goes to the line in the including file where this include appears, not to the
			/// included file itself.
			/// </summary>
			public void GoTo(GoToType gotoType)
			{
				var fileName = IncludeTreeNode?.ReferencingFile;
				if (fileName != null)
					m_Parent.NavigateToDocument(fileName, IncludeTreeNode.ReferencingLine);
			}

			public void RunCommand(OutlineItemCommand cmd)
			{
				if (cmd == OutlineItemCommand.OpenIncludedFile)
				{
					// Opens the included file itself; an unresolved path throws with a message
					// instead.
					m_Parent.NavigateToDocument(IncludeTreeNode.UniquePath ?? throw new Exception("Include location was not resolved"), 0);
					return;
				}

				m_Parent.RunCommand(cmd, this, this);
			}

			/// <summary>
			/// Every IncludeNode counts as the same type, so type commands affect all include
			/// items.
			/// </summary>
			public bool IsSameNodeType(GridItem n)
			{
				if (n is IncludeNode)
					return true;

				return false;
			}
		}

		/// <summary>
		/// Maps each option to a persisted CodeExplorer setting and saves on every set. Setters for
		/// name formatting only rename nodes, setters that change the tree's shape rebuild it, and
		/// the remaining setters only notify. Several of these settings are also read directly by
		/// Apply through curSettings.
		/// </summary>
		class OutlineViewSettingsAdapter : NotifyPropertyChangedImpl, IOutlineViewSettings
		{
			CodeExplorerOutlineView m_Parent;
			CppLanguageServiceObject ThePlugin;

			public OutlineViewSettingsAdapter(CodeExplorerOutlineView parent)
			{
				m_Parent = parent;
				ThePlugin = parent.ThePlugin;
			}

			public bool ShowScopes
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.ShowOutlineScopes;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.ShowOutlineScopes = value;
					ThePlugin.Settings.Save();
					m_Parent.InitializeSettings();
					OnPropertyChanged(nameof(ShowScopes));
				}
			}

			public bool ShowScopeBar
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.ShowOutlineScopeBar;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.ShowOutlineScopeBar = value;
					ThePlugin.Settings.Save();
					m_Parent.InitializeSettings();
					OnPropertyChanged(nameof(ShowScopeBar));
					// The breadcrumb is refreshed right away so the bar reflects the change
					// without waiting for a new selection.
					m_Parent.RefreshCurrentScope();
				}
			}

			public bool ShowTemplateArgs
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.ShowOutlineTemplateArgs;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.ShowOutlineTemplateArgs = value;
					ThePlugin.Settings.Save();
					m_Parent.InitializeSettings();
					OnPropertyChanged(nameof(ShowTemplateArgs));
				}
			}

			public bool ShowFunctionArgs
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.ShowOutlineFunctionArgs;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.ShowOutlineFunctionArgs = value;
					ThePlugin.Settings.Save();
					m_Parent.InitializeSettings();
					OnPropertyChanged(nameof(ShowFunctionArgs));
				}
			}

			public bool ShowTags
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.ShowOutlineTags;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.ShowOutlineTags = value;
					ThePlugin.Settings.Save();
					m_Parent.InitializeSettings();
					OnPropertyChanged(nameof(ShowTags));
				}
			}

			public bool ShowVariables
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.ShowOutlineVariables;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.ShowOutlineVariables = value;
					ThePlugin.Settings.Save();
					// Variables are filtered in Apply, so a full rebuild is needed.
					m_Parent.Update();
					OnPropertyChanged(nameof(ShowVariables));
				}
			}

			public bool TrackSelection
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.TrackOutlineSelection;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.TrackOutlineSelection = value;
					ThePlugin.Settings.Save();
					OnPropertyChanged(nameof(TrackSelection));
				}
			}

			public bool UpdateAutomatically
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.UpdateOutlineAutomatically;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.UpdateOutlineAutomatically = value;
					ThePlugin.Settings.Save();
					OnPropertyChanged(nameof(UpdateAutomatically));
				}
			}

			public bool SingleClickNavigation
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.SingleClickOutlineNavigation;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.SingleClickOutlineNavigation = value;
					ThePlugin.Settings.Save();
					OnPropertyChanged(nameof(SingleClickNavigation));
				}
			}

			public bool ShowIncludeTree
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.ShowIncludedFilesInOutline;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.ShowIncludedFilesInOutline = value;
					ThePlugin.Settings.Save();
					OnPropertyChanged(nameof(ShowIncludeTree));
					m_Parent.Update();
				}
			}

			/// <summary>
			/// The same setting is read in Update to request blocks and in Apply to decide which
			/// code blocks to show, so both need a rebuild.
			/// </summary>
			public bool ShowBlocksInsideFunctions
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.ShowFunctionBlocksInOutline;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.ShowFunctionBlocksInOutline = value;
					ThePlugin.Settings.Save();
					OnPropertyChanged(nameof(ShowBlocksInsideFunctions));
					m_Parent.Update();
				}
			}

			public bool ShowBlocksInsideVariables
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.ShowVariableBlocksInOutline;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.ShowVariableBlocksInOutline = value;
					ThePlugin.Settings.Save();
					OnPropertyChanged(nameof(ShowBlocksInsideVariables));
					m_Parent.Update();
				}
			}

			public bool ShowBlocksOutsideFunctions
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.ShowNonFunctionBlocksInOutline;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.ShowNonFunctionBlocksInOutline = value;
					ThePlugin.Settings.Save();
					OnPropertyChanged(nameof(ShowBlocksOutsideFunctions));
					m_Parent.Update();
				}
			}

			public bool ShowBlocksOnlyWithStatements
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.ShowOnlyBlocksWithStatements;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.ShowOnlyBlocksWithStatements = value;
					ThePlugin.Settings.Save();
					OnPropertyChanged(nameof(ShowBlocksOnlyWithStatements));
					m_Parent.Update();
				}
			}

			public bool ShowOtherBlockLikeEntities
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.ShowOtherBlockLikeEntities;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.ShowOtherBlockLikeEntities = value;
					ThePlugin.Settings.Save();
					OnPropertyChanged(nameof(ShowOtherBlockLikeEntities));
					m_Parent.Update();
				}
			}

			public bool GroupNearbyMethods
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.GroupMethodsByScope;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.GroupMethodsByScope = value;
					ThePlugin.Settings.Save();
					OnPropertyChanged(nameof(GroupNearbyMethods));
					m_Parent.Update();
				}
			}

			public bool ShowSemanticQuotes
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.ShowSemanticQuotes;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.ShowSemanticQuotes = value;
					ThePlugin.Settings.Save();
					OnPropertyChanged(nameof(ShowSemanticQuotes));
				}
			}

			public bool ShowIncludeDirectives
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.ShowIncludeDirectivesInOutline;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.ShowIncludeDirectivesInOutline = value;
					ThePlugin.Settings.Save();
					OnPropertyChanged(nameof(ShowIncludeDirectives));
					m_Parent.Update();
				}
			}

			public bool ShowPreprocessorMacros
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.ShowPreprocessorMacrosInOutline;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.ShowPreprocessorMacrosInOutline = value;
					ThePlugin.Settings.Save();
					OnPropertyChanged(nameof(ShowPreprocessorMacros));
					m_Parent.Update();
				}
			}

			public ICommentRule[] CommentRules => m_Parent.ThePlugin.GetCommentRules();

			public bool AutoCollapseFunctions
			{
				get
				{
					return ThePlugin.Settings.CodeExplorer.AutoCollapseOutlineFunctions;
				}

				set
				{
					ThePlugin.Settings.CodeExplorer.AutoCollapseOutlineFunctions = value;
					ThePlugin.Settings.Save();
					OnPropertyChanged(nameof(AutoCollapseFunctions));
					// Applies auto-collapse at once when turned on; turning it off leaves nodes as
					// they are.
					m_Parent.UpdateCollapsedMethods();
				}
			}
		}

		/// <summary>
		/// Hands the manipulation targets for the selected symbols, plus the source file's quote
		/// resolver and script manager, to the refactor script window.
		/// </summary>
		class RefactorScriptContext : IRefactorScriptRunnerTarget
		{
			private EntityManipulationSpecification[] m_Targets;
			private readonly IInlineNavigableQuoteResolver m_QuoteResolver;
			private readonly IScriptManager m_ScriptManager;

			public RefactorScriptContext(SourceFile sourceFile, EntityManipulationSpecification[] targets)
			{
				this.m_Targets = targets;
				m_QuoteResolver = sourceFile.CreateQuoteResolver();
				m_ScriptManager = sourceFile.ScriptManager;
			}

			/// <summary>
			/// A single target is passed on as is; any other count is wrapped in a new group on
			/// each access.
			/// </summary>
			public EntityManipulationSpecification Data
			{
				get
				{
					if (m_Targets.Length == 1)
						return m_Targets[0];
					else
						return new EntityManipulationSpecification.Group(m_Targets);
				}
			}

			public IInlineNavigableQuoteResolver QuoteResolver => m_QuoteResolver;

			public IScriptManager ScriptManager => m_ScriptManager;

			public IInlineCodeInsertionAdviser CodeInserter => null;

			public RefactorScript SelectedScript => null;
		}

		/// <summary>
		/// Lets Collapse/ExpandType decide which other nodes count as the same type as the target.
		/// </summary>
		private interface ISameNodeTypeMatcher
		{
			bool IsSameNodeType(GridItem n);
		}

		/// <summary>
		/// Flags passed from parent to child in Apply; each node starts from its parent's flags and
		/// may add more.
		/// </summary>
		[Flags]
		private enum OutlineNodeFlags
		{
			None = 0,
			InsideFunction = 1,
			Flagged = 2,
			InsideVariable = 4,
		}

		/// <summary>
		/// Lets FindIncludedFile inspect both kinds of node for a resolved included file.
		/// </summary>
		private interface IIncludeTreeHolder
		{
			IncludedFileLocationTreeNode IncludeTreeNode { get; }
		}

		/// <summary>
		/// Builds the breadcrumb entry for a node; isFirst marks the innermost entry, which gets no
		/// "::" suffix.
		/// </summary>
		private interface IScopeProvider
		{
			ICodeExplorerOutlineScopeItem MakeScope(bool isFirst);
		}
	}
}

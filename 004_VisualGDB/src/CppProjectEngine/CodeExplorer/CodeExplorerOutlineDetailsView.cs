/*
 * Builds the tree shown in the outline details pane for the current document, in one of three
 * modes: a flat List of the document's global entities, Relations that lists entities related to a
 * root entity, and References that lists that entity's occurrences in the same file. SetDocument
 * moves the subscription to the document's reference-update notifications, and target changes,
 * setting changes and visibility changes all funnel into UpdateNodes. UpdateNodes does nothing
 * while the pane is hidden. CreateNode builds each DetailNode and fills its children either at
 * once or lazily through Expander delegates. The nested DetailFilterController hides nodes that do
 * not match the text filter and recomputes their labels with highlights.
 */
using System;
using VisualGDBExtensibility;
using MeldeTia.Tools;
using System.Linq;
using System.Collections.Generic;
using CppProjectEngine.Interfaces;
using Dravidor.GUI.Portable.Converters;
using ZalmeZa.Editor.Coordinates;
using System.Threading;
using MeldeTia.Text;
using CppProjectEngine.Settings;
using Dravidor.GUI.Portable.Filters;
using ZalmeZa.Tools;

namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// Acts both as the view and as the host its nested nodes call back into: DetailNode reads
	/// _Document, _DetailFilter and CreateDetailLabel from it.
	/// </summary>
	internal class CodeExplorerOutlineDetailsView : ObservableViewBase, ICodeExplorerOutlineDetailsView, ICodeExplorerDetailsView, IDetailsHost
	{
		public ProjectServices Service { get; }
		readonly CodeExplorerOutlineView _OutlinePane;
		readonly ErrorReporter _Logger;
		readonly DetailFilterController _DetailFilter;
		readonly LinearTreePresenterWithEvents _DetailNodes;

		/// <summary>
		/// _DetailNodes is created before the filter controller because the controller is handed
		/// the node presenter. The filter settings are shared with the outline pane.
		/// </summary>
		public CodeExplorerOutlineDetailsView(CodeExplorerOutlineView outlinePane)
		{
			Service = outlinePane.Service;
			_OutlinePane = outlinePane;
			_Logger = Service.Logger.CreateScope(EntryLogger.Component.CodeExplorer);
			_DetailNodes = new LinearTreePresenterWithEvents(this);
			_DetailFilter = new DetailFilterController(DetailNodes, this, outlinePane.FilterSettings);
		}

		public bool DetailsLoaded => true;

		public LinearTreePresenterWithEvents DetailNodes => _DetailNodes;

		/// <summary>
		/// Assigning anything that is not a SemanticTreeNode clears the selection, because the `as`
		/// cast yields null.
		/// </summary>
		public TreeItemBase SelectedNode { get => SelectedDetailNode; set => SelectedDetailNode = value as SemanticTreeNode; }
		SemanticTreeNode _SelectedDetailNode;
		public SemanticTreeNode SelectedDetailNode { get => _SelectedDetailNode; set { _SelectedDetailNode = value; OnPropertyChanged("SelectedDetailNode"); } }

		/// <summary>
		/// When true, the root nodes come from the document's target references in _TargetEntities.
		/// When false, they come from the ID given to SetTargetEntity. The setter saves the setting
		/// at once and rebuilds the tree.
		/// </summary>
		public bool TrackTargetEntities
		{
			get => Service.Settings.CodeExplorer.OutlineFollowsTargetEntities;
			set
			{
				Service.Settings.CodeExplorer.OutlineFollowsTargetEntities = value;
				Service.Settings.Save();
				OnPropertyChanged("TrackTargetEntities");
				UpdateNodes();
			}
		}

		/// <summary>
		/// NotifyCategoriesChanged runs before UpdateNodes so the filter drop-down switches to the
		/// category set of the new mode before the tree is rebuilt from it.
		/// </summary>
		public CodeExplorerOutlineViewMode Mode
		{
			get => Service.Settings.CodeExplorer.OutlineDetailMode;
			set
			{
				Service.Settings.CodeExplorer.OutlineDetailMode = value;
				Service.Settings.Save();
				OnPropertyChanged("Mode");
				_DetailFilter.NotifyCategoriesChanged();
				UpdateNodes();
			}
		}

		string _FileName;
		public string FileName { get => _FileName; private set { _FileName = value; OnPropertyChanged("FileName"); } }
		bool _ShowLocalVariables;
		public bool ShowLocalVariables { get => _ShowLocalVariables; set { _ShowLocalVariables = value; OnPropertyChanged("ShowLocalVariables"); } }
		bool _SortPlainListByTypes;
		/// <summary>
		/// Unlike the settings-backed properties, this flag is kept only in this instance and is
		/// not saved.
		/// </summary>
		public bool SortPlainListByTypes { get => _SortPlainListByTypes; set { _SortPlainListByTypes = value; OnPropertyChanged("SortPlainListByTypes"); UpdateNodes(); } }

		public bool GroupReferencesByEntities
		{
			get => Service.Settings.CodeExplorer.GroupOutlineReferencesByEntity;
			set
			{
				Service.Settings.CodeExplorer.GroupOutlineReferencesByEntity = value;
				OnPropertyChanged("GroupReferencesByEntities");
				Service.Settings.Save();
				UpdateNodes();
			}
		}

		public ICodeExplorerFilterController DetailFilter => _DetailFilter;

		/// <summary>
		/// _IsVisible gates every rebuild. _CurrentContainerID starts at zero until SetTargetEntity
		/// is called.
		/// </summary>
		bool _IsVisible;
		DocumentHandle _Document;
		uint _CurrentContainerID;

		/// <summary>
		/// A repeated ID is ignored. A rebuild only happens when not tracking target entities,
		/// since in tracking mode _TargetEntities drives the display. In List mode,
		/// RebuildList(true) only rebuilds when the list is empty, and otherwise just reselects the
		/// node with the new ID.
		/// </summary>
		public void SetTargetEntity(uint semanticContainerID)
		{
			if (_CurrentContainerID == semanticContainerID)
				return;
			_CurrentContainerID = semanticContainerID;
			if (!TrackTargetEntities)
			{
				if (Mode == CodeExplorerOutlineViewMode.List)
					RebuildList(true);
				else
					UpdateNodes();
			}
		}

		/// <summary>
		/// Unsubscribes from the previous document before subscribing to the new one, so
		/// notifications from a replaced document stop arriving. Nodes are cleared but not rebuilt
		/// here.
		/// </summary>
		public void SetDocument(DocumentHandle file)
		{
			if (file == _Document)
				return;
			FileName = NativePath.GetFileName(file?.FilePath);
			if (_Document != null)
				_Document.Notifications.EntityReferencesNeedUpdate -= _Document_EntityReferencesNeedUpdate;
			_Document = file;
			if (_Document != null)
				_Document.Notifications.EntityReferencesNeedUpdate += _Document_EntityReferencesNeedUpdate;
			_DetailNodes.Nodes.Clear();
		}

		/// <summary>
		/// DocumentChangedEvent for another document is dropped. TargetsChangedEvent always updates
		/// _TargetEntities, but it only triggers a rebuild while tracking target entities.
		/// </summary>
		void _Document_EntityReferencesNeedUpdate(object sender, DocumentEvents e)
		{
			if (e is DocumentEvents.DocumentChangedEvent s && s.Document != _Document)
				return;

			if (e is DocumentEvents.TargetsChangedEvent l)
			{
				_TargetEntities = l.References;
				if (TrackTargetEntities)
				{
					if (Mode == CodeExplorerOutlineViewMode.List)
						RebuildList(true);
					else
						UpdateNodes();
				}
			}
		}

		/// <summary>
		/// Stays null until the first TargetsChangedEvent arrives; UpdateNodes reads it through
		/// EnsureNotNull.
		/// </summary>
		private EntityReferences[] _TargetEntities;

		/// <summary>
		/// FromPreset takes precedence and ignores the other flags. The label starts from the
		/// qualified name, and each part the preset disables is stripped. Without FromPreset, Full
		/// selects the qualified name and otherwise the bare name is used. For example,
		/// Full|Bracketed gives the qualified name wrapped as "[...]".
		/// </summary>
		string CreateDetailLabel(NameFormatter formatter, DetailTextFlags options)
		{
			SymbolNameFlags qualifier;
			if ((options & DetailTextFlags.FromPreset) != 0)
			{
				OutlineViewPreset preset = _OutlinePane.Preset;
				qualifier = SymbolNameFlags.QualifiedName;
				if (!preset.ShowQualifiedNames)
					qualifier |= SymbolNameFlags.WithoutNamespaces;

				if (!preset.ShowFunctionArgs)
					qualifier |= SymbolNameFlags.WithoutFunctionArguments;

				if (!preset.ShowTemplateArgs)
					qualifier |= SymbolNameFlags.WithoutTemplateArguments;

				return formatter.Format(qualifier);
			}

			string res;
			if ((options & DetailTextFlags.Full) != 0)
				res = formatter.Format(SymbolNameFlags.QualifiedName);
			else
				res = formatter.Format(SymbolNameFlags.NameOnly);

			if ((options & DetailTextFlags.Bracketed) != 0)
				res = '[' + res + ']';

			return res;
		}

		/// <summary>
		/// Returns null when the document has no semantic model or the entity has no name, and
		/// every caller skips a null result. A supplied location overrides the model lookup for
		/// both the entity and its token kind. Behavior None yields a childless node, which is used
		/// for list entries and quotes.
		/// </summary>
		DetailNode CreateNode(uint id, DetailExpandMode behavior = DetailExpandMode.None, int depth = 0, EntityPosition location = default(EntityPosition), DetailTextFlags nameOptions = DetailTextFlags.Full)
		{
			var semantics = _Document?.Semantics;
			if (semantics?.Model == null)
				return null;

			SemanticModel.SymbolLookup info;
			TokenKind type;
			if (location.Entity != null)
			{
				info = new SemanticModel.SymbolLookup(location.Entity);
				type = location.TokenKind;
			}
			else
			{
				info = semantics.Model.GetEntity(id);
				type = semantics.Model.GetReferenceData(id).TokenKind;
			}

			if (info.Name == null)
				return null;

			var node = new DetailNode(this, semantics, id, info.Name, type, NameFormatter.FromName(info.Name), nameOptions, depth);
			if (node != null && behavior != DetailExpandMode.None)
			{
				// In List mode, ExpandOnDemand installs a lazy expander. Any other non-None
				// behavior fills the member list immediately.
				if (Mode == CodeExplorerOutlineViewMode.List)
				{
					if (behavior == DetailExpandMode.ExpandOnDemand)
					{
						node.CanBeExpanded = true;
						node.Expander = ExpandListNode;
					}
					else
						ExpandMemberList(node, behavior);
				}
				else if (Mode == CodeExplorerOutlineViewMode.Relations && type != TokenKind.Ignore)
				{
					if (behavior == DetailExpandMode.ExpandOnDemand)
					{
						node.CanBeExpanded = true;
						node.Expander = ExpandReferencesNode;
					}
					else
						ExpandReferences(node);
				}
				else if (Mode == CodeExplorerOutlineViewMode.References)
				{
					// FindReferences needs a resolved position, so one is derived from the lookup
					// when the caller passed none.
					if (location.Entity == null)
						location = info.Resolve(id, TokenKind.Unknown);
					string filePath = _Document?.FilePath;

					// Only references in this document's file are kept, ordered by line before the
					// cache imposes its own sort.
					var refs = _Document.Navigator.LanguageService.FindReferences(_Document.Navigator.FileId, location, ReferenceOptions.CheckAgainstFailingCache, false).References
						.EnsureNotNull()
						.Where(r => ProjectServices.PathsEqual(r.File, filePath))
						.Select(r => new ReferenceItem(r))
						.OrderBy(r => r.Line)
						.ToArray();

					semantics.ReferenceCache.Sort(refs, ReferenceSortOrder.Default);
					// Registering the sorted references with the document's cache happens before
					// any node is built from them.
					semantics.ReferenceCache.Register(refs);

					ReferenceGroup currentGroup = null, unassignedLocations = new ReferenceGroup(null);
					List<ReferenceGroup> locationGroupsInDisplayOrder = new List<ReferenceGroup>();

					int currentEntityIndex = 0;

					// Single pass over refs and Segments together: the segment index only moves
					// forward, so the grouping relies on refs arriving in increasing offset order.
					// For example, with segments A=[0,100] and B=[200,300] and refs at 50, 60, 150
					// and 250: 50 and 60 join group A. At 150, A has ended, so group A is flushed
					// and B becomes current, but B does not contain 150, so it goes to the
					// unassigned group. 250 then joins group B.
					if (semantics.Segments != null && GroupReferencesByEntities)
					{
						foreach (var l in refs)
						{
							while (currentEntityIndex < semantics.Segments.Length && semantics.Segments[currentEntityIndex].End < l.Offset)
							{
								if (currentGroup != null)
									locationGroupsInDisplayOrder.Add(currentGroup);
								currentEntityIndex++;
								currentGroup = null;
							}

							if ((currentEntityIndex < semantics.Segments.Length) && semantics.Segments[currentEntityIndex].Range.Contains(l.Offset))
							{
								if (currentGroup == null)
									currentGroup = new ReferenceGroup(semantics.Segments[currentEntityIndex]);

								currentGroup.References.Add(l);
							}
							else
								unassignedLocations.References.Add(l);
						}
						if (currentGroup != null)
							locationGroupsInDisplayOrder.Add(currentGroup);

						// The group of references outside every segment is always shown last.
						if (unassignedLocations.References.Count > 0)
							locationGroupsInDisplayOrder.Add(unassignedLocations);

						foreach (var group in locationGroupsInDisplayOrder)
						{
							NodeCollection subnodeContainer;
							// No intermediate node is made for the unassigned group, or when there
							// is only one group. Those references go straight under the entity
							// node.
							if (group.Segment == null || locationGroupsInDisplayOrder.Count == 1)
								subnodeContainer = node.Subnodes;
							else
							{
								// Segment header nodes sit at depth 1, show the bare name (None
								// flags) and are not expandable.
								var subnode = new DetailNode(this, semantics, group.Segment.Location.EntityId, group.Segment.Entity.Name, group.Segment.Position.TokenKind, NameFormatter.FromName(group.Segment.Entity.Name), DetailTextFlags.None, 1) { CanBeExpanded = false };
								node.Subnodes.Add(subnode);
								subnodeContainer = subnode.Subnodes;
							}

							foreach (var l in group.References)
							{
								subnodeContainer.Add(new ReferenceNode(_Document.Navigator, semantics, l));
							}
						}
					}
					else
					{
						// Without segments or with grouping off, every reference is a direct
						// child.
						foreach (var l in refs)
						{
							node.Subnodes.Add(new ReferenceNode(_Document.Navigator, semantics, l));
						}
					}
				}
			}

			return node;
		}

		/// <summary>
		/// Adds three kinds of children in order: the entity's own children and its bases, both
		/// labelled with bracketed qualified names, then global index references, labelled with
		/// bare names.
		/// </summary>
		void ExpandMemberList(DetailNode detailNode, DetailExpandMode behavior)
		{
			var semantics = detailNode.document;
			int depth = detailNode.depth;

			if (semantics == null)
				return;

			// Limits eager expansion. With OutlineExpandedDetailDepth = 3, nodes at depths 0, 1
			// and 2 are filled, and the depth-2 expansion creates its depth-3 children as
			// ExpandOnDemand, so they load only when opened.
			if (behavior == DetailExpandMode.ExpandRecursive && depth >= Service.Settings.CodeExplorer.OutlineExpandedDetailDepth - 1)
				behavior = DetailExpandMode.ExpandOnDemand;

			foreach (var member in semantics.Model.GetChildren(detailNode.internalId, true).EnsureNotNull())
			{
				var node = CreateNode(member.EntityId, behavior, depth + 1, default(EntityPosition), DetailTextFlags.Full | DetailTextFlags.Bracketed);
				if (node != null)
					detailNode.Subnodes.Add(node);
			}

			foreach (var member in semantics.Model.Bases.GetReferences(detailNode.internalId).EnsureNotNull())
			{
				var node = CreateNode(member.EntityId, behavior, depth + 1, default(EntityPosition), DetailTextFlags.Full | DetailTextFlags.Bracketed);
				if (node != null)
					detailNode.Subnodes.Add(node);
			}

			foreach (var member in semantics.Model.GlobalIndex.GetReferences(detailNode.internalId).EnsureNotNull())
			{
				var node = CreateNode(member.EntityId, behavior, depth + 1, default(EntityPosition), DetailTextFlags.None);
				if (node != null)
					detailNode.Subnodes.Add(node);
			}
		}

		/// <summary>
		/// For each selected relation, related entries are grouped by EntityId so each related
		/// entity appears once. The whole group becomes that node's quote bindings.
		/// </summary>
		void ExpandReferences(DetailNode detailNode)
		{
			try
			{
				RelationKind[] relations = _DetailFilter.RelationCategories.SelectedRelations;
				foreach (var relation in relations)
				{
					var relatedNodes = detailNode.document.Model.GetRelatedEntities(detailNode.internalId, relation);

					if (relatedNodes.IsNullOrEmpty())
						continue;

					var groups = relatedNodes.GroupBy(x => x.EntityId).ToArray();

					NodeCollection containers;

					// With one selected relation, related entities go directly under the node.
					// Otherwise each relation gets its own RelationGroupNode header.
					if (relations.Length == 1)
						containers = detailNode.Subnodes;
					else
					{
						var subnode = new RelationGroupNode(this, relation);
						detailNode.Subnodes.Add(subnode);
						containers = subnode.Subnodes;
					}

					foreach (var group in groups)
					{
						// Related nodes restart at depth 0 and always expand lazily through
						// ExpandReferencesNode.
						DetailNode node = CreateNode(group.Key, DetailExpandMode.ExpandOnDemand, 0, default(EntityPosition), DetailTextFlags.Full);
						if (node != null)
						{
							// For reverse relations, quotes are searched for the related entity by
							// its own name (null search name falls back to fqn). Otherwise they
							// are searched for the expanded entity under its fqn.
							if (Service.Settings.CodeExplorer.ShowSemanticQuotes)
								node.SetBindings(group.ToArray(), relation.IsReverse ? group.Key : detailNode.internalId, relation.IsReverse ? null : detailNode.fqn, relation.Info.ListsReferences);
							containers.Add(node);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Service.ReportException(ex);
			}
		}

		/// <summary>
		/// A no-op while hidden. The tree is cleared and refilled under the presenter lock. If the
		/// untracked root cannot be created, the early return leaves the tree empty and skips the
		/// filter refresh and list reselection.
		/// </summary>
		void UpdateNodes()
		{
			if (!_IsVisible)
				return;
			try
			{
				using (DetailNodes.Lock(0))
				{
					DetailNodes.Nodes.Clear();
					if (Mode == CodeExplorerOutlineViewMode.List)
					{
						foreach (var child in CreateListNodes())
							DetailNodes.Nodes.Add(child);
					}
					else
					{
						if (!TrackTargetEntities)
						{
							var node = CreateNode(_CurrentContainerID, DetailExpandMode.ExpandRecursive, 0, default(EntityPosition), DetailTextFlags.Full);
							if (node == null)
								return;
							DetailNodes.Nodes.Add(node);
						}
						else
						{
							foreach (var entity in _TargetEntities.EnsureNotNull())
							{
								var node = CreateNode(entity.InternalID, DetailExpandMode.ExpandRecursive, 0, entity.Entity, DetailTextFlags.Full);
								if (node == null)
									continue;
								DetailNodes.Nodes.Add(node);
							}
						}
					}

					// Reapplies filter visibility to the new nodes without recomputing labels, and
					// drops the old selection, which no longer belongs to the tree.
					_DetailFilter.Refresh(false);
					SelectedNode = null;
				}

				// Passing false stops RebuildList from calling back into UpdateNodes when the list
				// comes out empty, which would otherwise loop.
				if (Mode == CodeExplorerOutlineViewMode.List)
					RebuildList(false);
			}
			catch (Exception ex)
			{
				_Logger.LogException(ex, "while trying to rebuild outline detail nodes", ErrorSeverity.None);
			}
		}

		/// <summary>
		/// Collects entities from every index group plus the extra groups and skips Ignored
		/// symbols. When no kinds are selected, allowedKinds is null, the `?.Contains == false`
		/// test is false, and nothing is filtered by kind.
		/// </summary>
		IEnumerable<DetailNode> CreateListNodes()
		{
			var semantics = _Document?.Semantics;
			var result = new List<DetailNode>();
			var selectedKinds = _DetailFilter.ListCategories.SelectedKinds;
			var allowedKinds = selectedKinds?.ToHashSet(null);
			if (semantics?.Model?.GlobalIndex != null)
				foreach (var allEntitiesOfKind in semantics.Model.GlobalIndex.Groups.Values.EnsureNotNull().AppendSlow(semantics.Model.GlobalIndex.ExtraGroups))
				{
					foreach (var l in allEntitiesOfKind.Entities.EnsureNotNull())
					{
						if (l.Kind == SymbolKind.Ignored)
							continue;

						if (allowedKinds?.Contains(l.TokenKind) == false)
							continue;

						if (CreateNode(l.EntityId, DetailExpandMode.None, 0, default(EntityPosition), DetailTextFlags.FromPreset) is DetailNode node)
							result.Add(node);
					}
				}

			// The type sort orders by icon first and then by the case-insensitive qualified name.
			// The default order uses the name alone.
			if (SortPlainListByTypes)
				return result.OrderBy(r => r.Icon).ThenBy(r => NameFormatter.FormatName(r.fqn, SymbolNameFlags.QualifiedName), StringComparer.InvariantCultureIgnoreCase);

			return result.OrderBy(r => NameFormatter.FormatName(r.fqn, SymbolNameFlags.QualifiedName), StringComparer.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// Both operands of `&amp;` are evaluated, and the rebuild only happens when the list is
		/// empty and rebuildIfEmpty is true. uint.MaxValue marks "no target", for example when
		/// tracking is on but no target references exist.
		/// </summary>
		void RebuildList(bool rebuildIfEmpty = true)
		{
			if (DetailNodes.Nodes.Count == 0 & rebuildIfEmpty)
				UpdateNodes();
			uint currentInternalID;

			if (TrackTargetEntities)
				currentInternalID = _TargetEntities?.FirstOrDefault()?.InternalID ?? uint.MaxValue;
			else
				currentInternalID = _CurrentContainerID;

			if (currentInternalID == uint.MaxValue)
				return;

			// Only top-level nodes are searched, which in List mode are all the entries.
			var target = DetailNodes.Nodes.OfType<DetailNode>().FirstOrDefault(r => r.internalId == currentInternalID);
			if (target != null)
			{
				SelectedDetailNode = target;
				RequestScrollItemIntoView?.Invoke(this, new SelectionRequestArgs<SemanticTreeNode>(target));
			}
		}

		#region ICodeExplorerDetailsView
		public event EventHandler<VisibilityChangedArgs> IsVisibleChanged;
		public event EventHandler<SelectionRequestArgs<SemanticTreeNode>> RequestScrollItemIntoView;
		#endregion

		/// <summary>
		/// Subscribers are notified before _IsVisible changes. Becoming visible triggers a full
		/// rebuild, and becoming hidden returns from UpdateNodes at once.
		/// </summary>
		void ICodeExplorerDetailsView.OnIsVisibleChanged(bool isVisible)
		{
			IsVisibleChanged?.Invoke(this, new VisibilityChangedArgs(isVisible));
			_IsVisible = isVisible;
			UpdateNodes();
		}

		/// <summary>
		/// Lazy expanders always continue with ExpandOnDemand, so each further level loads only
		/// when the user opens it.
		/// </summary>
		void ExpandListNode(TreeItemBase node) => ExpandMemberList((DetailNode)node, DetailExpandMode.ExpandOnDemand);

		void ExpandReferencesNode(TreeItemBase node) => ExpandReferences((DetailNode)node);

		/// <summary>
		/// Drives text filtering of the detail tree and exposes the category drop-down that fits
		/// the current mode; References mode has none.
		/// </summary>
		class DetailFilterController : AdvancedFilterControllerBase, ICodeExplorerFilterController
		{
			LinearTreePresenterWithEvents _Nodes;
			CodeExplorerOutlineDetailsView _Owner;
			public readonly RelationFilterCategories RelationCategories;
			public readonly ListFilterCategories ListCategories;

			public ICodeExplorerFilterCollection DropDownCategories
			{
				get
				{
					switch (_Owner.Mode)
					{
						case CodeExplorerOutlineViewMode.Relations:
							return RelationCategories;
						case CodeExplorerOutlineViewMode.List:
							return ListCategories;
						default:
							return null;
					}
				}
			}

			/// <summary>
			/// With no filter, everything is visible. With a filter, relation headers are always
			/// hidden and other nodes are matched by their text.
			/// </summary>
			NodeVisibility GetVisibility(TreeItemBase node)
			{
				var filter = ParsedFilter;
				if (filter == null)
					return NodeVisibility.Visible;
				if (node is RelationGroupNode)
					return NodeVisibility.Hidden;
				string text = node.Text;
				if (filter.MatchesString(text))
					return NodeVisibility.Visible;
				return NodeVisibility.Hidden;
			}

			/// <summary>
			/// Labels are recomputed after the base filter update so they carry highlights for the
			/// new filter text.
			/// </summary>
			protected override void ApplyFilter()
			{
				base.ApplyFilter();
				Refresh(true);
			}

			public void Refresh(bool refreshNames)
			{
				_Nodes.ApplyVisibility(GetVisibility, false);
				if (refreshNames)
				{
					foreach (var node in _Nodes.GetAllNodes().OfType<DetailNode>())
						node.RefreshName();
				}
			}

			public void NotifyCategoriesChanged()
			{
				OnPropertyChanged("DropDownCategories");
			}
		}

		/// <summary>
		/// One entity in the details tree. Its quotes are resolved lazily from the bindings set by
		/// SetBindings.
		/// </summary>
		class DetailNode : SemanticTreeNode, INavigableItem, ILanguageEntityItem, ICodeExplorerDetailsNode
		{
			readonly DetailTextFlags _ConversionOptions;
			readonly OutlineNavigator _Navigator;
			public readonly ParsedDocument document;
			public readonly uint internalId;
			public readonly string fqn;
			readonly CodeExplorerOutlineDetailsView _DetailManager;
			public readonly TokenKind tokenKind;
			public readonly NameFormatter nameFormatter;
			public readonly int depth;

			public DetailNode(
				CodeExplorerOutlineDetailsView detailManager,
				ParsedDocument parentSemantics,
				uint entityID,
				string name,
				TokenKind type,
				NameFormatter formatter,
				DetailTextFlags nameOptions,
				int depth) :
				base(detailManager.CreateDetailLabel(formatter, nameOptions), SymbolIconExtensions.ToGlobalSymbolIcon(type), false)
			{
				HasExplicitDefinition = true;
				_ConversionOptions = nameOptions;
				_Navigator = detailManager._Document.Navigator;
				document = parentSemantics;
				internalId = entityID;
				this.depth = depth;
				fqn = name;
				_DetailManager = detailManager;
				tokenKind = type;
				nameFormatter = formatter;
			}

			INavigableItem[] _Quotes;
			int _QuotesAreNotInitialized = 1;

			public override INavigableItem[] Quotes
			{
				get
				{
					// The flag is cleared atomically, so only the first read calls FindQuotes.
					// Later reads return the stored array even when it is null, which means
					// SetBindings must run before the first read.
					if (Interlocked.Exchange(ref _QuotesAreNotInitialized, 0) == 1)
						_Quotes = FindQuotes();

					return _Quotes;
				}
			}
			string ILanguageEntityItem.FQN => fqn;
			public TokenKind TokenType => tokenKind;

			/// <summary>
			/// Returns null when no bindings were set. Reference-listing relations turn each cached
			/// entry into a DetailNode for its ReferencedId. Otherwise the entries with nonzero
			/// Flags become references in the navigator's context for the target entity, and these
			/// are sorted, registered and wrapped as ReferenceNode. Any exception yields null.
			/// </summary>
			private INavigableItem[] FindQuotes()
			{
				if (_CachedEntityReferences == null || _TargetInternalEntityID == uint.MaxValue)
					return null;

				INavigableItem[] res;

				try
				{
					if (_NodesAreReferences)
					{
						res = _CachedEntityReferences.ArraySelect(CreateNode);
						return res;
					}

					var context = _Navigator.GetEntityReferences(_TargetInternalEntityID, _SearchName ?? fqn, true);
					if (context.Location == null)
						return null;
					var items = _CachedEntityReferences.Where(r => r.Flags != 0).ArraySelect(r => r.CreateReference(context));

					if (items.Length == 0)
						return null;

					document.ReferenceCache.Sort(items, ReferenceSortOrder.Default);
					document.ReferenceCache.Register(items);

					res = items.ArraySelect(CreateQuoteNode);
				}
				catch
				{
					res = null;
				}

				return res;
			}

			public void SetBindings(SemanticModel.SemanticIndex.SemanticEntityGroup.SemanticEntity[] references, uint targetEntityID, string entityName, bool nodesAreReferences)
			{
				_CachedEntityReferences = references;
				_TargetInternalEntityID = targetEntityID;
				_NodesAreReferences = nodesAreReferences;
				_SearchName = entityName;
			}

			/// <summary>
			/// Reuses the node's original label flags, so preset changes in the outline pane take
			/// effect on refresh.
			/// </summary>
			public void RefreshName()
			{
				string text = _DetailManager.CreateDetailLabel(nameFormatter, _ConversionOptions);
				UpdateName(text, _DetailManager._DetailFilter.ComputeHighlights<CodeReferenceHighlightKind>(text, CodeReferenceHighlightKind.Normal));
			}

			/// <summary>
			/// Declaration maps to the declaration; every other GoToType navigates to the
			/// definition.
			/// </summary>
			public void GoTo(GoToType type) => _Navigator?.NavigateToEntity(fqn, internalId, type == GoToType.Declaration ? NavigationTarget.Declaration : NavigationTarget.Definition);

			protected override void DoCopy(ClipboardWriter cb, object param)
			{
				// Copies the formatter's text, not the displayed label, which may be shortened or
				// bracketed.
				cb.Write(nameFormatter.ToString());
			}

			public uint GetInternalID()
			{
				return internalId;
			}

			private SemanticModel.SemanticIndex.SemanticEntityGroup.SemanticEntity[] _CachedEntityReferences;
			private bool _NodesAreReferences;
			private string _SearchName;
			/// <summary>
			/// uint.MaxValue means no bindings and makes FindQuotes return null.
			/// </summary>
			private uint _TargetInternalEntityID = uint.MaxValue;

			private DetailNode CreateNode(SemanticModel.SemanticIndex.SemanticEntityGroup.SemanticEntity entity)
			{
				return _DetailManager.CreateNode(entity.ReferencedId, DetailExpandMode.None, 0, default(EntityPosition), DetailTextFlags.Full);
			}

			private ReferenceNode CreateQuoteNode(ReferenceItem reference)
			{
				return new ReferenceNode(_DetailManager._Document.Navigator, document, reference);
			}
		}

		/// <summary>
		/// One occurrence in the file. Its label is the reference's details text, or empty when
		/// that text is null.
		/// </summary>
		class ReferenceNode : SemanticTreeNode, ICodeExplorerQuoteItem, INavigableItem
		{
			readonly OutlineNavigator _Navigator;
			readonly ParsedDocument _Document;
			readonly ReferenceItem _Reference;

			public ReferenceNode(OutlineNavigator navigator, ParsedDocument document, ReferenceItem reference)
				: base(reference.Details.Text ?? "", GlobalSymbolIcon.TextFile, false)
			{
				_Navigator = navigator;
				_Document = document;
				_Reference = reference;
			}

			public override ColoredTextBlockCollection ColoredBlocks
			{
				get
				{
					// The colored location text is rebuilt on every read.
					return CodeReferenceExtensions.BuildLocationText(_Reference, ColorScheme.Default, null);
				}
			}

			public void GoTo(GoToType type)
			{
				// The reference offset is mapped from the start of the file before navigating.
				SourceCoordinates sc = _Document.ToSourceCoordinates(_Reference.Offset, NavigationOptions.MappingMode.FileBegin);
				_Navigator?.NavigateTo(sc);
			}
		}

		/// <summary>
		/// Header that groups related entities by relation when several relations are selected. The
		/// filter hides it whenever a filter is active.
		/// </summary>
		class RelationGroupNode : SemanticTreeNode
		{
			readonly CodeExplorerOutlineDetailsView _Owner;
			public readonly RelationKind Relation;

			public RelationGroupNode(CodeExplorerOutlineDetailsView owner, RelationKind relation)
				: base(relation.ToString(), SymbolIconExtensions.GetSymbolIcon(relation), false)
			{
				_Owner = owner;
				Relation = relation;
			}
		}

		/// <summary>
		/// Collects the references that fall inside one file segment. Segment is null for the group
		/// of references outside every segment.
		/// </summary>
		class ReferenceGroup
		{
			public readonly FileSegment Segment;
			public List<ReferenceItem> References = new List<ReferenceItem>();

			public ReferenceGroup(FileSegment segment)
			{
				Segment = segment;
			}
		}

		/// <summary>
		/// Full and Bracketed combine. FromPreset overrides both, and None gives the bare name.
		/// </summary>
		[Flags]
		enum DetailTextFlags
		{
			None = 0,
			Full = 1,
			Bracketed = 2,
			FromPreset = 4,
		}

		/// <summary>
		/// None builds no children, ExpandRecursive fills children now down to the configured
		/// depth, and ExpandOnDemand installs a lazy expander.
		/// </summary>
		enum DetailExpandMode
		{
			None = 0,
			ExpandRecursive = 1,
			ExpandOnDemand = 2,
		}
	}
}

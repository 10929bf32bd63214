/*
 * Turns the messages of a build message log into a filterable tree for display, appending only
 * newly reported messages when it can and rebuilding the whole tree otherwise. Each message passes
 * through DoAddMessages, which wraps it in a BuildMessageNode and tries two things in turn:
 * nesting a note under the preceding message, then folding an exact duplicate under the first
 * message at the same location. Whatever is left is placed by file, grouped by text, or listed
 * flat, depending on the view mode. The lookup tables that make appending possible live in
 * IncrementalMessageContext and must be cleared before any full rebuild, which also reapplies
 * sorting. Type and project filters are attached to the tree, and user-set expansion is remembered
 * by node key across rebuilds.
 */
using Dravidor;
using GardaTec.Build;
using ZalmeZa.Building;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalmeZa.Parsing.BuildLog;
using MeldeTia.Tools;
using ZalmeZa.Tools;
using ZalmeZa.Documents;

namespace GardaTec.Build
{
	//This class is optimized for incremental mode, where only the delta is re-added, but still the support for full mode is required.
	public class PresentableBuildMessageCollection : ObservableBase, IDisposable
	{

		//Final tree of the message nodes combined for a particular view
		public NodeFilterManager<BuildMessageNodeBase> MessageTree { get; } = new NodeFilterManager<BuildMessageNodeBase>(true);

		//Filters

		readonly TypeFilters _TypeFilters = new TypeFilters();
		/// <summary>
		/// Kept in sync with the log's selected project scope through ApplyProjectFilter.
		/// </summary>
		readonly ProjectBasedFilter _ProjectFilter = new ProjectBasedFilter();

		/// <summary>
		/// Decides where DoAddMessages places each node; changing it through ViewMode resets the
		/// sort mode and rebuilds the tree.
		/// </summary>
		BuildMessageViewKind _ViewMode;
		BuildMessageSorters _SortMode;
		/// <summary>
		/// Reversed by SortBy when the same mode is requested twice; applies to every mode except
		/// the default original-order comparison.
		/// </summary>
		bool _SortBackwards = false;
		readonly IWritableValueSource<BuildMessageViewPreferences> _Preferences;
		readonly IMessageLog _InnerCollection;
		/// <summary>
		/// Survives between DoAddMessages calls, so appended messages can join groups, duplicate
		/// hosts and note hosts created by earlier batches.
		/// </summary>
		IncrementalMessageContext _IncrementalContext = new IncrementalMessageContext();


		/// <summary>
		/// Stores persistent expanded/collapsed state across rebuilds, keyed by node Key.
		/// </summary>
		readonly Dictionary<string, bool> _ExpandedStates = new Dictionary<string, bool>();


		/// <summary>
		/// Reads the initial view mode and type filter states from preferences before the first
		/// messages are added, so the first tree already reflects them.
		/// </summary>
		public PresentableBuildMessageCollection(IMessageLog innerCollection, IWritableValueSource<BuildMessageViewPreferences> preferences)
		{
			_InnerCollection = innerCollection;
			_Preferences = preferences ?? new ObservableValue2<BuildMessageViewPreferences>(null);
			// A stored name that does not parse falls back to the Smart view.
			_ViewMode = EnumNameLookup<BuildMessageViewKind>.Parse(_Preferences.Current.ErrorViewMode).GetValueOrDefault(BuildMessageViewKind.Smart);
			_TypeFilters.Errors.IsEnabled = _Preferences.Current.ShowErrors;
			_TypeFilters.Warnings.IsEnabled = _Preferences.Current.ShowWarnings;
			_TypeFilters.Messages.IsEnabled = _Preferences.Current.ShowNotes;
			// Writes each type filter toggle back into the preferences object.
			_TypeFilters.FilterChanged += delegate
			{
				var value = _Preferences.Fetch();
				value.ShowErrors = _TypeFilters.Errors.IsEnabled;
				value.ShowWarnings = _TypeFilters.Warnings.IsEnabled;
				value.ShowNotes = _TypeFilters.Messages.IsEnabled;
			};
			MessageTree.AddFilter(_TypeFilters);
			MessageTree.AddFilter(_ProjectFilter);
			// Loads the messages already in the log; later additions arrive through
			// MessagesChanged.
			DoAddMessages(innerCollection.AllMessages);
			innerCollection.MessagesChanged += InnerCollection_MessagesChanged;
			if (innerCollection.ProjectFilters != null)
				innerCollection.ProjectFilters.SelectedFilterChanged += InnerCollection_SelectedFilterChanged;
			// Runs after subscribing so the tree starts with whatever project scope is currently
			// selected.
			ApplyProjectFilter();
		}



		private void InnerCollection_SelectedFilterChanged(object sender, EventArgs e)
		{
			ApplyProjectFilter();
		}

		private void ApplyProjectFilter()
		{
			_ProjectFilter.SelectedProjectScope = _InnerCollection.ProjectFilters?.SelectedFilterObject;
		}

		/// <summary>
		/// Only an ItemsEventArgs carries just the new messages and can be appended; any other kind
		/// of change forces a full rebuild.
		/// </summary>
		private void InnerCollection_MessagesChanged(IMessageLog sender, CommandEventArgs args)
		{
			if (args is CommandEventArgs.ItemsEventArgs add)
				DoAddMessages(add.Items);
			else
				RebuildMessageNodes();
		}

		/// <summary>
		/// Clears the incremental tables, tree and counts together so that no group, duplicate host
		/// or note host from the old tree is reused, then re-adds everything with refresh
		/// suspended.
		/// </summary>
		private void RebuildMessageNodes()
		{
			_IncrementalContext.Clear();
			MessageTree.Nodes.Clear();
			_TypeFilters.ResetCounts();
			using (MessageTree.SuspendRefresh(false))
			{
				DoAddMessages(_InnerCollection.AllMessages);
				// In ByFile view, file groups go straight into the tree and bypass the error
				// buffers, so errors-first order has to come from sorting. With no sort mode the
				// comparer puts errors first and then compares OriginalOrder, which is -1 for
				// every file group, leaving ties among them.
				if (_SortMode != BuildMessageSorters.None)
					MessageTree.Nodes.Sort(CompareMessagesForSorting);
				else if (_ViewMode == BuildMessageViewKind.ByFile && PrioritizeErrors)
					MessageTree.Nodes.Sort(CompareMessagesForSorting);
			}
		}

		/// <summary>
		/// When errors are not prioritized, both lists alias MessageTree.Nodes and nodes go
		/// straight into the tree; otherwise they are buffered and merged after the loop.
		/// </summary>
		void DoAddMessages(IEnumerable<ItemInfo> messages)
		{
			IList<BuildMessageNodeBase> errors = MessageTree.Nodes, nonErrors = MessageTree.Nodes;
			if (PrioritizeErrors)
			{
				errors = new List<BuildMessageNodeBase>();
				nonErrors = new List<BuildMessageNodeBase>();
			}
			using (MessageTree.SuspendRefresh(false))
			{
				foreach (var sm in messages)	//Can be called multiple times when appending
				{
					var rec = sm.Record;

					// The order index is the count of nodes created so far, so it keeps rising
					// across incremental calls: the third message ever added gets 2.
					var node = new BuildMessageNode(this, sm, _IncrementalContext.AllMessagesUnsorted.Count);
					_IncrementalContext.AllMessagesUnsorted.Add(node);
					// Counted before folding, so filter labels include notes and duplicates that
					// end up nested under other nodes.
					_TypeFilters.IncrementCount(rec.Level);

					// Note attachment is checked before duplicate folding; a folded node is placed
					// nowhere else.
					if (TryConsumeAttachableNote(rec, node))
						continue;
					if (TryConsumeDuplicate(rec, node))
						continue;

					// ByFile ignores the error buffers; every other view kind besides ByMessage
					// falls through to a flat list.
					if (_ViewMode == BuildMessageViewKind.ByFile)
						ConsumeNodeByFile(rec, node);
					else if (_ViewMode == BuildMessageViewKind.ByMessage)
						ConsumeNodeByMessage(rec, node, errors, nonErrors);
					else
					{
						if (node.IsError)
							errors.Add(node);
						else
							nonErrors.Add(node);
					}
				}

				// New errors are inserted before the first existing non-error and new non-errors
				// go at the end. For example, a tree [E1, W1] plus a batch [E2, W2] becomes [E1,
				// E2, W1, W2].
				if (PrioritizeErrors)
				{
					var firstNonError = MessageTree.Nodes.IndexOf(n => !n.IsError);
					// Null means the tree has no non-error node, including when it is empty, so
					// errors and then non-errors are simply appended.
					if (firstNonError != null)
					{
						MessageTree.Nodes.InsertRange(firstNonError.Value, errors);
						MessageTree.Nodes.AddRange(nonErrors);
					}
					else
						// No non-error nodes present: append errors at the end
						MessageTree.Nodes.AddRange(errors.Concat(nonErrors));
				}
			}
		}

		/// <summary>
		/// One group per document, created on the first message for it and appended to the tree, so
		/// groups appear in the order their files were first seen.
		/// </summary>
		private void ConsumeNodeByFile(BuildMessage rec, BuildMessageNode node)
		{
			if (!_IncrementalContext.FileGroupNodes.TryGetValue(rec.Location.Document, out var groupNode))
			{
				_IncrementalContext.FileGroupNodes[rec.Location.Document] = groupNode = new FileBasedMessageGroupNode(this, rec.Location.Document);
				MessageTree.Nodes.Add(groupNode);
			}

			groupNode.AddChild(node, PrioritizeErrors);
		}

		/// <summary>
		/// Groups by exact message text. The first occurrence is placed as a plain node; the second
		/// replaces it with a MessageBasedGroupNode holding both; later ones join that group.
		/// </summary>
		private void ConsumeNodeByMessage(BuildMessage rec, BuildMessageNode node, IList<BuildMessageNodeBase> errors, IList<BuildMessageNodeBase> nonErrors)
		{
			var key = rec.Text;
			if (!_IncrementalContext.MessageByPrimaryText.TryGetValue(key, out var existing))
			{
				_IncrementalContext.MessageByPrimaryText[key] = node;
				if (node.IsError)
					errors.Add(node);
				else
					nonErrors.Add(node);
			}
			else
			{
				if (existing is BuildMessageNode simpleNode)
				{
					var groupNode = new MessageBasedGroupNode(this, simpleNode);
					_IncrementalContext.MessageByPrimaryText[key] = groupNode;
					// The group takes the first node's slot in the same list it was added to, so
					// it keeps that position; if the node is not found, the list is left as is.
					var list = simpleNode.IsError ? errors : nonErrors;
					var index = list.IndexOf(simpleNode);
					if (index != -1)
						list[index] = groupNode;
					groupNode.AddChild(node);
				}
				else if (existing is MessageBasedGroupNode groupNode)
					groupNode.AddChild(node);
			}
		}

		/// <summary>
		/// Folds a message whose location, text and level all match an earlier one under that
		/// earlier node. Plain view and messages without a valid location are never folded.
		/// </summary>
		private bool TryConsumeDuplicate(BuildMessage rec, BuildMessageNode node)
		{
			if (_ViewMode == BuildMessageViewKind.Plain)
				return false;
			if (rec.Location.IsValid)
			{
				var key = new MessageFoldingKey(rec.Location, rec.Text, rec.Level);
				if (_IncrementalContext.FirstMessagePerLocation.TryGetValue(key, out var existingMessage))
				{
					existingMessage.AttachDuplicate(this, node);
					return true;
				}
				else
					_IncrementalContext.FirstMessagePerLocation[key] = node;
			}
			return false;
		}

		/// <summary>
		/// Nests a note flagged WithPrecedingLine under the most recent non-note message. A note
		/// without the flag, or one seen before any non-note, falls through to normal placement.
		/// </summary>
		private bool TryConsumeAttachableNote(BuildMessage rec, BuildMessageNode node)
		{
			if (_ViewMode == BuildMessageViewKind.Plain)
				return false;
			if (rec.Level == ParsedBuildMessageType.Note)
			{
				if ((rec.Options & MessageFlags.WithPrecedingLine) != 0 && _IncrementalContext.LastNoteHost != null)
				{
					_IncrementalContext.LastNoteHost.ChildNodes.Add(node);
					return true;
				}
			}
			else
				_IncrementalContext.LastNoteHost = node;
			return false;
		}

		/// <summary>
		/// Stored only in preferences. Changing it rebuilds the tree, because the placement in
		/// DoAddMessages and the comparer both depend on it.
		/// </summary>
		public bool PrioritizeErrors { get => _Preferences.Current.PrioritizeErrors;
			set
			{
				_Preferences.Fetch().PrioritizeErrors = value;
				_Preferences.Refresh();
				RebuildMessageNodes();
				OnPropertyChanged(nameof(PrioritizeErrors));
			}
		}

		public BuildMessageViewKind ViewMode
		{
			get => _ViewMode;
			set
			{
				_ViewMode = value;
				_SortMode = BuildMessageSorters.None;
				// Saved as the enum name that the constructor parses back.
				_Preferences.Fetch().ErrorViewMode = value.ToString();
				OnPropertyChanged(nameof(ViewMode));
				RebuildMessageNodes();
			}
		}

		/// <summary>
		/// The errors-first rule takes precedence over the sort mode and is not flipped by
		/// _SortBackwards. The default case returns before the reversal step, so original order is
		/// never reversed.
		/// </summary>
		int CompareMessagesForSorting(BuildMessageNodeBase x, BuildMessageNodeBase y)
		{
			if (PrioritizeErrors && x.IsError != y.IsError)
				return x.IsError ? -1 : 1;
			int result;
			switch (_SortMode)
			{
				case BuildMessageSorters.ByEntity:
					result = StringComparer.InvariantCultureIgnoreCase.Compare(x.EntityName, y.EntityName);
					break;

				case BuildMessageSorters.ByProject:
					result = StringComparer.InvariantCultureIgnoreCase.Compare(x.ProjectName, y.ProjectName);
					break;

				case BuildMessageSorters.ByLine:
					result = StringComparer.InvariantCultureIgnoreCase.Compare(x.Location.Document.FullPath, y.Location.Document.FullPath);
					if (result == 0)
						result = x.Location.Position.Line - y.Location.Position.Line;
					break;

				case BuildMessageSorters.BySeverity:
					// Subtracts x from y, giving descending order by the numeric value of Type.
					result = (int)y.Type - (int)x.Type;
					break;

				case BuildMessageSorters.ByDescription:
					result = StringComparer.InvariantCultureIgnoreCase.Compare(x.Description, y.Description);
					break;

				default:
					return x.OriginalOrder - y.OriginalOrder;
			}
			if (_SortBackwards)
				result = -result;
			return result;
		}

		/// <summary>
		/// Asking for the current mode again flips the direction, a different mode starts
		/// ascending, and None clears the direction. For example, ByLine, ByLine, then ByProject
		/// gives ascending lines, then descending lines, then ascending projects. Every call
		/// rebuilds the tree.
		/// </summary>
		public void SortBy(BuildMessageSorters mode)
		{
			if (mode == BuildMessageSorters.None)
				_SortBackwards = false;
			else if (mode == _SortMode)
				_SortBackwards = !_SortBackwards;
			else
			{
				_SortBackwards = false;
				_SortMode = mode;
			}
			RebuildMessageNodes();
		}

		public void SelectMessageByAttachableMessage(AttachableBuildMessage msg)
		{
			// Searches every node ever created, folded ones included; when nothing matches, the
			// selection is set to null.
			MessageTree.SelectedNode = _IncrementalContext.AllMessagesUnsorted.FirstOrDefault(m => m.AttachableMessage == msg);
		}

		internal void ChangeExpansionStateForAll(bool expand)
		{
			using (MessageTree.SuspendRefresh(false))
			{
				// Takes a snapshot of all descendants before changing them. The ExpansionMode
				// level is not UserAction, so these changes are not stored in _ExpandedStates.
				foreach (var node in TreeNodeExtensions.Descendants(MessageTree.Nodes).ToArray())
					node.SetIsExpandedFromGUIThread(expand, ItemState.ExpansionMode);
			}
		}

		/// <summary>
		/// Detaches the same handlers the constructor attached, with the same null check on
		/// ProjectFilters.
		/// </summary>
		public void Dispose()
		{
			_InnerCollection.MessagesChanged -= InnerCollection_MessagesChanged;
			if (_InnerCollection.ProjectFilters != null)
				_InnerCollection.ProjectFilters.SelectedFilterChanged -= InnerCollection_SelectedFilterChanged;
		}

		public SingleMessageTypeFilter ErrorsFilter => _TypeFilters.Errors;
		public SingleMessageTypeFilter WarningsFilter => _TypeFilters.Warnings;
		public SingleMessageTypeFilter MessagesFilter => _TypeFilters.Messages;

		/// <summary>
		/// Base for every tree row. The virtual columns default to null or default values unless a
		/// subclass overrides them, and Key links a row to its remembered expansion state.
		/// </summary>
		public abstract class BuildMessageNodeBase : ContainerTreeNode<BuildMessageNodeBase>, IPresentableBuildMessage, ITextFilterable
		{
			private readonly PresentableBuildMessageCollection _Collection;

			public int OriginalOrder { get; }

			public virtual BuildMessageNodeType Type { get; }
			public virtual string ProjectName { get; }
			public virtual string Description { get; }
			public virtual string EntityName { get; }
			public virtual GeneralizedSymbolType EntityType { get; }
			public virtual string FileName { get; }
			public virtual string LineNumberText { get; }
			public virtual string TranslationUnitInfo { get; }
			public virtual LogSource[] InclusionStack { get; }
			public virtual BuildNote[] DisambiguationStack { get; }
			public virtual string TargetName { get; }
			public virtual LogSource Location { get; }
			public virtual AttachableBuildMessage AttachableMessage { get; }
			public virtual string QuickCheckOnlyHint { get; }
			public string Key { get; }
			public bool IsError => Type == BuildMessageNodeType.Error;

			public BuildMessageNodeBase(PresentableBuildMessageCollection collection, int order, string key, bool defaultExpanded = false)
				: base(null)
			{
				_Collection = collection;
				OriginalOrder = order;
				Key = key;
				var state = defaultExpanded;
				// A failed TryGetValue overwrites state with false, so the default is assigned
				// again; a null Key never restores anything.
				if (Key == null || !collection._ExpandedStates.TryGetValue(Key, out state))
					state = defaultExpanded;
				SetIsExpandedFromGUIThread(state, ItemState.ExpansionMode);
			}

			/// <summary>
			/// Any level other than Error or Warning is shown as a Note.
			/// </summary>
			public static BuildMessageNodeType TranslateMessageType(ParsedBuildMessageType type)
			{
				switch (type)
				{
					case ParsedBuildMessageType.Error:
						return BuildMessageNodeType.Error;
					case ParsedBuildMessageType.Warning:
						return BuildMessageNodeType.Warning;
					default:
						return BuildMessageNodeType.Note;
				}
			}

			/// <summary>
			/// Empty text gives the same result as a match. Otherwise the text must appear,
			/// ignoring case, in the description, entity name or file name.
			/// </summary>
			public FilterResult ApplyTextFilter(string text)
			{
				if (string.IsNullOrEmpty(text))
					return FilterResult.Create(ProgressPhase.Start);
				foreach (var x in new[] { Description, EntityName, FileName })
					if (x != null && x.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
						return FilterResult.Create(ProgressPhase.Start);
				return FilterResult.Create(ProgressPhase.Build);
			}

			public override void SetIsExpandedFromGUIThread(bool value, ItemState level)
			{
				// Only user-initiated changes are remembered, so bulk expand or collapse and the
				// defaults set in constructors do not overwrite saved choices.
				if (level == ItemState.UserAction)
				{
					var key = Key;
					if (key != null)
						_Collection._ExpandedStates[key] = value;
				}
				base.SetIsExpandedFromGUIThread(value, level);
			}
		}

		/// <summary>
		/// Its Key is the message text, so all messages with the same text share one remembered
		/// expansion state.
		/// </summary>
		public class BuildMessageNode : BuildMessageNodeBase
		{
			public ItemInfo InnerMessage { get; }
			public BuildMessage Record => InnerMessage.Record;
			public MsBuildLogProjectDeclarationEntry.ProjectScope ProjectScope => InnerMessage.ProjectScope;
			public override LogSource Location => Record.Location;
			public override BuildMessageNodeType Type => TranslateMessageType(Record.Level);
			public override string ProjectName => ProjectScope?.ProjectName;
			public override string Description => Record.Text;
			/// <summary>
			/// The entity is the first reference; any further references form DisambiguationStack.
			/// </summary>
			public override string EntityName => Record.References?.FirstOrDefault().Name;
			public override GeneralizedSymbolType EntityType { get; }
			public override string QuickCheckOnlyHint => (Record.Options & MessageFlags.ProbablyOnlyInQuickCheck) == 0 ? null : "This error comes from the quick background check and may not affect build";
			public override string FileName => Record.Location.Document.FileName;

			public override string LineNumberText => (!Record.Location.Document.IsValid || Record.Location.Position.Line < 0) ? "" : (Record.Location.Position.Line + 1).ToString();

			public override string ToString()
			{
				return Record.ToString();
			}

			public override LogSource[] InclusionStack
			{
				get
				{
					return Record.InclusionStack.NullIfEmpty();
				}
			}

			public override BuildNote[] DisambiguationStack
			{
				get
				{
					if (Record.References == null)
						return null;
					// Drops the first reference, which EntityName already shows, and returns null
					// when none remain.
					return Record.References.Skip(1).ToArray().NullIfEmpty();
				}
			}

			public override string TargetName
			{
				get
				{
					return InnerMessage.TargetName;
				}
			}

			public override string TranslationUnitInfo { get; }

			public override AttachableBuildMessage AttachableMessage => InnerMessage.AttachableMessage;

			public BuildMessageNode(PresentableBuildMessageCollection coll, ItemInfo msg, int order) : base(coll, order, msg.Record.Text, false)
			{
				InnerMessage = msg;
			}

			public MessageColumn[] AsColumns()
			{
				return new[]
				{
					new MessageColumn("Severity", Type.ToString()),
					new MessageColumn("Description", Description),
					new MessageColumn("Project", ProjectName ?? ""),
					new MessageColumn("File", Record.Location.Document.FullPath),
					new MessageColumn("Line", LineNumberText),
				};
			}

			/// <summary>
			/// Created on the first duplicate and added once as a child; later duplicates go into
			/// the same group.
			/// </summary>
			RedundantMessageGroupNode _DuplicatesNode;

			public void AttachDuplicate(PresentableBuildMessageCollection coll, BuildMessageNode node)
			{
				if (_DuplicatesNode == null)
				{
					_DuplicatesNode = new RedundantMessageGroupNode(coll, Key + ":duplicates");
					ChildNodes.Add(_DuplicatesNode);
				}
				_DuplicatesNode.AttachChild(node);
			}
		}

		/// <summary>
		/// Serves as a placeholder for duplicate messages that match to the already existing more verbose message.
		/// </summary>
		public class RedundantMessageGroupNode : BuildMessageNodeBase
		{
			/// <summary>
			/// Shows only a count of its children, refreshed by AttachChild.
			/// </summary>
			public override string Description => "[" + KeyValueSplitter.FormatCount(ChildNodes.Count, "duplicate", KeyValueSplitter.LocalizationKey.Plural) + "]";

			/// <summary>
			/// An order of -1 places it before real messages when sorted by original order.
			/// </summary>
			public RedundantMessageGroupNode(PresentableBuildMessageCollection collection, string key) : base(collection, -1, key)
			{
			}

			internal void AttachChild(BuildMessageNode node)
			{
				ChildNodes.Add(node);
				OnPropertyChanged(nameof(Description));
			}
		}

		/// <summary>
		/// Its Description shows the file name, while the FileName column shows the per-level
		/// totals instead, and Type rises to the highest child type seen.
		/// </summary>
		public class FileBasedMessageGroupNode : BuildMessageNodeBase
		{
			private string _CombinedText = "";
			private string _TotalsText;
			private BuildMessageNodeType _NodeType;
			private MessageTotals _Totals;

			public override string Description => _FileName;
			string _FileName;

			public override BuildMessageNodeType Type => _NodeType;

			public override string FileName => _TotalsText;

			public DocumentPath Path { get; }

			public FileBasedMessageGroupNode(PresentableBuildMessageCollection collection, DocumentPath path) : base(collection, -1, path.ToString(), false)
			{
				Path = path;
				_CombinedText = path.FileName;
				// An empty file name shows as "(no file)".
				_FileName = string.IsNullOrEmpty(path.FileName) ? "(no file)" : path.FileName;
			}

			internal void AddChild(BuildMessageNode node, bool prioritizeErrors)
			{
				ChildNodes.Add(node);
				_Totals.Add(node.Record.Level);
				// Keeps the largest numeric type value seen so far, so the group is marked by its
				// most severe-valued child.
				_NodeType = (BuildMessageNodeType)Math.Max((int)_NodeType, (int)node.Type);
				_TotalsText = _Totals.ToString(false);
				if (string.IsNullOrEmpty(_TotalsText))
					_CombinedText = _FileName;
				else
					_CombinedText = _FileName + " [" + _TotalsText + "]";
				// Raises change notifications for the three columns that AddChild can alter.
				OnPropertyChanged(nameof(Description));
				OnPropertyChanged(nameof(FileName));
				OnPropertyChanged(nameof(Type));
			}
		}

		/// <summary>
		/// Groups messages that share the same text; its columns summarize the projects, files and
		/// entities of its children.
		/// </summary>
		public class MessageBasedGroupNode : BuildMessageNodeBase
		{
			string _Description;
			BuildMessageNodeType _Type;
			public override string Description => _Description + $" [{ChildNodes.Count} instances]";

			public override BuildMessageNodeType Type => _Type;

			public override string ProjectName => SummarizeNames(_ProjectNames, "project");

			public override string FileName => SummarizeNames(_FileNames, "file");

			public override string EntityName => SummarizeNames(_EntityNames, "entity");

			/// <summary>
			/// An empty set gives an empty string, one name is shown as is, and more names give a
			/// parenthesized count with the pluralized item name.
			/// </summary>
			private string SummarizeNames(HashSet<string> set, string itemName)
			{
				if (set.Count == 0)
					return "";
				if (set.Count == 1)
					return set.First();
				return "(" + KeyValueSplitter.FormatCount(set.Count, itemName, KeyValueSplitter.LocalizationKey.Plural) + ")";
			}

			HashSet<string> _ProjectNames = new HashSet<string>(), _FileNames = new HashSet<string>(), _EntityNames = new HashSet<string>();

			/// <summary>
			/// Takes the first node's OriginalOrder so the group sorts where that first message
			/// did. It is expanded by default, and the "msg:" prefix keeps its key apart from the
			/// plain-message key that uses the same text.
			/// </summary>
			public MessageBasedGroupNode(PresentableBuildMessageCollection collection, BuildMessageNode firstNode) : base(collection, firstNode.OriginalOrder, "msg:" + firstNode.Description, true)
			{
				_Description = firstNode.Description;
				_Type = firstNode.Type;
				AddChild(firstNode);
			}

			internal void AddChild(BuildMessageNode node)
			{
				ChildNodes.Add(node);
				_Type = (BuildMessageNodeType)Math.Max((int)_Type, (int)node.Type);
				var project = node.ProjectName;
				if (project != null)
					_ProjectNames.Add(project);
				var file = node.FileName;
				if (file != null)
					_FileNames.Add(file);
				var entity = node.EntityName;
				if (entity != null)
					_EntityNames.Add(entity);
				OnPropertyChanged(nameof(ProjectName));
				OnPropertyChanged(nameof(FileName));
				OnPropertyChanged(nameof(EntityName));
				OnPropertyChanged(nameof(Type));
				OnPropertyChanged(nameof(Description));
			}
		}

		/// <summary>
		/// Value key for duplicate folding; two messages match only if location, text and level are
		/// all equal.
		/// </summary>
		struct MessageFoldingKey : IEquatable<MessageFoldingKey>
		{
			public MessageFoldingKey(LogSource Location, string Message, ParsedBuildMessageType Type)
			{
				this.Location = Location;
				this.Message = Message;
				this.Type = Type;  
			}

			public LogSource Location { get; set; }

			public string Message { get; set; }

			public ParsedBuildMessageType Type { get; set; }

			public override string ToString()
			{
				return $"{Location }|{Message}|{ Type}";
			}

			public bool Equals(MessageFoldingKey other)
			{
				return EqualityComparer<LogSource>.Default.Equals(Location, other.Location) && Message == other.Message && Type == other.Type;
			}

			public override bool Equals(object obj)
			{
				return obj is MessageFoldingKey other && Equals(other);
			}

			public override int GetHashCode()
			{
				// Unchecked arithmetic lets the multiply-by-31 hash combining wrap around instead
				// of throwing on overflow.
				unchecked
				{
					int hash = EqualityComparer<LogSource>.Default.GetHashCode(Location);
					hash = hash * 31 + (Message?.GetHashCode() ?? 0);
					hash = hash * 31 + Type.GetHashCode();
					return hash;
				}
			}

			public static bool operator ==(MessageFoldingKey left, MessageFoldingKey right) => left.Equals(right);

			public static bool operator !=(MessageFoldingKey left, MessageFoldingKey right) => !(left == right);
		}

		/// <summary>
		/// Holds the lookup state that lets DoAddMessages append to an existing tree; it is valid
		/// only for the nodes currently in MessageTree.
		/// </summary>
		class IncrementalMessageContext
		{
			//Source nodes for the final nodes generated from the message components
			public readonly List<BuildMessageNode> AllMessagesUnsorted = new List<BuildMessageNode>();

			//All messages by canonical location and text
			public readonly Dictionary<MessageFoldingKey, BuildMessageNode> FirstMessagePerLocation = new Dictionary<MessageFoldingKey, BuildMessageNode>();

			//Files by file name
			public readonly Dictionary<DocumentPath, FileBasedMessageGroupNode> FileGroupNodes = new Dictionary<DocumentPath, FileBasedMessageGroupNode>();

			//Nodes by the primary message text
			public readonly Dictionary<string, BuildMessageNodeBase> MessageByPrimaryText = new Dictionary<string, BuildMessageNodeBase>();

			//For collapsing sticky notes
			public BuildMessageNode LastNoteHost;

			/// <summary>
			/// Must run before a full rebuild, or new messages would attach to nodes that are no
			/// longer in the tree.
			/// </summary>
			public void Clear()
			{
				AllMessagesUnsorted.Clear();
				FirstMessagePerLocation.Clear();
				FileGroupNodes.Clear();
				MessageByPrimaryText.Clear();
				LastNoteHost = null;
			}



		}



		/// <summary>
		/// Hides messages outside the selected project scope; with no scope selected, everything
		/// passes.
		/// </summary>
		public class ProjectBasedFilter : IFilterable<BuildMessageNodeBase>
		{
			public FilterSet.ProjectOrFileOrConfigurationPair SelectedProjectScope
			{
				get => _SelectedProjectScope;
				set
				{
					_SelectedProjectScope = value;
					FilterChanged?.Invoke(this, EventArgs.Empty);
				}
			}

			/// <summary>
			/// True when no scope is selected or when ShowAll is anything but false, null included.
			/// </summary>
			public bool ShowAllNodes => _SelectedProjectScope?.ShowAll != false;

			public event EventHandler FilterChanged;

			FilterSet.ProjectOrFileOrConfigurationPair _SelectedProjectScope;

			public FilterResult ApplyFilterToNode(BuildMessageNodeBase node)
			{
				if (_SelectedProjectScope == null)
					return FilterResult.Create(ProgressPhase.Start);
				// Only individual messages are tested; group nodes always pass this filter.
				if (node is BuildMessageNode bmn)
				{
					if (_SelectedProjectScope.IsInScope(bmn.ProjectScope))
						return FilterResult.Create(ProgressPhase.Start);
					return FilterResult.Create(ProgressPhase.Connect);
				}
				return FilterResult.Create(ProgressPhase.Start);
			}

			
		}

		public class SingleMessageTypeFilter : ObservableBase
		{
			public readonly ParsedBuildMessageType Severity;

			public bool IsEnabled
			{
				get => _IsEnabled;
				set { _IsEnabled = value;  OnPropertyChanged(nameof(IsEnabled)); }
			}
			/// <summary>
			/// Every type starts enabled until the constructor of the collection applies
			/// preferences.
			/// </summary>
			bool _IsEnabled = true;

			string _ItemName;

			public int ItemCount
			{
				get => _ItemCount;
				// Label is derived from the count, so it is notified too.
				set {  _ItemCount = value; OnPropertyChanged(nameof(ItemCount)); OnPropertyChanged(nameof(Label)); }
			}
			int _ItemCount;

			public string Label => KeyValueSplitter.FormatCount(ItemCount, _ItemName, KeyValueSplitter.LocalizationKey.Plural);

			public SingleMessageTypeFilter(ParsedBuildMessageType error, string itemName)
			{
				Severity = error;
				_ItemName = itemName;
			}
		}

	

		public class TypeFilters : IFilterable<BuildMessageNodeBase>
		{
			public readonly SingleMessageTypeFilter Errors, Warnings, Messages;

			public TypeFilters()
			{
				Errors = new SingleMessageTypeFilter(ParsedBuildMessageType.Error, "error");
				Warnings = new SingleMessageTypeFilter(ParsedBuildMessageType.Warning, "warning");
				Messages = new SingleMessageTypeFilter(ParsedBuildMessageType.Note, "message");
				Errors.PropertyChanged += OnFilterPropertyChanged;
				Warnings.PropertyChanged += OnFilterPropertyChanged;
				Messages.PropertyChanged += OnFilterPropertyChanged;
			}

			/// <summary>
			/// Fires FilterChanged only for IsEnabled changes, while count changes just pass
			/// through the rule below. Disabling the last enabled type re-enables Errors, which
			/// runs this handler again and raises a second FilterChanged.
			/// </summary>
			private void OnFilterPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(SingleMessageTypeFilter.IsEnabled))
					FilterChanged?.Invoke(this, EventArgs.Empty);
				//At least one of the filters should be enabled all the time
				if (!Errors.IsEnabled && !Warnings.IsEnabled && !Messages.IsEnabled)
					Errors.IsEnabled = true;

			}

			public bool ShowAllNodes => Errors.IsEnabled && Warnings.IsEnabled && Messages.IsEnabled;

			public event EventHandler FilterChanged;

			SingleMessageTypeFilter GetFilterForType(ParsedBuildMessageType type)
			{
				switch (type)
				{
					case ParsedBuildMessageType.Error:
						return Errors;
					case ParsedBuildMessageType.Warning:
						return Warnings;
					case ParsedBuildMessageType.Note:
						return Messages;
					default:
						return null;
				}
			}

			public FilterResult ApplyFilterToNode(BuildMessageNodeBase node)
			{
				if (node is BuildMessageNode bmn)
					return FilterResult.Create(GetFilterForType(bmn.Record.Level)?.IsEnabled ?? true ? ProgressPhase.Start : ProgressPhase.Build);
				else
					return FilterResult.Create(ProgressPhase.Start);

			}

			internal void IncrementCount(ParsedBuildMessageType type)
			{
				// Levels other than error, warning and note are not counted.
				var filter = GetFilterForType(type);
                if (filter != null)
                    filter.ItemCount++;
            }

			internal void ResetCounts()
			{
				Errors.ItemCount = 0; 
				Warnings.ItemCount = 0;
				Messages.ItemCount = 0;
			}
		}

	}
}

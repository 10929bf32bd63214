/*
 * Backs an editor for a sheet of regular-expression rules. It builds a tree of group, fixed-set
 * and rule nodes from a loaded sheet, lets the user edit each rule's pattern and its
 * group-to-field mappings, and writes the tree back out as a new sheet. One shared test buffer
 * holds sample lines: on each selection change the buffer's text is saved into the old node and
 * the new node's lines are loaded. Whenever the selected rule or the text changes, the rule is run
 * over those lines to fill a result tree and a summary. Edits go through MarkUnsaved, which reruns
 * matching unless a recalculation lock is held, and a nested AIEditor runs a background assistant
 * that proposes or repairs a rule.
 */
using Dravidor;
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Processes;
using MeldeTia.Tools;
using MeldeTia.Tasks;
using GardaTec;
using System.Windows.Input;
using ZalmeZa.RegularExpressions;
using System.ComponentModel;
using System.Text.RegularExpressions;
using ObroVex.Engine;
using System.Windows.Controls;
using ObroVex.GUI.ToolWindows;
using ObroVex.GUI.Models;
using System.Linq.Expressions;
using MeldeTia.Controls;
using ObroVex.GUI.RegexEditor;

public class RegexEditorViewModel : ObservableBase
{
	readonly AIEngine _mainModel;
	readonly TextBuffer _linesModel;
	readonly DocumentRenderer _linesView;
	/// <summary>
	/// Schemas from the sheet keyed by ID, with a null ID stored under the empty key; rule nodes
	/// and AddPredefinedRules look schemas up here.
	/// </summary>
	readonly Dictionary<string, RegularExpressionSchema> _schemasByName;
	private readonly AIEditor _itemModel;
	readonly NodeStore<RegexTreeNode> _tree = new NodeStore<RegexTreeNode>();
	public NodeStore<RegexTreeNode> Tree => _tree;

	/// <summary>
	/// Appends one node per sheet item to addTo, each with folder as its parent link; items of any
	/// other type are skipped. The group and fixed-set node constructors call back into this for
	/// their own children, so a nested sheet is built recursively.
	/// </summary>
	void PopulateTree(RegularExpressionSheet.Item[] items, IList<RegexTreeNode> addTo, RegexTreeNode folder = null)
	{
		foreach (var item in items.EnsureNotNull())
		{
			if (item is RegularExpressionSheet.RuleGroup rg)
				addTo.Add(new RuleGroupNode(this, rg, folder));
			else if(item is RegularExpressionSheet.FixedRuleSet fr)
				addTo.Add(new FixedSetNode(this, fr, folder));
			else if (item is RegularExpressionSheet.Rule rr)
				addTo.Add(new RuleNode(this, rr, folder));
		}
	}


	/// <summary>
	/// Converts each node back to a sheet item, in order. Group and fixed-set nodes call this again
	/// on their children, so the whole subtree is exported.
	/// </summary>
	public RegularExpressionSheet.Item[] ExportItems(IList<RegexTreeNode> tree)
	{
		List<RegularExpressionSheet.Item> res = new();
		foreach (var item in tree)
			res.Add(item.ToSheetItem());

		return res.ToArray().NullIfEmpty();
	}

	/// <summary>
	/// Text shown above the match list; AddMatchingDetails replaces it with a match count or an
	/// error message.
	/// </summary>
	private string _testSummary = "View regex matches";
	private readonly NodeStore<ParsedMessageNode> _parsedMessageTree = new();

	public Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer TestLines => _linesView;

	public string TestSummary
	{
		get{ return _testSummary; }
		private set
		{
			_testSummary = value;
			OnPropertyChanged(nameof(TestSummary));
		}
	}

	public NodeStore<ParsedMessageNode> ParsedMessageTree => _parsedMessageTree;
	public AIEditor AIEditModel => _itemModel;

	/// <summary>
	/// Schemas are indexed before the tree is populated because each rule node's constructor looks
	/// up its schema in _schemasByName.
	/// </summary>
	public RegexEditorViewModel(AIEngine mainModel, RegularExpressionSheet sheet, ILineProvider lineProvider, string title)
	{
		_schemasByName = sheet.Schemas.EnsureNotNull().ToOverridingDictionary(x => x.ID ?? "");
		_mainModel = mainModel;
		_title = title;
		_itemModel = new AIEditor(this);
		if (sheet.Items != null)
			PopulateTree(sheet.Items, Tree.Nodes);
		_linesModel = new TextBuffer(null);
		_linesView = new DocumentRenderer(lineProvider, _linesModel, false, null, null);
		// Buffer changes are handled on the UI thread; loads done by this class are tagged with
		// ProgrammaticSource so that they don't count as edits.
		_linesModel.ContentChanged.Subscribe(OnTestLinesChanged, HandlerOptions.UIThread);

		ParsedMessageTree.SelectionChanged += ParsedMessageTreeItemModel;
		Tree.SelectionChanged += OnRegexSelectionChanged;

		foreach (var item in Tree.Nodes)
			item.RefreshCheckState();
	}


	/// <summary>
	/// Rules whose parent is a fixed set with a layout share that set's test lines, so the set is
	/// returned in their place; any other node, or null, is returned unchanged. Example: a rule
	/// under a fixed set with layout "A" yields the set, while a rule under a group yields the rule
	/// itself.
	/// </summary>
	RegexTreeNode FindParentFixedRuleSet(RegexTreeNode node)
	{
		if (node?.Parent2 is FixedSetNode fixedSet && fixedSet.fixedLayout != null)
			return fixedSet;

		return node;
	}

	bool _showTestLines;

	public bool ShowTestLines
	{
		get { return _showTestLines; }
		private set
		{
			_showTestLines = value;
			OnPropertyChanged(nameof(ShowTestLines));
		}
	}

	public RuleNode SelectedRegexNode => Tree.SelectedNode as RuleNode;

	/// <summary>
	/// The previous node's text must be saved before the new node's lines are loaded, or the
	/// buffer's content would be overwritten and lost. Matching only runs for rule nodes, and the
	/// AI controls are hidden on every selection change.
	/// </summary>
	void OnRegexSelectionChanged(object s, SelectionChangedArgs<RegexTreeNode, SelectionInfo> e)
	{
		OnPropertyChanged(nameof(SelectedRegexNode));
		
		var prevParsedItem = FindParentFixedRuleSet(e.HistoricValue);
		if (prevParsedItem != null)
			prevParsedItem.TestLines2 = _linesModel.GetAllContent(false);

		var parsedItem = FindParentFixedRuleSet(e.CurrentValue);
		if (parsedItem != null)
			_linesModel.SetContent(ProgrammaticSource.Instance, new[] { DocumentRun.FromText(string.Join("\n", parsedItem.TestLines2 ?? new string[0]), ContentFormat.PlainText) });

		AIEditModel.SelectedNode = e.CurrentValue as RuleNode;
		if (e.CurrentValue is RuleNode)
			AddMatchingDetails();

		ShowTestLines = e.CurrentValue is RuleNode;
		AIEditModel.AreAIControlsVisible = false;
	}


	/// <summary>
	/// Selecting a result line pushes that line's captures into the rule's group slots, so each
	/// slot shows the value it captured.
	/// </summary>
	private void ParsedMessageTreeItemModel(object sender, SelectionChangedArgs<ParsedMessageNode, SelectionInfo> e)
	{
		e.CurrentValue?.Rule.UpdateGroupValues(e.CurrentValue?.CurrentMatch);
	}

	/// <summary>
	/// Only changes not tagged with the shared ProgrammaticSource instance are treated as user
	/// edits.
	/// </summary>
	private void OnTestLinesChanged(TextBuffer buffer, EditorEventArgs args)
	{
		if (args.Source != ProgrammaticSource.Instance)
			MarkUnsaved();
	}

	public event Action<RegularExpressionSchema> SchemaChanged;
	public RegularExpressionSchema CurrentSchema { get; private set; }
	/// <summary>
	/// Runs the selected rule over every non-empty test line and rebuilds the result tree. Because
	/// empty lines are dropped first, result indexes count only non-empty lines: for a buffer "a",
	/// "", "b", line "b" gets index 1. The node's schema is required, and so is a pattern; if
	/// either is missing, the exception is caught below and its message becomes the summary.
	/// </summary>
	void AddMatchingDetails()
	{
		var node = Tree.SelectedNode as RuleNode;
		var rule = node?.ToRule();
		var lines = _linesModel.GetAllContent(false).Where(l => !string.IsNullOrEmpty(l)).ArraySelect(l => new InputLine { Text = l });

		try
		{
			var schema = node?.schema ?? throw new Exception("Missing regex schema");
			CurrentSchema = schema;
			SchemaChanged?.Invoke(schema);

			if (string.IsNullOrEmpty(rule?.RegularExpression))
				throw new Exception("Missing regex");

			var expr = rule.CreateRegex();
			List<ParsedMessageNode> resultItems = new();

			for (int i = 0; i < lines.Length; i++)
			{
				try
				{
					// An exception while processing one line is caught inside the loop, so it
					// skips only that line and matching continues with the next one.
					var match = expr.Match(lines[i].Text);
					if (!match.Success)
						continue;

					// The lines are held in an array of structs, so writing through lines[i]
					// updates the stored element rather than a copy.
					if (lines[i].Matches == null)
						lines[i].Matches = new List<MatchResult>();

					// Maps each schema field name to its position. Each mapping copies its capture
					// group's value into the slot for its field, and mappings naming a field that
					// is not in the schema are dropped. Example: fields [File, Line] and mapping
					// {Field = Line, GroupIndex = 2} set values[1] to the text of group 2.
					var fieldIndexes = Enumerable.Range(0, schema.Fields.Length).ToOverridingDictionary(x => schema.Fields[x].Name, x => x);
					string[] values = new string[schema.Fields.Length];
					foreach (var mapping in rule.Mappings.EnsureNotNull())
					{
						string value = match.Groups[mapping.GroupIndex].Value;
						if (fieldIndexes.TryGetValue(mapping.Field ?? "", out int fieldIndex))
							values[fieldIndex] = value;
					}

					var result = new MatchResult { Values = values };
					lines[i].Matches.Add(result);
					resultItems.Add(new ParsedMessageNode(this, i, lines[i].Text, node, result, match));
				}
				catch (Exception)
				{
				}
			}

			// The result list is replaced in one step while refresh is suspended.
			using (_parsedMessageTree.SuspendRefresh(false))
			{
				_parsedMessageTree.Nodes.Clear();
				foreach (var x in resultItems)
					_parsedMessageTree.Nodes.Add(x);
			}

			// For example, 3 matches among 5 non-empty lines gives "3/5 lines match the regular
			// expression".
			TestSummary = string.Format("{0}/{1} lines match the regular expression", resultItems.Count, lines.Length);
		}
		catch (Exception ex)
		{
			// A missing schema, a missing pattern or an invalid pattern clears the results and
			// shows the exception text instead.
			_parsedMessageTree.Nodes.Clear();
			TestSummary = ex.Message;
		}
	}

	bool _unsaved;
	private readonly string _title;
	/// <summary>
	/// Counts nested LockRecalculation scopes. While it is above zero, MarkUnsaved only sets the
	/// flag, and leaving the last scope runs matching once.
	/// </summary>
	int RecalculationLock;
	private RegexTestingToolWindow.ModelImpl _toolWindowModel;

	/// <summary>
	/// Every set raises both the property change and UnsavedStateChanged, even when the value is
	/// the same.
	/// </summary>
	public bool IsUnaved
	{
		get { return _unsaved; }
		private set
		{
			_unsaved = value;
			OnPropertyChanged(nameof(IsUnaved));
			UnsavedStateChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public string Title => _title;

	public event EventHandler UnsavedStateChanged;

	/// <summary>
	/// Called by every editing path, so the result list follows each change to a rule unless a lock
	/// defers it.
	/// </summary>
	public void MarkUnsaved()
	{
		IsUnaved = true;
		if (RecalculationLock == 0)
			AddMatchingDetails();
	}

	/// <summary>
	/// Pair this with a using block: disposing the result calls LeaveRecalculationLock, which
	/// undoes the increment.
	/// </summary>
	IDisposable LockRecalculation()
	{
		RecalculationLock++;
		return new ActionDisposable(LeaveRecalculationLock);
	}

	/// <summary>
	/// Walks up from the selection to the nearest group and inserts the new node there, or at the
	/// top level if no group encloses it. A rule selected inside a fixed set inside a group
	/// therefore gets its new sibling in the group. Selecting the new node fires
	/// OnRegexSelectionChanged, which swaps the test lines and, for a rule, reruns matching.
	/// </summary>
	public RegexTreeNode AddNewNode(NodeKind type)
	{
		var ps = Tree.SelectedNode;
		while (ps != null && !(ps is RuleGroupNode))
			ps = ps.Parent2;

		RegexTreeNode newItem;
		using (Tree.SuspendRefresh(false))
		{
			if (type == NodeKind.Group)
				newItem = new RuleGroupNode(this, new RegularExpressionSheet.RuleGroup() { Name = "New Group" }, ps);
			else if (type == NodeKind.FixedSet)
			{
				var set = new RegularExpressionSheet.FixedRuleSet() { Name = "New Set", FixedLayout = "MultiLineMessage" };
				AddPredefinedRules(set);
				newItem = new FixedSetNode(this, set, ps);
			}
			else
				newItem = new RuleNode(this, new RegularExpressionSheet.Rule() { Name = "New Regex", SchemaID = "BuildMessage" }, ps);
			newItem.RefreshCheckState();
			MarkUnsaved();
			(ps?.ChildNodes ?? Tree.Nodes).Add(newItem);
			newItem.UpdateRenamingState(RenameAction.StartRenaming);
			Tree.SelectedNode = newItem;
			return newItem;
		}

	}

	/// <summary>
	/// Creates one rule per schema whose ID starts with the layout name plus a dot, named after the
	/// schema's title. For layout "A", schema "A.B" qualifies but "AB" does not. The rules follow
	/// the dictionary's enumeration order.
	/// </summary>
	private void AddPredefinedRules(RegularExpressionSheet.FixedRuleSet parser)
	{
		var fixedLayout = parser.FixedLayout + ".";
		parser.Rules = _schemasByName.Where(x => x.Key.StartsWith(fixedLayout)).Select(x => new RegularExpressionSheet.Rule()
		{
			Name = x.Value.Title,
			SchemaID = x.Key,
		}).ToArray();
	}

	/// <summary>
	/// Saves the buffer into the selected node (or its fixed set) first, so the sheet includes test
	/// text typed since the last selection change. Schemas are written back as they were loaded,
	/// and clearModifiedFlag resets the unsaved state after a save.
	/// </summary>
	public RegularExpressionSheet BuildSheet(bool clearModifiedFlag)
	{
		var selPage = FindParentFixedRuleSet(Tree.SelectedNode);
		if (selPage != null)
			selPage.TestLines2 = _linesModel.GetAllContent(false);
		var sheet = new RegularExpressionSheet();
		sheet.Schemas = _schemasByName.Values.ToArray();
		sheet.Items = ExportItems(Tree.Nodes);
		if (clearModifiedFlag)
			IsUnaved = false;

		return sheet;
	}

	public void OnSettingsChanged(FocusState state)
	{
	}

	public void OpenTestingWindow()
	{
		// The cast throws if the window returned for this type is not a ModelImpl.
		_toolWindowModel = (RegexTestingToolWindow.ModelImpl)_mainModel.ToolWindowRoot.ShowToolWindow(AIToolWindowType.RegexTesting, ToolWindowActivationFlags.Activate);
		_toolWindowModel.InnerModel = this;
	}

	/// <summary>
	/// Replaces the buffer without marking the sheet unsaved. Showing the AI controls reloads the
	/// model list and picks a model, and then an AI edit starts, which throws if no rule is
	/// selected or no model is available.
	/// </summary>
	public void SetTestLines(string[] lines)
	{
		_linesModel.SetContent(ProgrammaticSource.Instance, new[] { DocumentRun.FromText(string.Join("\n", lines ?? new string[0]), ContentFormat.PlainText) });
		AIEditModel.AreAIControlsVisible = true;
		AIEditModel.RunAIEdit();
	}


	private void LeaveRecalculationLock()
	{
		// Only the exit of the outermost lock reruns matching.
		if (--RecalculationLock == 0)
			AddMatchingDetails();
	}

	/// <summary>
	/// Base node that keeps its own parent link in Parent2, used for detaching, the fixed-set
	/// lookup and the search for an enclosing group. It also keeps a per-node set of test lines.
	/// </summary>
	public abstract class RegexTreeNode : CheckableTreeNode<RegexTreeNode, CacheScope>, IEditableItem
	{
		protected readonly RegexEditorViewModel owner;
		private RegexTreeNode _parent;

		private string[] _testLines;

		public abstract RegularExpressionSheet.Item ToSheetItem();

		public RegexTreeNode Parent2
		{
			get => _parent;
			internal set => _parent = value;
		}

		public string[] TestLines2 { get => _testLines; set => _testLines = value; }

		public RegexTreeNode(RegexEditorViewModel model, string name, RegexTreeNode parent = null) : base(CacheScope.Highlight, name, null)
		{
			this.owner = model;
			this.Parent2 = parent;
		}

		/// <summary>
		/// Removes the node from its parent's children, or from the root list if it has no parent,
		/// then marks the sheet unsaved and clears the link.
		/// </summary>
		public override void DetachFromParent()
		{
			if (Parent2 != null)
				Parent2.ChildNodes.Remove(this);
			else
				owner.Tree.Nodes.Remove(this);
			owner.MarkUnsaved();
			Parent2 = null;
		}
	}

	public class RuleGroupNode : RegexTreeNode
	{
		public RuleGroupNode(RegexEditorViewModel model, RegularExpressionSheet.RuleGroup group, RegexTreeNode parent = null) : base(model, group.Name, parent)
		{
			// Builds child nodes recursively with this node as their parent.
			model.PopulateTree(group.Children, this.ChildNodes, this);
		}

		public override object Icon => RegexTreeIcons.Folder;

		public override RegularExpressionSheet.Item ToSheetItem()
		{
			return new RegularExpressionSheet.RuleGroup() { Name = Name, Children = owner.ExportItems(ChildNodes) };
		}
	}

	/// <summary>
	/// The layout is fixed when the node is created. The enabled flag is the node's check state and
	/// is written back on export.
	/// </summary>
	public class FixedSetNode : RegexTreeNode
	{
		public readonly string fixedLayout;
		private bool _isEnabled;

		public FixedSetNode(RegexEditorViewModel model, RegularExpressionSheet.FixedRuleSet set, RegexTreeNode parent = null) : base(model, set.Name, parent)
		{
			fixedLayout = set.FixedLayout;
			TestLines2 = set.TestLines;
			_isEnabled = set.IsEnabled;
			model.PopulateTree(set.Rules, ChildNodes, this);
		}

		public override object Icon => RegexTreeIcons.FixedSet;

		/// <summary>
		/// Only Rule items are kept among the exported children. Rules is null when there are no
		/// children, because ExportItems then yields null.
		/// </summary>
		public override RegularExpressionSheet.Item ToSheetItem() => new RegularExpressionSheet.FixedRuleSet() { Name = Name, FixedLayout = fixedLayout, TestLines = TestLines2, Rules = owner.ExportItems(ChildNodes)?.OfType<RegularExpressionSheet.Rule>().ToArray(), IsEnabled = _isEnabled, };

		protected override bool? ComputeCheckState()
		{
			return _isEnabled;
		}

		/// <summary>
		/// A definite value updates the flag; an indeterminate (null) value leaves it unchanged but
		/// still marks the sheet unsaved.
		/// </summary>
		protected override void SetVisibleCheckState(bool? value, bool isManualAction)
		{
			if (value.HasValue)
				_isEnabled = value.Value;
			owner.MarkUnsaved();
            base.SetVisibleCheckState(value, isManualAction);
        }
    }

	public struct InputLine
	{
		public string Text;
		public List<MatchResult> Matches;
		public override string ToString()
		{
			return Text;
		}
	}

	/// <summary>
	/// Edits one rule. _template is the loaded rule and supplies any fields not edited here.
	/// _mappings holds one slot per capture group, with group n stored at index n - 1. _groupCount
	/// is the number of groups in the current pattern.
	/// </summary>
	public class RuleNode : RegexTreeNode
	{
		private readonly RegularExpressionSheet.Rule _template;
		private GroupSlot[] _mappings;
		private string _overrideRegex;
		private bool _isEnabled;
		private int _groupCount;
		const string DefaultField = "-";
		private StatusReport _parsingError;

		public string Expression
		{
			// Falls back to the template's pattern while no override is set.
			get => _overrideRegex ?? _template.RegularExpression;
			set
			{
				this._overrideRegex = value;
				OnPropertyChanged(nameof(Expression));
				OnPropertyChanged(nameof(HasExpression));
				// Recounts groups and creates slots for any new groups before marking the sheet
				// unsaved, so the rerun of matching sees current slots.
				RecalculateMappings();
				owner.MarkUnsaved();
			}
		}

		public bool HasExpression
		{
			get => !string.IsNullOrEmpty(Expression);
		}

		public override string Name { 
			get => base.Name;
			set
			{
				base.Name = value;
				owner.MarkUnsaved();
			}
		}

		public string Title => schema?.Title;
		public string Description => schema?.Description;


		public readonly RegularExpressionSchema schema;

		/// <summary>
		/// Slot i receives the text of capture group i + 1, because group 0 is the whole match. A
		/// null or failed match clears the value in every slot.
		/// </summary>
		internal void UpdateGroupValues(Match g)
		{
			if (g != null && g.Success)
				for (int i = 0; i < _mappings.Length; i++)
				{
					if (i < g.Groups.Count)
						_mappings[i].LastKnownValue = g.Groups[i + 1].Value;
				}
			else
				foreach (var m in _mappings)
					m.LastKnownValue = null;
		}

		/// <summary>
		/// Exposes only the first _groupCount slots. The array never shrinks, so slots left from a
		/// pattern with more groups stay hidden but are still written by ToRule.
		/// </summary>
		public IChoicePrompt[] Mappings
		{
			get
			{
				IChoicePrompt[] res = _mappings.Take(_groupCount).ToArray();
				return res;
			}
		}

		List<RegularExpressionSheet.Rule> _stepBackHistory = new List<RegularExpressionSheet.Rule>();
		List<RegularExpressionSheet.Rule> _stepForwardHistory = new List<RegularExpressionSheet.Rule>();

		public RuleNode(RegexEditorViewModel model, RegularExpressionSheet.Rule rule, RegexTreeNode parent = null) : base(model, rule.Name, parent)
		{
			_template = rule;
			// A rule with no SchemaID looks up the empty key; if no schema is found, the group
			// slots offer only DefaultField.
			schema = model._schemasByName.GetOrDefault(rule.SchemaID ?? "");
			TestLines2 = rule.TestLines;
			AssignRule(rule);
		}

		/// <summary>
		/// Also used by StepHistory to restore a whole earlier rule. The slot array is sized to the
		/// largest group index, and gaps are filled with DefaultField by RecalculateMappings.
		/// Example: a single mapping {GroupIndex = 3, Field = "File"} gives three slots, where slot
		/// 2 is "File" and slots 0 and 1 are "-".
		/// </summary>
		private void AssignRule(RegularExpressionSheet.Rule rule)
		{
			this._overrideRegex = rule.RegularExpression;
			this._isEnabled = rule.IsEnabled;
			_mappings = new GroupSlot[rule.Mappings?.MaxOrDefault(x => x.GroupIndex) ?? 0];
			foreach (var m in (rule.Mappings ?? new RegularExpressionSheet.FieldMapping[0]))
				if (m.GroupIndex > 0)
					_mappings[m.GroupIndex - 1] = new GroupSlot(owner, schema, m.GroupIndex - 1, m.Field);
			RecalculateMappings();
			OnPropertyChanged(nameof(Expression));
			OnPropertyChanged(nameof(HasExpression));
		}

		public StatusReport ErrorMessage
		{
			get => _parsingError;
			private set
			{
				_parsingError = value;
				OnPropertyChanged(nameof(ErrorMessage));
			}
		}

		/// <summary>
		/// Compiles the pattern only to find its highest group number. For "(a)(?&lt;x&gt;b)" the
		/// numbers are 0, 1, 2, so _groupCount is 2. On a parse error the message is stored and the
		/// previous count is kept. The array then grows if needed, and every empty slot gets a
		/// DefaultField slot.
		/// </summary>
		private void RecalculateMappings()
		{
			try
			{
				var n = new Regex(Expression ?? "").GetGroupNumbers();
				_groupCount = n.Where(x => x > 0).MaxOrDefault(x => x).GetValueOrDefault();
				ErrorMessage = null;
			}
			catch (Exception ex)
			{
				ErrorMessage = new StatusReport(ex);
			}
			if ((_mappings?.Length ?? 0) < _groupCount)
				Array.Resize(ref _mappings, _groupCount);

			for (int i = 0; i < _mappings.Length; i++)
				_mappings[i] = _mappings[i] ?? new GroupSlot(owner, schema, i, DefaultField);

			OnPropertyChanged(nameof(Mappings));
		}

		public override object Icon => RegexTreeIcons.Regex;

		/// <summary>
		/// Starts from a shallow clone of the template and overwrites the edited fields. Slots left
		/// empty or set to DefaultField produce no mapping, and each written mapping uses its slot
		/// index plus one as the group index.
		/// </summary>
		public RegularExpressionSheet.Rule ToRule()
		{
			var rule = this._template.ShallowClone();
			rule.Name = Name;
			rule.RegularExpression = Expression;
			rule.TestLines = TestLines2;
			rule.IsEnabled = _isEnabled;
			List<RegularExpressionSheet.FieldMapping> mappings = new List<RegularExpressionSheet.FieldMapping>();
			for (int i = 0; i < _mappings.Length; i++)
			{
				string f = _mappings[i].SelectedField;

				if (!string.IsNullOrEmpty(f) && f != DefaultField)
					mappings.Add(new RegularExpressionSheet.FieldMapping() { Field = f, GroupIndex = i + 1 });
			}

			rule.Mappings = mappings.ToArray();
			return rule;
		}

		public override RegularExpressionSheet.Item ToSheetItem()
		{
			return ToRule();
		}

		protected override bool? ComputeCheckState()
		{
			return _isEnabled;
		}


		protected override void SetVisibleCheckState(bool? value, bool isManualAction)
		{
			if (value.HasValue)
				_isEnabled = value.Value;
			owner.MarkUnsaved();
			base.SetVisibleCheckState(value, isManualAction);
		}

		public bool CanStepBack => _stepBackHistory.Count > 0;
		public bool CanStepForward => _stepForwardHistory.Count > 0;

		/// <summary>
		/// Saves the current rule for undo only if it has a pattern, and clears redo. Changing the
		/// pattern and each slot's selection all call MarkUnsaved, so they run under a
		/// recalculation lock, and matching runs once when the lock is released. Slot i takes the
		/// assistant's i-th field name, or DefaultField if it gave none.
		/// </summary>
		internal void ApplyAIResult(RegexAIAssistant.Result results)
		{
			try
			{
				if (!string.IsNullOrEmpty(Expression))
					_stepBackHistory.Add(ToRule());

				_stepForwardHistory.Clear();
				OnPropertyChanged(nameof(CanStepBack));
				OnPropertyChanged(nameof(CanStepForward));
			}
			catch { }

			using (owner.LockRecalculation())
			{
				Expression = results.FixedRegex;
				if (_mappings == null)
					return;

				for (int i = 0; i < _mappings.Length; i++)
				{
                    _mappings[i].Selection = results.FieldMappings.TryGet(i) ?? DefaultField;
				}
			}
		}

		/// <summary>
		/// Moves the current rule onto the opposite history list and restores the popped one.
		/// Last() throws on an empty list; CanStepBack and CanStepForward report whether each list
		/// has entries.
		/// </summary>
		public void StepHistory(bool isBack)
		{
			RegularExpressionSheet.Rule res;

			if (isBack)
			{
				res = _stepBackHistory.Last();
				_stepBackHistory.RemoveAt(_stepBackHistory.Count - 1);
				_stepForwardHistory.Add(ToRule());
			}
			else
			{
				res = _stepForwardHistory.Last();
				_stepForwardHistory.RemoveAt(_stepForwardHistory.Count - 1);
				_stepBackHistory.Add(ToRule());
			}

			OnPropertyChanged(nameof(CanStepBack));
			OnPropertyChanged(nameof(CanStepForward));

			AssignRule(res);
		}

		/// <summary>
		/// A choice prompt for one capture group. The choices are DefaultField followed by the
		/// schema's field names, or only DefaultField when there is no schema.
		/// </summary>
		public class GroupSlot : ObservableBase, IChoicePrompt
		{
			private readonly RegexEditorViewModel _model;
			private readonly string[] _choices;
			private string _selectedField;
			private readonly string _title;
			private string _lastKnownValue;
			public string[] AvailableFields => _choices;

			public string SelectedField
			{
				get => _selectedField;
				set
				{
					// Only a real change raises the notification and marks the sheet unsaved.
					if (_selectedField != value)
					{
						_selectedField = value;
						OnPropertyChanged(nameof(SelectedField));
						_model.MarkUnsaved();
					}
				}
			}

			public string[] Choices => AvailableFields;

			public string Selection
			{
				get => _selectedField;
				set => SelectedField = value;
			}

			public string Title => _title;

			public string LastKnownValue
			{
				get => _lastKnownValue;
				internal set
				{
					_lastKnownValue = value;
					OnPropertyChanged(nameof(LastKnownValue));
				}
			}

			public GroupSlot(RegexEditorViewModel model, RegularExpressionSchema schema, int groupIndex, string selectedField)
			{
				this._model = model;
				// The title numbers groups from one, so slot index 0 shows "Group #1".
				_title = $"Group #{groupIndex + 1}";

				if (schema == null)
					_choices = new[] { DefaultField };
				else
					_choices = schema.Fields.EnsureNotNull().Select(f => f.Name).PrependSlow(DefaultField).ToArray();
				this._selectedField = selectedField;
			}
		}
	}

	/// <summary>
	/// Values are indexed by schema field position and are null where no mapping supplied a value.
	/// </summary>
	public struct MatchResult
	{
		public string[] Values;
	}

	public class ParsedMessageNode : TreeNodeBase3<ParsedMessageNode>, IParsedItem
	{
		readonly int _index;
		readonly RuleNode _item;
		readonly Match _match;
		readonly string[] _mappedValues;
		public int LineIndex => _index;
		public RuleNode Rule => _item;
		public Match CurrentMatch => _match;
		public string[] Values => _mappedValues;
		public string LineNumberText => (LineIndex + 1).ToString();		

		public ParsedMessageNode(RegexEditorViewModel model, int index, string line, RuleNode item, MatchResult mapping, Match m) : base(null)
		{
			this._index = index;
			_item = item;
			_match = m;
			_mappedValues = mapping.Values;
			// If there are no mapped values, for example when the schema has no fields, the raw
			// line text is shown as the single value.
			if (Values.IsNullOrEmpty())
				_mappedValues = new[] { line };
		}
	}

	/// <summary>
	/// A marker passed to SetContent so that OnTestLinesChanged can tell loads done by this class
	/// from typing; it is compared by reference.
	/// </summary>
	private class ProgrammaticSource : InsertInfo
	{
		public static InsertInfo Instance = new ProgrammaticSource();
	}

	public class AIEditor : ObservableBase
	{
		private RegexEditorViewModel _regexModel;
		private bool _areAIControlsVisible;
		private ShortlistedModelWrapper _selectedModel;
		private ShortlistedModelWrapper[] _models;
		private IRunningTask _runningTask;
		private string _aiInstructions;
		private RuleNode _selectedNode;

		public AIEditor(RegexEditorViewModel regexModel)
		{
			this._regexModel = regexModel;
		}

		/// <summary>
		/// Showing the controls reloads the model list, cancels any running task, and keeps the
		/// previously chosen model if its key is still present, otherwise choosing the first one.
		/// </summary>
		public bool AreAIControlsVisible
		{
			get => _areAIControlsVisible;
			set
			{
				_areAIControlsVisible = value;
				if (value)
				{
					var key = SelectedModel?.LanguageModel.Key;
					Models = ShortlistedModelWrapper.CreateFromConfiguration(_regexModel._mainModel.ModelStore.Models.Refresh());
					_runningTask?.Cancel();
					_runningTask = null;
					RefreshStatus();
					SelectedModel = Models.FirstOrDefault(m => m.LanguageModel.Key == key) ?? Models.FirstOrDefault();
				}
				OnPropertyChanged(nameof(AreAIControlsVisible));
				OnPropertyChanged(nameof(ShowAIEditButtons));
			}
		}

		public ShortlistedModelWrapper SelectedModel
		{
			get => _selectedModel;
			set
			{
				_selectedModel = value;
				OnPropertyChanged(nameof(SelectedModel));
			}
		}

		public ShortlistedModelWrapper[] Models
		{
			get => _models;
			set
			{
				_models = value;
				OnPropertyChanged(nameof(Models));
			}
		}

		public bool IsTaskRunning => _runningTask?.IsRunning ?? false;

		public string AIInstructions
		{
			get => _aiInstructions;
			set
			{
				_aiInstructions = value;
				OnPropertyChanged(nameof(AIInstructions));
			}
		}

		public StatusReport AITaskStatus => _runningTask?.StatusMessage;

		/// <summary>
		/// Edit buttons are offered only for a selected rule while the AI panel is closed.
		/// </summary>
		public bool ShowAIEditButtons => SelectedNode != null && !AreAIControlsVisible;

		public RuleNode SelectedNode
		{
			get => _selectedNode;
			internal set
			{
				_selectedNode = value;
				OnPropertyChanged(nameof(SelectedNode));
				OnPropertyChanged(nameof(ShowAIEditButtons));
			}
		}

		/// <summary>
		/// Checks its preconditions by throwing: no task may be running, a rule must be selected
		/// and a model chosen, and a rule that already has a pattern needs instructions. In the
		/// background, an empty pattern is generated from the likely input groups and an existing
		/// one is repaired. The completer applies the result only when it carries field mappings,
		/// then clears the instructions and reruns matching.
		/// </summary>
		public void RunAIEdit()
        {
			if (IsTaskRunning)
				throw new Exception("The task is already running");

			var p = _regexModel._mainModel;
			var node = _regexModel.Tree.SelectedNode as RuleNode ?? throw new Exception("Not editing a regex");
			var parser = node.schema;
			var model = SelectedModel?.LanguageModel ?? throw new Exception("Please select a model to use");
			var rule = node.ToRule();
			var instructions = AIInstructions;
			if (!string.IsNullOrEmpty(rule?.RegularExpression) && string.IsNullOrEmpty(AIInstructions))
				throw new Exception("Please provide for changing the regex");

			_runningTask = p.Dispatcher.RunBackgroundTaskWithInvokedCompleter<RegexAIAssistant.Result>(k =>
			{
				using (var assistant = new RegexAIAssistant(parser, _regexModel._linesModel.GetAllContent(false), p, model, instructions))
				{
					if (string.IsNullOrEmpty(rule?.RegularExpression))
					{
						var groups = assistant.GetLikelyInputGroups(k);
						return assistant.GenerateRegexFromGroups(k, groups);
					}

					return assistant.TryFixRegex(k, rule);
				}
			}, (k, result, ex) => {
				if (result.FieldMappings != null)
				{
					node.ApplyAIResult(result);
					_runningTask = null;
					RefreshStatus();
					AIInstructions = "";
					_regexModel.AddMatchingDetails();
				}
			}, new StatusReport("Staring...", -1d));

			// Status changes from the task refresh the running flag and status bindings.
			_runningTask.PropertyChanged += (b, a) => RefreshStatus();
			RefreshStatus();
		}



		void RefreshStatus()
		{
			OnPropertyChanged(nameof(IsTaskRunning));
			OnPropertyChanged(nameof(AITaskStatus));
		}

		internal void CancelTask()
		{
			_runningTask?.Cancel();
		}

		/// <summary>
		/// Moves the selected rule through its undo history; nothing happens when no rule is
		/// selected.
		/// </summary>
		public void StepSelectedNode(bool isBack)
		{
			SelectedNode?.StepHistory(isBack);
		}
    }

	/// <summary>
	/// AddNewNode creates a group for Group and a fixed set for FixedSet, and any other value
	/// creates a rule.
	/// </summary>
	public enum NodeKind
	{
		Regex,
		FixedSet,
		Group,
	}
}

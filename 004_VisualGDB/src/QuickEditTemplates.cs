/*
 * Builds an editable tree of quick edit templates from the global settings and, if present, the
 * workspace settings, and writes edited templates back to a settings store. The constructor fills
 * the tree through NodeFactory, which turns each stored item into a TemplateNode tagged with the
 * scope it came from. A TemplateNode keeps its own copies of the label, prompt and filters, and
 * each setter marks both the node and the owning tree as changed. WriteSheet then walks the
 * top-level nodes and keeps only those whose scope matches the one asked for, so each scope needs
 * its own call and store.
 */
using System;
using System.Linq;
using System.Reflection;
using MeldeTia.Trees.Presentable;
using ObroVex.Augmentations;
using ObroVex.GUI.Models.Augmentations;
using ZalmeZa.SymbolIndexes;
using ZalmeZa.Tools;

internal partial class QuickEditTemplates : SnippetTree
{
	public override string Title
	{
		get
		{
			return "Quick Edit Templates";
		}
	}

	/// <summary>
	/// Reflects over the public static fields of IndexableNameSubtype that carry a
	/// TemplateAttribute, pairing each field's name and label with its generalized symbol type;
	/// fields whose attribute label is null are dropped.
	/// </summary>
	private readonly TemplateInfo[] templates = typeof(IndexableNameSubtype)
		.GetFields(BindingFlags.Static | BindingFlags.Public)
		.Where(field => field.GetCustomAttributes(typeof(TemplateAttribute), false).Any())
		.Select(field => new TemplateInfo(
			field.Name,
			(field.GetCustomAttributes(typeof(TemplateAttribute), false).FirstOrDefault() as TemplateAttribute)?.Label,
			SymbolTypeMapper.ToGeneralizedSymbolType((IndexableNameSubtype)field.GetValue(null))))
		.Where(template => template.Label != null)
		.ToArray();

	public QuickEditTemplates(AIEngine host) : base(host)
	{
		ItemTree<AIQuickEditTemplateBody>.TreeGroup globalRoot = host.GlobalSettings.QuickEditTemplates.Data.Root;
		NodeFactory factory = new NodeFactory(this);
		// Global items go in first, then workspace items are appended to the same top-level
		// collection, with each node tagged with its source scope.
		factory.Populate(Tree.Nodes, globalRoot, null, EditableSnippetScope.Global);

		// Either the workspace template settings or their data may be null, and then only global
		// templates are shown.
		ItemTree<AIQuickEditTemplateBody>.TreeGroup? workspaceRoot = host.WorkspaceSettings.QuickEditTemplates?.Data?.Root;
		if (workspaceRoot.HasValue)
			factory.Populate(Tree.Nodes, workspaceRoot.Value, null, EditableSnippetScope.Workspace);

		SortNodes(Tree.Nodes, true);
		foreach (TreeNode node in Tree.Nodes)
			node.RefreshCheckState();
	}

	public TemplateInfo[] Templates
	{
		get
		{
			return templates;
		}
	}

	public void WriteSheet(SerializedFileStore<AIQuickEditTemplateSheet> store, EditableSnippetScope scope)
	{
		if (store == null)
			return;

		// The context collects only nodes whose scope equals the given scope, so saving global and
		// workspace templates takes two calls, one per store.
		SnapshotContext<AIQuickEditTemplateBody> context = new SnapshotContext<AIQuickEditTemplateBody>(default(ItemTree<AIQuickEditTemplateBody>.TreeGroup), scope);
		foreach (TreeNode node in Tree.Nodes)
			(node as EditableNode<AIQuickEditTemplateBody>)?.AppendTo(context);

		// The whole stored root is replaced by the rebuilt tree before saving, so items that are
		// no longer in the tree are not kept.
		store.Data.Root = context.Build();
		store.Save();
	}

	protected override TreeNode CreateNode(ItemKind itemType, TreeNode parent)
	{
		TreeNode result;
		switch (itemType)
		{
			case ItemKind.Group:
				result = new GroupNode<AIQuickEditTemplateBody>(this, new ItemTree<AIQuickEditTemplateBody>.TreeGroup { Name = "<New group>" }, parent);
				break;
			case ItemKind.Leaf:
				// A new template starts checked and gets a fresh Guid, which FindNode later uses
				// to match nodes.
				result = new TemplateNode(this, new ItemTree<AIQuickEditTemplateBody>.TreeItem { Label = "<New edit template>", Id = Guid.NewGuid(), IsChecked = true }, parent, GetEditScope());
				break;
			default:
				throw new ArgumentException(string.Format("Unsupported ItemType: {0}", itemType), "itemType");
		}
		return result;
	}

	private class NodeFactory : SnippetTree.NodeFactory<AIQuickEditTemplateBody>
	{
		private readonly QuickEditTemplates owner;

		public NodeFactory(QuickEditTemplates owner) : base(owner, null)
		{
			this.owner = owner;
		}

		/// <summary>
		/// Passes the scope given to Populate through to the node, and AppendTo later filters on
		/// it.
		/// </summary>
		protected override TreeNode CreateLeaf(TreeNode parent, ItemTree<AIQuickEditTemplateBody>.TreeItem item, EditableSnippetScope scope)
		{
			return new TemplateNode(owner, item, parent, scope);
		}
	}

	private partial class TemplateNode : EditableNode<AIQuickEditTemplateBody>, IEditableEditTemplateNode, ILabeled, IChangeNotifier, IEditableTreeNode, ITreeItem, IChangeNotifier2
	{
		private readonly QuickEditTemplates owner;
		private ItemTree<AIQuickEditTemplateBody>.TreeItem item;
		private readonly EntityFilter entityTypeFilter;
		private EditableSnippetScope scope;
		private LanguageFilter languageFilter;
		private string name;
		private string initialPrompt;

		/// <summary>
		/// Values are copied out of the item here, and edits change only these copies until
		/// AppendTo writes them back. If the stored instructions are not Simple, the prompt starts
		/// as null.
		/// </summary>
		public TemplateNode(QuickEditTemplates owner, ItemTree<AIQuickEditTemplateBody>.TreeItem item, TreeNode parent, EditableSnippetScope scope) : base(item.Label, owner, parent)
		{
			this.owner = owner;
			this.item = item;
			this.scope = scope;
			name = item.Label;
			initialPrompt = (item.Body.Instructions as AIQuickEditInstructions.Simple)?.Instructions;
			entityTypeFilter = new EntityFilter(owner.Templates) { SelectedEntityTypes = item.Body.TypeFilter };
			languageFilter = owner.FindLanguage(item.Description);
		}

		public Guid Id
		{
			get
			{
				return item.Id;
			}
		}

		public bool IsEnabled
		{
			get
			{
				return item.IsChecked;
			}
		}

		public EntityFilter EntityTypeFilter
		{
			get
			{
				return entityTypeFilter;
			}
		}

		public EditableSnippetScope CurrentScope
		{
			get
			{
				return scope;
			}
			set
			{
				scope = value;
				OnPropertyChanged("CurrentScope");
				MarkUnsaved();
			}
		}

		public LanguageFilter[] LanguageFilters
		{
			get
			{
				return owner.Languages;
			}
		}

		public LanguageFilter SelectedLanguageFilter
		{
			get
			{
				return languageFilter;
			}
			set
			{
				languageFilter = value;
				OnPropertyChanged("SelectedLanguageFilter");
				MarkUnsaved();
			}
		}

		/// <summary>
		/// Reads the stored flag rather than the edited visible state, which is written to the item
		/// only in AppendTo.
		/// </summary>
		protected override bool? ComputeCheckState()
		{
			return item.IsChecked;
		}

		public override object Icon
		{
			get
			{
				return GeneralizedSymbolType.Event;
			}
		}

		public override string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
				MarkUnsaved();
				OnPropertyChanged("Name");
			}
		}

		public string InitialPrompt
		{
			get
			{
				return initialPrompt;
			}
			set
			{
				initialPrompt = value;
				MarkUnsaved();
				OnPropertyChanged("InitialPrompt");
			}
		}

		/// <summary>
		/// Every edit also flags the whole editor as modified, so property setters must go through
		/// MarkUnsaved rather than assigning fields directly.
		/// </summary>
		protected override void MarkUnsaved()
		{
			base.MarkUnsaved();
			owner.RaiseTreeChanged();
		}

		public override void AppendTo(SnapshotContext<AIQuickEditTemplateBody> context)
		{
			// Nodes belonging to another scope are skipped, so one tree can be split across the
			// global and workspace stores.
			if (CurrentScope != context.scope)
				return;

			item.Label = name;
			// The instructions are always rewritten as Simple, which replaces any other
			// instruction kind the item held.
			item.Body.Instructions = new AIQuickEditInstructions.Simple { Instructions = initialPrompt };
			item.Body.TypeFilter = EntityTypeFilter.SelectedEntityTypes;
			item.Description = languageFilter.Value;
			// A null visible check state is saved as unchecked.
			item.IsChecked = VisibleCheckState.GetValueOrDefault();
			context.leaves.Add(item);
		}

		public override TreeNode FindNode(TreeNode other)
		{
			TemplateNode node = other as TemplateNode;
			// Matches on Id, so a renamed template still finds its counterpart.
			if (node != null && node.Id == Id)
				return this;
			return base.FindNode(other);
		}
	}
}

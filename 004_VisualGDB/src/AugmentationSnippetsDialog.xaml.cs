using System;
using System.Collections.Generic;
using System.Linq;
using ObroVex.Augmentations;
using MeldeTia.Trees.Presentable;
using ObroVex.GUI.Models.Augmentations;

partial class AITechniquesTree : SnippetTree
{
	public override string Title => @"AI Techniques";
	public AITechniquesTree(AIEngine model) : base(model)
	{
		var globalRoot = model.GlobalSettings.Techniques.Data.Root;
		var factory = new TechniqueNodeFactory(this);
		factory.Populate(Tree.Nodes, globalRoot, null, EditableSnippetScope.Global);
		var workspaceRoot = model.WorkspaceSettings.Techniques?.Data?.Root;
		// A missing workspace sheet leaves only global entries, and an empty root is not created.
		if (workspaceRoot.HasValue)
			factory.Populate(Tree.Nodes, workspaceRoot.Value, null, EditableSnippetScope.Workspace);

		// Sorting runs after every node for both scopes is in Tree.Nodes, so it can reach all
		// of them.
		SortNodes(Tree.Nodes, true);
		foreach (TreeNode item in Tree.Nodes)
			item.RefreshCheckState();
	}

	public void SaveToSheet(SerializedFileStore<AITechniqueSheet> builder, EditableSnippetScope scope)
	{
		if (builder == null)
			return;

		// Snapshots start from an empty group, so the saved root holds only nodes that pass
		// AppendTo for this scope.
		var ctx = new SnapshotContext<AITechniqueBody>(default(ItemTree<AITechniqueBody>.TreeGroup), scope);
		foreach (TreeNode el in Tree.Nodes)
			(el as EditableNode<AITechniqueBody>)?.AppendTo(ctx);
		
		// The whole root for this scope is replaced, so entries not added by AppendTo are dropped
		// from this file.
		builder.Data.Root = ctx.Build();
		builder.Save();
	}

	protected override TreeNode CreateNode(ItemKind itemType, TreeNode parentItem)
	{
		switch (itemType)
		{
			case ItemKind.Group:
				return new GroupNode<AITechniqueBody>(this, new ItemTree<AITechniqueBody>.TreeGroup() { Name = "<New group>" }, parentItem);
			case ItemKind.Leaf:
				// A fresh Guid gives the node its identity for FindNode, and the new node
				// starts checked.
				return new TechniqueNode(this, new ItemTree<AITechniqueBody>.TreeItem() { Label = "<New technique>", Id = Guid.NewGuid(), IsChecked = true }, parentItem, GetEditScope());
			default:
				throw new ArgumentException($"Unsupported ItemType: {itemType}", nameof(itemType));
		}
	}

	public void SelectTechnique(TagQuery query)
	{
		if (query == null)
			return;

		if (query.Tag != null)
		{
			// The search walks depth first in tree order and returns the first match, so with
			// duplicate tags the earlier entry is picked.
			foreach (var node in Tree.Nodes.OfType<EditableNode<AITechniqueBody>>())
			{
				var found = FindMatchingNode(node, query);
				if (found != null)
				{
					Tree.SelectedNode = found;
					return;
				}
			}
		}
	}

	private TreeNode FindMatchingNode(EditableNode<AITechniqueBody> node, TagQuery query)
	{
		var technique = node as TechniqueNode;
		if (technique != null)
		{
			if (technique.MatchesTag(query))
				return technique;
			return null;
		}

		var group = node as GroupNode<AITechniqueBody>;
		if (group != null)
		{
			foreach (var child in group.ChildSettings.OfType<EditableNode<AITechniqueBody>>())
			{
				var found = FindMatchingNode(child, query);
				if (found != null)
					return found;
			}
		}

		return null;
	}

	private class TechniqueNodeFactory : NodeFactory<AITechniqueBody>
	{
		private readonly AITechniquesTree _tree;

		public TechniqueNodeFactory(AITechniquesTree tree) : base(tree, null)
		{
			_tree = tree;
		}

		protected override TreeNode CreateLeaf(TreeNode parent, ItemTree<AITechniqueBody>.TreeItem item, EditableSnippetScope scope)
		{
			return new TechniqueNode(_tree, item, parent, scope);
		}
	}

	private partial class TechniqueNode : EditableNode<AITechniqueBody>, IEditableTechniqueNode, ILabeled, IChangeNotifier, IEditableTreeNode, ITreeItem, IChangeNotifier2
	{
		private readonly AITechniquesTree _tree;
		private ItemTree<AITechniqueBody>.TreeItem _Wrapped;
		public Guid TechniqueId => _Wrapped.Id;
		public bool IsActive => _Wrapped.IsChecked;
		private EditableSnippetScope _CurrentScope;

		public TechniqueNode(AITechniquesTree tree, ItemTree<AITechniqueBody>.TreeItem item, TreeNode parent, EditableSnippetScope scope) : base(item.Label, tree, parent)
		{
			_tree = tree;
			_Wrapped = item;
			_CurrentScope = scope;
			_Title = item.Label;
			_TagName = item.Body.TagName;
			_TechniqueText = item.Body.Text;
			_SelectedLanguageFilter = tree.FindLanguage(item.Description);
		}

		protected override bool? ComputeCheckState() => _Wrapped.IsChecked;

		public EditableSnippetScope CurrentScope { get { return _CurrentScope; } set {
				_CurrentScope = value;
				OnPropertyChanged(nameof(CurrentScope));
				MarkUnsaved();
			}
		}
		public LanguageFilter[] LanguageFilters => _tree.Languages;
		private LanguageFilter _SelectedLanguageFilter;
		public LanguageFilter SelectedLanguageFilter {
			get { return _SelectedLanguageFilter; }
			set {
				_SelectedLanguageFilter = value;
				OnPropertyChanged(nameof(SelectedLanguageFilter));
				MarkUnsaved();
			}
		}

		public override object Icon => AISnippetIcons.Technique;
		private string _Title;
		private string _TagName;
		private string _TechniqueText;

		public override string Name
		{
			get { return _Title; }
			set
			{
				_Title = value;
				MarkUnsaved();
				OnPropertyChanged(nameof(Name));
			}
		}
		public string TagName
		{
			get { return _TagName; }
			set
			{
				_TagName = value;
				MarkUnsaved();
				OnPropertyChanged(nameof(TagName));
			}
		}
		public string TechniqueText
		{
			get { return _TechniqueText; }
			set
			{
				_TechniqueText = value;
				MarkUnsaved();
				OnPropertyChanged(nameof(TechniqueText));
			}
		}

		protected override void MarkUnsaved()
		{
			base.MarkUnsaved();
			// Any edit marks the whole tree changed.
			_tree.RaiseTreeChanged();
		}

		public override void AppendTo(SnapshotContext<AITechniqueBody> ctx)
		{
			// Each node is written only into the sheet of its own scope, so saving one scope
			// leaves the other scope's nodes out.
			if (CurrentScope != ctx.scope)
				return;
			_Wrapped.Label = _Title;
			_Wrapped.Body.Text = _TechniqueText;
			_Wrapped.Body.TagName = _TagName;
			// The chosen language filter is stored in the Description field. It is read without a
			// null check, so a node saved with no filter selected throws here.
			_Wrapped.Description = _SelectedLanguageFilter.Value;
			// An indeterminate check state is saved as unchecked.
			_Wrapped.IsChecked = VisibleCheckState.GetValueOrDefault();
			ctx.leaves.Add(_Wrapped);
		}

		public override TreeNode FindNode(TreeNode other)
		{
			var technique = other as TechniqueNode;
			// Nodes with the same TechniqueId count as the same node even if their labels or tags
			// differ.
			if (technique != null && technique.TechniqueId == TechniqueId)
				return this;
			return base.FindNode(other);
		}

		public bool MatchesTag(TagQuery query)
		{
			// Matching compares the stored body tag, not the edited _TagName, so edits count only
			// after AppendTo has copied them back. A leading '@' on the stored tag is ignored, but
			// the query tag is compared as given.
			if (_Wrapped.Body.TagName?.TrimStart('@') == query.Tag.Tag)
				return true;
			// A null or empty tag falls back to the label.
			if (string.IsNullOrEmpty(_Wrapped.Body.TagName) && _Wrapped.Label == query.Tag.Tag)
				return true;		//Empty tag name is equivalent to a tag that matches the friendly name of a technique

			return false;
		}

	}
}

/*
 * Holds an editable tree of snippet nodes in which folder nodes (ISnippetFolder) sort ahead of
 * other nodes and otherwise by case-insensitive name. A subclass supplies CreateNode. Its
 * NodeFactory fills a node list from an ItemTree group hierarchy, reusing any node that already
 * exists with the same name in the same list. GroupNode.AppendTo walks the nodes back into a
 * SnapshotContext to rebuild that hierarchy. Adding, detaching and dropping nodes always re-attach
 * them under the nearest folder ancestor, or at the root, then raise TreeChanged.
 */
using ObroVex.GUI.Models.Augmentations;
using MeldeTia.Trees.Presentable;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

public abstract partial class SnippetTree : ObservableBase
{
	public abstract string Title { get; }
	public event EventHandler TreeChanged;
	private readonly AIEngine _project;
	private readonly LanguageFilter[] _languages;
	private readonly bool _hasWorkspace;

	public SnippetTree(AIEngine project)
	{
		_project = project;
		// Languages are ordered by upper-cased display name, so the order ignores case; an "All
		// languages" entry with a null value is placed first.
		_languages = project.LanguageRegistry.GetSupportedLanguages().OrderBy(l => l.DisplayName.ToUpper()).PrependSlow(new LanguageFilter(null, "All languages")).ToArray();
		// Evaluated once, so HasWorkspace does not follow later changes to the workspace rules.
		_hasWorkspace = project.Workspace.DownloadedWorkspaceRules != null;
	}

	protected EditableSnippetScope GetEditScope() => EditableSnippetScope.Global;

	protected abstract SnippetTree.TreeNode CreateNode(SnippetTree.ItemKind type, SnippetTree.TreeNode parentNode);

	readonly NodeFilterManager<SnippetTree.TreeNode> _settings = new NodeFilterManager<SnippetTree.TreeNode>(true);
	public NodeFilterManager<SnippetTree.TreeNode> Tree => _settings;

	public void SortNodes(IObservableList<SnippetTree.TreeNode> tree, bool isRecursive)
	{
		tree.Sort(CompareNodes);
		// Recursion only descends into nodes that have children; the non-recursive form re-sorts a
		// single level after one insertion.
		if (isRecursive)
			foreach (var e in tree)
				if (e.ChildSettings.Count > 0)
					SortNodes(e.ChildSettings, isRecursive);
	}

	static int CompareNodes(SnippetTree.TreeNode left, SnippetTree.TreeNode right)
	{
		// Folders come before non-folders whatever their names, so folder "zeta" precedes leaf
		// "Alpha".
		if (left is ISnippetFolder && !(right is ISnippetFolder))
			return -1;
		if (!(left is ISnippetFolder) && right is ISnippetFolder)
			return 1;
		return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
	}

	public void RaiseTreeChanged()
	{
		TreeChanged?.Invoke(this, EventArgs.Empty);
	}

	public virtual void OnInitialized()
	{
	}

	public void AddNode(SnippetTree.ItemKind kind)
	{
		SnippetTree.TreeNode node = _settings.SelectedNode;
		// Climbs from the selection to the nearest folder; a selected leaf adds its new sibling to
		// that leaf's folder, and no folder means the root list.
		while (node != null && !(node is ISnippetFolder))
			node = node.Parent;
		using (_settings.SuspendRefresh(false))
		{
			var sett = CreateNode(kind, node);
			sett.RefreshCheckState();

			RaiseTreeChanged();

            // A null folder means the node goes into the root list of the manager.
            var parent = node?.ChildSettings ?? _settings.Nodes;
			parent.Add(sett);
			SortNodes(parent, false);

			// The new node is sorted into place first and then put straight into renaming.
			sett.UpdateRenamingState(RenameAction.StartRenaming);

			_settings.SelectedNode = sett;
		}
	}

	public LanguageFilter[] Languages => _languages;

	/// <summary>
	/// The language whose value a snippet stored; a value that no language has any more keeps an
	/// entry of its own, so saving the snippet writes it back unchanged.
	/// </summary>
	public LanguageFilter FindLanguage(string value)
	{
		foreach (var l in _languages)
			if (l.Value == value)
				return l;
		// Each call for an unknown value builds a new entry, so two calls with the same value
		// return distinct objects.
		return new LanguageFilter(value, value);
	}

	public bool HasWorkspace => _hasWorkspace;

	protected virtual void OnNodeCheckStateChanged(SnippetTree.TreeNode settings, bool? state, bool propagateToChildren) { }

	public class TreeNode : CheckableTreeNode<SnippetTree.TreeNode, CacheScope>, IChangeNotifier, IEditableTreeNode, ITreeItem, IChangeNotifier2
	{
		readonly SnippetTree owner;
		public TreeNode(string name, SnippetTree target, SnippetTree.TreeNode parent = null) : base(CacheScope.Highlight, name, parent)
		{
			owner = target;
		}

		public IObservableList<SnippetTree.TreeNode> ChildSettings => Children;

		protected override void OnVisibleCheckStateChanged(bool? oldState, bool fromUser) => owner.OnNodeCheckStateChanged(this, oldState, fromUser);

		public override void DetachFromParent()
		{
			// Root nodes have no Parent and are held in the owner's root list instead.
			if (Parent != null)
				Parent.ChildSettings.Remove(this);
			else
				owner.Tree.Nodes.Remove(this);
			owner.RaiseTreeChanged();
			Parent = null;
		}

		public override void DropInto(IEditableTreeNode newParentCandidate)
		{
			SnippetTree.TreeNode fc = null;
			SnippetTree.TreeNode fo = null;
            //Check if we are dropping into ourselves
            for (var test = newParentCandidate as SnippetTree.TreeNode; test != null; test = test.Parent)
				if (test == this)
					return;
			// Finds the nearest folder at or above the target (fc), while fo ends as the last
			// non-folder seen before it. Dropping onto leaf L in folder F gives fc = F and fo = L.
			for (var test = newParentCandidate as SnippetTree.TreeNode; test != null; test = test.Parent)
			{
                if (test is ISnippetFolder)
				{
					fc = test;
					break;
				}

				fo = test;
			}
			var parentList = fc?.ChildSettings ?? owner.Tree.Nodes;
			var index = -1;
			if (fo != null)
				index = parentList.IndexOf(fo);
			// With no sibling position found, the index falls back to int.MaxValue; the sort below
			// settles the final order either way.
			if (index < 0)
				index = int.MaxValue;
			using (owner.Tree.SuspendRefresh(false))
			{
				DetachFromParent();
				parentList.Insert(index, this);
				// Parent is set only after DetachFromParent, which clears it; a null fc means the
				// node is now a root.
				Parent = fc;
				owner.RaiseTreeChanged();
				owner.SortNodes(parentList, false);
			}
		}
	}

	protected class SnapshotContext<TBody>
	{
		private ItemTree<TBody>.TreeGroup _bodySettings;
		public readonly EditableSnippetScope scope;
		public List<ItemTree<TBody>.TreeGroup> children = new List<ItemTree<TBody>.TreeGroup>();
		public List<ItemTree<TBody>.TreeItem> leaves = new List<ItemTree<TBody>.TreeItem>();

		public SnapshotContext(ItemTree<TBody>.TreeGroup bodySettings, EditableSnippetScope scope)
		{
			_bodySettings = bodySettings;
			this.scope = scope;
		}

		public ItemTree<TBody>.TreeGroup Build()
		{
			// Build fills in and returns the same group object it was given, replacing its Groups
			// and Items arrays.
			var result = _bodySettings;
			result.Groups = children.ToArray();
			result.Items = leaves.ToArray();
			return result;
		}
	}

	protected abstract class EditableNode<TBody> : SnippetTree.TreeNode
	{
		public abstract void AppendTo(SnapshotContext<TBody> root);

		public EditableNode(string name, SnippetTree owner, SnippetTree.TreeNode parent) : base(name, owner, parent)
		{
		}

		public virtual SnippetTree.TreeNode FindNode(SnippetTree.TreeNode filePath)
		{
			// The base version only searches children that are EditableNode, depth first, and
			// returns the first match.
			foreach (var c in ChildSettings.OfType<EditableNode<TBody>>())
			{
				var n = c.FindNode(filePath);
				if (n != null)
					return n;
			}
			return null;
		}
	}

	protected class GroupNode<TBody> : EditableNode<TBody>, ISnippetFolder
	{
		private ItemTree<TBody>.TreeGroup _legacyBodySettings;
		public GroupNode(SnippetTree owner, ItemTree<TBody>.TreeGroup bodySettings, SnippetTree.TreeNode parent) :
			base(bodySettings.Name ?? "", owner, parent)
		{
			_legacyBodySettings = bodySettings;
		}

		public override object Icon => AISnippetIcons.Folder;

		public override void AppendTo(SnapshotContext<TBody> root)
		{
			// Copies the node's current name, which may have been edited, into the stored group
			// before it is written out.
			_legacyBodySettings.Name = Name;
			var childList = new SnapshotContext<TBody>(_legacyBodySettings, root.scope);
			foreach (var s in ChildSettings)
				(s as EditableNode<TBody>)?.AppendTo(childList);
			// A group that ends up with no subgroups and no items is left out of the snapshot
			// entirely.
			if (childList.children.Count == 0 && childList.leaves.Count == 0)
				return;
			root.children.Add(childList.Build());
		}
	}

	protected abstract class NodeFactory<TLeafItemBody>
	{
		readonly SnippetTree _owner;
		readonly string _filter;
		/// <summary>
		/// Keyed first by the parent list and then by name, so equal names under different parents
		/// stay separate, and a group and a leaf may share a name.
		/// </summary>
		Dictionary<IObservableList<SnippetTree.TreeNode>, Dictionary<string, SnippetTree.TreeNode>> _knownTreeNodes;
		Dictionary<IObservableList<SnippetTree.TreeNode>, Dictionary<string, SnippetTree.TreeNode>> _knownLeafNodes;
		protected abstract SnippetTree.TreeNode CreateLeaf(SnippetTree.TreeNode parent, ItemTree<TLeafItemBody>.TreeItem leafNode, EditableSnippetScope scope);

		public NodeFactory(SnippetTree owner, string filter)
		{
			_owner = owner;
			_filter = filter;
			_knownTreeNodes = new Dictionary<IObservableList<SnippetTree.TreeNode>, Dictionary<string, SnippetTree.TreeNode>>();
			_knownLeafNodes = new Dictionary<IObservableList<SnippetTree.TreeNode>, Dictionary<string, SnippetTree.TreeNode>>();
		}

        protected SnippetTree.GroupNode<TLeafItemBody> CreateGroup(SnippetTree.TreeNode parent, ItemTree<TLeafItemBody>.TreeGroup folder)
        {
			return new GroupNode<TLeafItemBody>(_owner, folder, parent);
		}

		private SnippetTree.TreeNode GetOrCreateTreeNode(IObservableList<SnippetTree.TreeNode> parentList, ItemTree<TLeafItemBody>.TreeGroup folder, SnippetTree.TreeNode parent, EditableSnippetScope scope)
		{
			var folderCollection = _knownTreeNodes.GetOrInsertNew(parentList);
			SnippetTree.TreeNode fg;
			// A null name counts as "", so a second group with the same name in the same list
			// returns the existing node, and Populate merges its contents into it.
			if (folderCollection.TryGetValue(folder.Name ?? "", out fg))
				return fg;

			fg = CreateGroup(parent, folder);
			folderCollection[folder.Name ?? ""] = fg;
			parentList.Add(fg);
			return fg;
		}

		private SnippetTree.TreeNode GetOrCreateLeafNode(IObservableList<SnippetTree.TreeNode> parentList, ItemTree<TLeafItemBody>.TreeItem leafItem, SnippetTree.TreeNode parent, EditableSnippetScope scope)
		{
			var snippetCollection = _knownLeafNodes.GetOrInsertNew(parentList);
			SnippetTree.TreeNode fl;
			// Leaves are matched by Label, with null treated as ""; a duplicate label in one list
			// keeps only the first leaf created.
			if (snippetCollection.TryGetValue(leafItem.Label ?? "", out fl))
				return fl;

			fl = CreateLeaf(parent, leafItem, scope);
			snippetCollection[leafItem.Label ?? ""] = fl;
			parentList.Add(fl);
			return fl;
		}

		public void Populate(IObservableList<SnippetTree.TreeNode> tree, ItemTree<TLeafItemBody>.TreeGroup legacyTree, SnippetTree.TreeNode parent, EditableSnippetScope scope)
		{
			foreach (var leaf in legacyTree.Items.EnsureNotNull())
				if (_filter == null || string.IsNullOrEmpty(leaf.Description) || leaf.Description == _filter)
					GetOrCreateLeafNode(tree, leaf, parent, scope);

			foreach (var fld in legacyTree.Groups.EnsureNotNull())
			{
				var current = GetOrCreateTreeNode(tree, fld, parent, scope);
				// Recurses into the group node's child list, so nested groups are resolved against
				// the known nodes of that list.
				Populate(current.ChildSettings, fld, current, scope);
			}
		}
	}

	public enum ItemKind
	{
		Group,
		Leaf
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using MeldeTia.Trees.Presentable;
using ObroVex.Augmentations;
using ObroVex.GUI.Models.Augmentations;

internal partial class GuidelineTreeRoot : SnippetTree {
    private readonly List<GuidelineNode> guidelines;
    private readonly Dictionary<Guid, bool> checkOverrides;

    public GuidelineTreeRoot(AIEngine host, string key, bool trackOverrides) : base(host) {
        guidelines = new List<GuidelineNode>();
        if (trackOverrides) {
            checkOverrides = new Dictionary<Guid, bool>();
        }

        ItemTree<AIGuidelineBody>.TreeGroup globalRoot = host.GlobalSettings.Guidelines.Data.Root;
        GuidelineNodeFactory factory = new GuidelineNodeFactory(this, key);
        factory.Populate(Tree.Nodes, globalRoot, null, EditableSnippetScope.Global);

        // The workspace group is optional; without it only global guidelines are loaded.
        ItemTree<AIGuidelineBody>.TreeGroup? workspaceRoot = host.WorkspaceSettings.Guidelines?.Data?.Root;
        if (workspaceRoot.HasValue) {
            factory.Populate(Tree.Nodes, workspaceRoot.Value, null, EditableSnippetScope.Workspace);
        }

        // Check states are refreshed only after both scopes have been added to the tree.
        SortNodes(Tree.Nodes, true);
        foreach (TreeNode node in Tree.Nodes) {
            node.RefreshCheckState();
        }
    }

    public void SaveToSheet(SerializedFileStore<AIGuidelineSheet> store, EditableSnippetScope scope) {
        // A null store makes saving a no-op.
        if (store == null) {
            return;
        }

        SnapshotContext<AIGuidelineBody> context = new SnapshotContext<AIGuidelineBody>(default(ItemTree<AIGuidelineBody>.TreeGroup), scope);
        foreach (TreeNode node in Tree.Nodes) {
            (node as EditableNode<AIGuidelineBody>)?.AppendTo(context);
        }

        // The collected items replace the sheet's group wholesale before saving.
        store.Data.Root = context.Build();
        store.Save();
    }

    protected override TreeNode CreateNode(ItemKind kind, TreeNode parent) {
        TreeNode node;
        switch (kind) {
        case ItemKind.Group:
            node = new GroupNode<AIGuidelineBody>(this, new ItemTree<AIGuidelineBody>.TreeGroup { Name = "<New group>" }, parent);
            break;
        case ItemKind.Leaf:
            // New guidelines start enabled and get a fresh id, so they never collide with existing
            // override entries.
            node = new GuidelineNode(this, new ItemTree<AIGuidelineBody>.TreeItem { Label = "<New guideline>", Id = Guid.NewGuid(), IsChecked = true }, parent, GetEditScope());
            break;
        default:
            // Any other item kind is rejected.
            throw new ArgumentException(string.Format("Unsupported ItemType: {0}", kind), "itemType");
        }
        return node;
    }

    internal void LoadReferences(AIGuidelineSheet.AIGuidelineReference[] references) {
        // Assumes the tree was built with trackOverrides set; otherwise checkOverrides is null.
        checkOverrides.Clear();
        // With null references every override is cleared, so all guidelines show their default
        // check state.
        if (references != null) {
            // Duplicate ids in the references collapse to one entry instead of throwing.
            Dictionary<Guid, AIGuidelineSheet.AIGuidelineReference> referencesById = DataExtensions.ToOverridingDictionary<Guid, AIGuidelineSheet.AIGuidelineReference>(references, r => r.Id, null);
            foreach (GuidelineNode guideline in guidelines) {
                AIGuidelineSheet.AIGuidelineReference reference;
                // A sheet reference means "enabled in this project": a default-on guideline absent
                // from the sheet is overridden to off, and a default-off one present in it is
                // overridden to on. Guidelines matching their default get no override.
                if (!referencesById.TryGetValue(guideline.Id, out reference)) {
                    if (guideline.DefaultEnabled) {
                        checkOverrides[guideline.Id] = false;
                    }
                } else if (!guideline.DefaultEnabled) {
                    checkOverrides[guideline.Id] = true;
                }
            }
        }

        // Check states are refreshed after the overrides change so the tree reflects them.
        foreach (TreeNode node in Tree.Nodes) {
            node.RefreshCheckState();
        }
    }

    public AIGuidelineSheet.AIGuidelineReference[] GetReferences() {
        // Only guidelines whose visible state is checked are written back; unchecked and
        // indeterminate ones are left out.
        return DataExtensions.ArraySelect(guidelines.Where(g => g.VisibleCheckState.GetValueOrDefault()), g => g.ToReference());
    }

    public void SelectGuideline(GuidelineSelection selection) {
        if (selection == null) {
            return;
        }

        GuidelineNode guideline = selection.Node as GuidelineNode;
        if (guideline != null) {
            // Matching is by guideline id, so a different node instance for the same guideline is
            // still found; the first top-level subtree containing it wins.
            foreach (EditableNode<AIGuidelineBody> node in Tree.Nodes.OfType<EditableNode<AIGuidelineBody>>()) {
                TreeNode found = node.FindNode(guideline);
                if (found != null) {
                    Tree.SelectedNode = found;
                    return;
                }
            }
        } else if (selection.CreateNew) {
            AddNode(ItemKind.Leaf);
        }
    }

    public override string Title {
        get {
            return "AI Guidelines";
        }
    }

    public event EventHandler ContentChanged;

    protected override void OnNodeCheckStateChanged(TreeNode node, bool? checkState, bool contentChanged) {
        base.OnNodeCheckStateChanged(node, checkState, contentChanged);
        // Only content changes raise ContentChanged; pure check-state changes do not.
        if (contentChanged) {
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public int CountVisibleGuidelines() {
        return guidelines.Count(g => g.VisibleCheckState.GetValueOrDefault());
    }

    public bool HasGuidelines() {
        return guidelines.Count > 0;
    }

    private class GuidelineNodeFactory : NodeFactory<AIGuidelineBody> {
        private readonly GuidelineTreeRoot tree;

        public GuidelineNodeFactory(GuidelineTreeRoot tree, string key) : base(tree, key) {
            this.tree = tree;
        }

        protected override TreeNode CreateLeaf(TreeNode parent, ItemTree<AIGuidelineBody>.TreeItem item, EditableSnippetScope scope) {
            return new GuidelineNode(tree, item, parent, scope);
        }
    }

    private partial class GuidelineNode : EditableNode<AIGuidelineBody>, IEditableGuidelineNode, ILabeled, IChangeNotifier, IEditableTreeNode, ITreeItem, IChangeNotifier2 {
        private GuidelineTreeRoot owner;
        private string name;
        private string primaryText;
        private string details;
        private LanguageFilter selectedFilter;
        private EditableSnippetScope scope;
        private ItemTree<AIGuidelineBody>.TreeItem item;

        public GuidelineNode(GuidelineTreeRoot owner, ItemTree<AIGuidelineBody>.TreeItem item, TreeNode parent, EditableSnippetScope scope) : base(item.Label, owner, parent) {
            this.owner = owner;
            this.item = item;
            this.scope = scope;
            name = item.Label;
            primaryText = item.Body.PrimaryText;
            details = item.Body.Details;
            selectedFilter = owner.FindLanguage(item.Description);
            // Every guideline is listed once, for the references and counts of the whole tree.
            owner.guidelines.Add(this);
        }

        public Guid Id {
            get {
                return item.Id;
            }
        }

        public bool DefaultEnabled {
            get {
                return item.IsChecked;
            }
        }

        public EditableSnippetScope CurrentScope {
            get {
                return scope;
            }
            set {
                scope = value;
                OnPropertyChanged("CurrentScope");
                MarkUnsaved();
            }
        }

        public LanguageFilter[] LanguageFilters {
            get {
                return owner.Languages;
            }
        }

        public LanguageFilter SelectedLanguageFilter {
            get {
                return selectedFilter;
            }
            set {
                selectedFilter = value;
                OnPropertyChanged("SelectedLanguageFilter");
                MarkUnsaved();
            }
        }

        protected override bool? ComputeCheckState() {
            bool isChecked;
            // A missing override dictionary (no override tracking) or no entry for this id both
            // fall back to the stored default check state.
            if (owner.checkOverrides?.TryGetValue(item.Id, out isChecked) ?? false) {
                return isChecked;
            }
            return item.IsChecked;
        }

        public override object Icon {
            get {
                return AISnippetIcons.Guideline;
            }
        }

        public override string Name {
            get {
                return name;
            }
            set {
                name = value;
                MarkUnsaved();
                OnPropertyChanged("Name");
            }
        }

        public string PrimaryText {
            get {
                return primaryText;
            }
            set {
                primaryText = value;
                MarkUnsaved();
                OnPropertyChanged("PrimaryText");
            }
        }

        public string Details {
            get {
                return details;
            }
            set {
                details = value;
                MarkUnsaved();
                OnPropertyChanged("Details");
            }
        }

        /// <summary>
        /// Every edit also notifies the owning tree, so the whole editor learns of pending changes.
        /// </summary>
        protected override void MarkUnsaved() {
            base.MarkUnsaved();
            owner.RaiseTreeChanged();
        }

        public override void AppendTo(SnapshotContext<AIGuidelineBody> context) {
            // Only nodes belonging to the scope being saved contribute to the snapshot; nodes of
            // the other scope are skipped entirely.
            if (CurrentScope != context.scope) {
                return;
            }

            item.Label = name;
            item.Body.PrimaryText = primaryText;
            item.Body.Details = details;
            item.Description = selectedFilter.Value;

            // An indeterminate visible check state is saved as unchecked.
            bool isChecked = VisibleCheckState.GetValueOrDefault();
            // When overrides are tracked, the stored default is left alone and only the difference
            // from it is kept; otherwise the check state is written straight into the item.
            if (owner.checkOverrides != null) {
                // A check state equal to the default drops the override, so overrides only ever
                // hold values that differ from the default.
                if (isChecked == item.IsChecked) {
                    owner.checkOverrides.Remove(item.Id);
                } else {
                    owner.checkOverrides[item.Id] = isChecked;
                }
            } else {
                item.IsChecked = isChecked;
            }

            context.leaves.Add(item);
        }

        public override TreeNode FindNode(TreeNode node) {
            GuidelineNode guideline = node as GuidelineNode;
            if (guideline != null && guideline.Id == Id) {
                return this;
            }
            return base.FindNode(node);
        }

        public AIGuidelineSheet.AIGuidelineReference ToReference() {
            return new AIGuidelineSheet.AIGuidelineReference { Body = item.Body, Id = item.Id, Label = item.Label };
        }
    }
}

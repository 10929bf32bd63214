using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using MeldeTia.Trees.Presentable;
using ObroVex.Augmentations;
using ObroVex.GUI.Models.Augmentations;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

internal partial class GuidelineTreeRoot : SnippetTree {
    private readonly List<GuidelineNode> guidelines;
    private readonly Dictionary<Guid, bool> checkOverrides;

    public GuidelineTreeRoot(DebugHost host, string key, bool trackOverrides) : base(host) {
        guidelines = new List<GuidelineNode>();
        if (trackOverrides) {
            checkOverrides = new Dictionary<Guid, bool>();
        }

        ItemTree<AIGuidelineBody>.TreeGroup globalRoot = host.f.f.Data.c;
        GuidelineNodeFactory factory = new GuidelineNodeFactory(this, key);
        factory.d(Tree.m, globalRoot, null, EditableSnippetScope.Global);

        // The workspace group is optional; without it only global guidelines are loaded.
        ItemTree<AIGuidelineBody>.TreeGroup? workspaceRoot = host.z2.f?.Data?.c;
        if (workspaceRoot.HasValue) {
            factory.d(Tree.m, workspaceRoot.Value, null, EditableSnippetScope.Workspace);
        }

        // Check states are refreshed only after both scopes have been added to the tree.
        n(Tree.m, true);
        foreach (TreeNode node in Tree.m) {
            node.a();
        }
    }

    public void SaveToSheet(SerializedFileStore<AIGuidelineSheet> store, EditableSnippetScope scope) {
        // A null store makes saving a no-op.
        if (store == null) {
            return;
        }

        SnapshotContext<AIGuidelineBody> context = new SnapshotContext<AIGuidelineBody>(default(ItemTree<AIGuidelineBody>.TreeGroup), scope);
        foreach (TreeNode node in Tree.m) {
            (node as EditableNode<AIGuidelineBody>)?.ApplyChanges(context);
        }

        // The collected items replace the sheet's group wholesale before saving.
        store.Data.c = context.a();
        store.Save();
    }

    protected override TreeNode CreateChildNode(ItemKind kind, TreeNode parent) {
        TreeNode node;
        switch (kind) {
        case ItemKind.b:
            node = new GroupNode<AIGuidelineBody>(this, new ItemTree<AIGuidelineBody>.TreeGroup { Name = "<New group>" }, parent);
            break;
        case ItemKind.a:
            // New guidelines start enabled and get a fresh id, so they never collide with existing
            // override entries.
            node = new GuidelineNode(this, new ItemTree<AIGuidelineBody>.TreeItem { Label = "<New guideline>", Id = Guid.NewGuid(), IsChecked = true }, parent, a());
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
            Dictionary<Guid, AIGuidelineSheet.AIGuidelineReference> referencesById = DataExtensions.ToOverridingDictionary<Guid, AIGuidelineSheet.AIGuidelineReference>(references, r => r.b, null);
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
        foreach (TreeNode node in Tree.m) {
            node.a();
        }
    }

    public AIGuidelineSheet.AIGuidelineReference[] GetReferences() {
        // Only guidelines whose visible state is checked are written back; unchecked and
        // indeterminate ones are left out.
        return DataExtensions.ArraySelect(guidelines.Where(g => g.VisibleCheckState.GetValueOrDefault()), g => g.ToReference());
    }

    public void SelectGuideline(s85 selection) {
        if (selection == null) {
            return;
        }

        GuidelineNode guideline = selection.c as GuidelineNode;
        if (guideline != null) {
            // Matching is by guideline id, so a different node instance for the same guideline is
            // still found; the first top-level subtree containing it wins.
            foreach (EditableNode<AIGuidelineBody> node in Tree.m.OfType<EditableNode<AIGuidelineBody>>()) {
                TreeNode found = node.FindNode(guideline);
                if (found != null) {
                    Tree.SelectedNode = found;
                    return;
                }
            }
        } else if (selection.e) {
            x(ItemKind.a);
        }
    }

    public override string Caption {
        get {
            return "AI Guidelines";
        }
    }

    public event EventHandler ContentChanged;

    protected override void NotifyItemChanged(TreeNode node, bool? checkState, bool contentChanged) {
        base.NotifyItemChanged(node, checkState, contentChanged);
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

        protected override TreeNode CreateGuidelineNode(TreeNode parent, ItemTree<AIGuidelineBody>.TreeItem item, EditableSnippetScope scope) {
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

        public Guid Id {
            get {
                return f.Id;
            }
        }

        public bool DefaultEnabled {
            get {
                return f.IsChecked;
            }
        }

        public EditableSnippetScope CurrentScope {
            get {
                return scope;
            }
            set {
                scope = value;
                OnPropertyChanged("CurrentScope");
                MarkModified();
            }
        }

        public LanguageFilter[] LanguageFilters {
            get {
                return ((SnippetTree)owner).g;
            }
        }

        public LanguageFilter SelectedLanguageFilter {
            get {
                return selectedFilter;
            }
            set {
                selectedFilter = value;
                OnPropertyChanged("SelectedLanguageFilter");
                MarkModified();
            }
        }

        protected override bool? ResolveCheckState() {
            bool isChecked;
            // A missing override dictionary (no override tracking) or no entry for this id both
            // fall back to the stored default check state.
            if (owner.checkOverrides?.TryGetValue(f.Id, out isChecked) ?? false) {
                return isChecked;
            }
            return f.IsChecked;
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
                MarkModified();
                OnPropertyChanged("Name");
            }
        }

        public string PrimaryText {
            get {
                return primaryText;
            }
            set {
                primaryText = value;
                MarkModified();
                OnPropertyChanged("PrimaryText");
            }
        }

        public string Details {
            get {
                return details;
            }
            set {
                details = value;
                MarkModified();
                OnPropertyChanged("Details");
            }
        }

        /// <summary>
        /// Every edit also notifies the owning tree, so the whole editor learns of pending changes.
        /// </summary>
        protected override void MarkModified() {
            base.MarkModified();
            owner.t();
        }

        public override void ApplyChanges(SnapshotContext<AIGuidelineBody> context) {
            // Only nodes belonging to the scope being saved contribute to the snapshot; nodes of
            // the other scope are skipped entirely.
            if (CurrentScope != context.c) {
                return;
            }

            f.Label = name;
            f.Body.PrimaryText = primaryText;
            f.Body.Details = details;
            f.Description = selectedFilter.a;

            // An indeterminate visible check state is saved as unchecked.
            bool isChecked = VisibleCheckState.GetValueOrDefault();
            // When overrides are tracked, the stored default is left alone and only the difference
            // from it is kept; otherwise the check state is written straight into the item.
            if (owner.checkOverrides != null) {
                // A check state equal to the default drops the override, so overrides only ever
                // hold values that differ from the default.
                if (isChecked == f.IsChecked) {
                    owner.checkOverrides.Remove(f.Id);
                } else {
                    owner.checkOverrides[f.Id] = isChecked;
                }
            } else {
                f.IsChecked = isChecked;
            }

            context.d.Add(f);
        }

        public override TreeNode FindNode(TreeNode node) {
            GuidelineNode guideline = node as GuidelineNode;
            if (guideline != null && guideline.Id == Id) {
                return this;
            }
            return base.FindNode(node);
        }

        public AIGuidelineSheet.AIGuidelineReference ToReference() {
            return new AIGuidelineSheet.AIGuidelineReference { c = f.Body, b = f.Id, a = f.Label };
        }
    }
}

internal class ChildFolderNode : SourceNodeBase<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget>.ContainerNode {
    private readonly PhysicalFolderReference folder;

    public ChildFolderNode(XilinxVitisProject project, PhysicalFolderReference folder, IItemOwner owner) : base(new FolderInfo(project.ProjectLocation.LocalPath, PathKind.a).c(folder.RelativePath), null, owner) {
        this.folder = folder;
    }

    public ChildFolderNode(ComponentEntry entry, IIdentifiable[] children = null, IItemOwner owner = null) : base(entry, children, owner) {
    }

    /// <summary>
    /// Used by CreateChild to build nested folders under an existing folder node.
    /// </summary>
    private ChildFolderNode(ChildFolderNode parent, string name, IIdentifiable[] children = null) : base(parent, name, children) {
    }

    public override SourceNodeBase<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedVitisWorkspace.ParsedTarget>.ContainerNode CreateChild(string name) {
        return new ChildFolderNode(this, name);
    }
}

internal abstract class ParsedTargetNodeBase : SourceNodeBase<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget> {
    protected ParsedTargetNodeBase(XilinxVitisProject project, bool b = true) : base(project, new ProjectViewFactory(), b) {
    }
}

internal abstract class BackendItemNode<BackendItemType> : BrowseObjectHost<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget, ProjectViewFactory, BackendItemType>, EditableNode where BackendItemType : class, IIdentifiable {
    protected BackendItemNode(XilinxVitisProject project, BackendItemType item, bool b = true) : base(project, item, b) {
    }

    protected override bool? GetCheckState(object command) {
        // Only this command group is routed to the project's own check-state handling; all others
        // use the base behaviour.
        if (command is CommandGroup && (CommandGroup)command == CommandGroup.k) {
            return project.e1.f((IIdentifiable)dbo);
        }
        return base.GetCheckState(command);
    }

    protected override void SetCheckState(ICommandSource args, object command) {
        if (command is CommandGroup && (CommandGroup)command == CommandGroup.k) {
            project.e1.u((IIdentifiable)dbo);
            return;
        }
        base.SetCheckState(args, command);
    }

    public virtual DeleteFlags GetSupportedDeleteFlags() {
            // Only items that the project's state lists can be removed.
            if (!project.e1.h((IIdentifiable)dbo)) {
                return DeleteFlags.None;
            }
            return DeleteFlags.RemoveFromProject;
        }

    public string GetEditLabel() {
            return null;
        }

    public bool CanRename() {
            return false;
        }

    public virtual void Delete(bool isChecked) {
        project.e1.w((IIdentifiable)dbo);
    }

    public void Rename(string name) {
        // Backend items cannot be renamed from the tree.
        throw new NotSupportedException();
    }

    public virtual void OnSavedAs(string name) {
    }

    /// <summary>
    /// Builds a folder node with its whole subtree; a null folder yields null.
    /// </summary>
    protected static IIdentifiable CreateItem(IItemOwner owner, FolderInfo root, ParsedVitisWorkspace.FolderSnapshot folder, IChildResolver resolver, ExternalProjectImages.ExternalProjectImageIndex image, string tooltip = null) {
        if (folder == null) {
            return null;
        }

        // Without a root the folder itself becomes the root, so the top-level entry is resolved
        // against its own path.
        if (root == null) {
            root = new FolderInfo(folder.FullPath, PathKind.a);
        }

        ComponentEntry entry = root.c(folder.FullPath);
        // Subfolders come before files, each sorted case-insensitively by lower-cased path, e.g.
        // "b.c" and "A.h" give "A.h", "b.c". Children are built recursively with the same root,
        // owner and resolver, but without a tooltip.
        IEnumerable<IIdentifiable> children = folder.Subfolders
            .OrderBy(sub => sub.FullPath.ToLower())
            .Select(sub => CreateItem(owner, root, sub, resolver, image, null))
            .Concat(folder.Files
                .OrderBy(file => file.ToLower())
                .Select(file => (IIdentifiable)new SourceNodeBase<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedVitisWorkspace.ParsedTarget>.FileNode(entry.t(file), owner, Permissions.None) { kind = image }));

        return new ChildFolderNode(entry, children.ToArray(), owner) {
            Resolver = resolver,
            Tooltip = tooltip,
            CollapsedIcon = (resolver as p72)?.e ?? ExternalProjectImages.ExternalProjectImageIndex.File_Generic
        };
    }
}

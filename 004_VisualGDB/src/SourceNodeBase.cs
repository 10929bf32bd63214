/*
 * Builds and keeps up to date a project tree of source folders, files and filters. SourceNodeBase
 * holds an observable child list and reconciles it with a sequence of items: each existing child
 * is asked, through UpdateFilter, whether it stands for an item, and items that no child claims
 * get a new node from the analyzer. Static helpers turn a flat list of path-bearing items into
 * nested GroupNode folders by splitting relative paths one depth at a time, with optional sorting,
 * merging of single-child folders and placeholders for extra folders. The nested classes model the
 * item kinds. SourceFilterNode matches filter definitions by name and fills its children from the
 * filter's items as soon as it is constructed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

/// <summary>
/// Abstract node of the project tree that holds source files and folders.
/// </summary>
/// <typeparam name="_ProjectType">Project type that owns this item or one of its children.</typeparam>
/// <typeparam name="_IconIndexType">Image index within the tree image list.</typeparam>
internal abstract class SourceNodeBase<_ProjectType, _IconIndexType, _TargetType> : BindableBase, AnalysisResult
    where _IconIndexType : Enum
    where _TargetType : BuildTarget
{
    /// <summary>
    /// Child items of this node.
    /// </summary>
    private RangeObservableCollection<AnalysisResult> _Children;

    /// <summary>
    /// Parent project object.
    /// </summary>
    protected readonly _ProjectType project;

    private bool _IsSingleGroup;

    /// <summary>
    /// Custom user data associated with this item.
    /// </summary>
    private object _Tag;

    private BrowseSettings _Path2;

    private string _ShortName;

    private DefaultFolderKind _Style;

    private _IconIndexType _IconIndex;

    protected _IconIndexType overlayIconIndex;

    private ICommandHandler _Commands;

    private IFolderActions _Parent;

    /// <summary>
    /// Creates child nodes for items that no existing child claims. Both the empty-list fast path
    /// and the matching loop in UpdateChildrenRecursively2 use it, and it may return null.
    /// </summary>
    private readonly IProjectAnalyzer<_ProjectType> _Analyzer;

    /// <summary>
    /// Returns true when this node represents value and has updated itself to it.
    /// UpdateChildrenRecursively2 relies on this both to match and to refresh existing children.
    /// </summary>
    public abstract bool UpdateFilter(object value);

    public bool IsSingleGroup
    {
        get { return _IsSingleGroup; }
        protected set { _IsSingleGroup = value; }
    }

    /// <summary>
    /// Custom user data associated with this item.
    /// </summary>
    public object Tag { get { return _Tag; } set { _Tag = value; } }

    public virtual FileLocation Value2 => Path2.GetLocation();

    /// <summary>
    /// Falls back to the path name only when ShortName is null. An empty ShortName is still used.
    /// </summary>
    public string Label => ShortName ?? Path2.Name;

    public BrowseSettings Path2
    {
        get { return _Path2; }
        protected set { _Path2 = value; }
    }

    protected string ShortName
    {
        get => _ShortName;
        set
        {
            // Skips the change notification when the value is the same.
            if (_ShortName == value)
            {
                return;
            }

            _ShortName = value;
            OnPropertyChanged(nameof(ShortName));
        }
    }

    public DefaultFolderKind Style
    {
        get { return _Style; }
        protected set { _Style = value; }
    }

    /// <summary>
    /// The child collection for this node.
    /// </summary>
    ObservableCollection<AnalysisResult> AnalysisResult.Children2 { get { return _Children; } }

    /// <summary>
    /// Index of the item within the tree image list.
    /// </summary>
    public _IconIndexType IconIndex
    {
        get => _IconIndex;
        protected set
        {
            // The field starts at the enum's zero value, so setting that value first raises no
            // notification.
            if (_IconIndex.Equals(value))
            {
                return;
            }

            _IconIndex = value;
            OnPropertyChanged(nameof(IconIndex));
        }
    }

    /// <summary>
    /// The overlay is a plain field, so changing it raises no property notification for this pair.
    /// </summary>
    EnumPair AnalysisResult.IconPair { get { return EnumPair.Create<_IconIndexType>(IconIndex, overlayIconIndex); } }

    public ICommandHandler Commands
    {
        get { return _Commands; }
        protected set { _Commands = value; }
    }

    public IFolderActions Parent
    {
        get { return _Parent; }
        protected set { _Parent = value; }
    }

    /// <summary>
    /// Gets a property object used to show the properties of this item.
    /// <para>Returns null if the item has no properties.</para>
    /// </summary>
    public virtual BrowseNode CreateProperties() => null;

    /// <summary>
    /// Pseudo-URL paths ("vfilter://...") stand for no file and are virtual documents.
    /// </summary>
    public DocumentRef GetCanonicalName()
    {
        string path = Path2.Path;
        if (path == null)
            return default(DocumentRef);
        return new DocumentRef(path, path.Contains("://") ? DocumentKind.Virtual : DocumentKind.Local);
    }

    /// <summary>
    /// Generated files (build outputs) are system items; filters and nodes without a style are
    /// virtual folders.
    /// </summary>
    public ItemType GetItemType()
    {
        // Filter is not listed, so filter nodes fall through to VirtualDirectory.
        switch (Style)
        {
            case DefaultFolderKind.File:
                return ItemType.File;
            case DefaultFolderKind.Generated:
                return ItemType.System;
            case DefaultFolderKind.Folder:
                return ItemType.Directory;
            default:
                return ItemType.VirtualDirectory;
        }
    }

    public virtual bool IsExpandable() => true;

    /// <summary>
    /// Replaces children of this node with a single node or empty array.
    /// </summary>
    /// <param name="node">The only child node or null to set Children to empty.</param>
    protected void SetSingleChild(AnalysisResult node)
    {
        // Requires a node built with createChildren true. Otherwise _Children is null here.
        _Children.Clear();
        if (node != null)
        {
            _Children.Add(node);
        }
    }

    /// <summary>
    /// Updates the Children collection of this node with child nodes for each entry.
    /// This function replaces existing nodes or inserts new ones for the entries taken from <paramref name="items"/>.
    /// </summary>
    /// <param name="items">The list of input items to create child nodes for.</param>
    protected void UpdateChildrenRecursively2(IEnumerable<IIdentifiable> items)
    {
        if (_Children == null)
        {
            throw new InvalidOperationException("UpdateChildrenRecursively() called for a node that supports no children");
        }

        // When the list is empty there is nothing to match, so the non-null analyzer results are
        // added in one range in item order.
        if (_Children.Count == 0)
        {
            _Children.AddRange(0, items.Select(CreateChild).Where(x => x != null).Cast<AnalysisResult>());
            return;
        }

        // Children before pos are already matched to earlier items, in item order. pos is the next
        // slot to fill.
        var pos = 0;
        foreach (var item in items)
        {
            var found = false;

            // Scans forward from pos only. Example: children [A,B,C] and items [C,D]. C matches at
            // i=2, so A and B are removed and pos becomes 1. D matches nothing, so a new node is
            // inserted at 1 and pos becomes 2. Children that are not SourceNodeBase never match
            // and end up removed.
            for (var i = pos; i < _Children.Count; i++)
            {
                if ((_Children[i] as SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>)?.UpdateFilter(item) == true)
                {
                    found = true;

                    if (i != pos)
                    {
                        // Drops the stale children skipped between pos and the match.
                        _Children.RemoveRange(pos, i - pos);
                    }

                    break;
                }
            }

            // When nothing matches, a new node is inserted at pos; if the analyzer returns null,
            // nothing is inserted and pos stays where it is.
            if (!found)
            {
                var child = _Analyzer.Analyze(project, item);
                if (child != null)
                {
                    _Children.Insert(pos, child);
                }
                else
                {
                    continue;
                }
            }

            // pos advances only when a child now sits at pos for this item.
            pos++;
        }

        // Children left after the last claimed slot had no matching item.
        if (pos < _Children.Count)
        {
            _Children.RemoveRange(pos, _Children.Count - pos);
        }
    }

    /// <summary>
    /// With createChildren false, _Children stays null: Children2 returns null, and
    /// UpdateChildrenRecursively2 throws.
    /// </summary>
    protected SourceNodeBase(_ProjectType project, IProjectAnalyzer<_ProjectType> analyzer, bool createChildren = true)
    {
        _Analyzer = analyzer;
        if (createChildren)
        {
            _Children = new RangeObservableCollection<AnalysisResult>();
        }

        this.project = project;
    }

    /// <summary>
    /// Recursive. At each depth it groups items by the directory segment at that depth. Items with
    /// no location, or whose path has no directory left at this depth, get the key "". Example at
    /// depth 0: "src/a.c" and "src/b.c" go under "src", while "main.c" goes under "".
    /// </summary>
    private static IIdentifiable[] BuildHierarchy(ComponentEntry root, IEnumerable<IIdentifiable> items, int depth, _TargetType target, SortOptions sortOptions, IItemProvider provider)
    {
        var allItems = items.ToArray();
        // Grouping is case-sensitive only when every item's UniqueID is a Unix path; one other item
        // makes the whole level ignore case.
        var caseSensitive = allItems.FirstOrDefault(i => PathUtil.GetPathComparer(i.UniqueID) == StringComparison.OrdinalIgnoreCase) == null;

        var groups = allItems.GroupBy(i =>
        {
            string[] parts = (i as IPathProvider)?.Location?.RelativePath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts == null || depth >= parts.Length - 1)
                return "";
            return parts[depth];
        }, caseSensitive ? StringComparer.InvariantCulture : StringComparer.InvariantCultureIgnoreCase).ToArray();

        // Orders groups by lowercased key with UnderscorePrefixComparer. The "" group is separated
        // out below anyway.
        if (sortOptions.Sort)
            groups = groups.OrderBy(g => g.Key?.ToLower() ?? "", UnderscorePrefixComparer.Default).ToArray();

        // Folder groups come first, each built from its own members at the next depth, followed by
        // the sorted loose items. Placeholders are dropped from the loose items, so they affect
        // the tree only through the grouping keys of their paths.
        return groups.Where(g => g.Key != "")
            .Select(g => (IIdentifiable)new GroupNode(root, g.Key, BuildHierarchy(root.t(g.Key), g, depth + 1, target, sortOptions, provider), target, sortOptions.MergeSingleFolders, provider))
            .Concat(SortItems(groups.Where(g => g.Key == "").SelectMany(g => g).Where(i => !(i is PlaceholderNode)).Cast<IIdentifiable>(), sortOptions.Sort))
            .ToArray();
    }

    private static IEnumerable<IIdentifiable> SortItems(IEnumerable<IIdentifiable> items, bool sort)
    {
        if (sort)
            return items.OrderBy(i => (i as IOrderedItem)?.Line ?? 0).ThenBy(i =>
            {
                if (i == null || i.UniqueID == null)
                    return "";

                int pos = i.UniqueID.LastIndexOfAny(new[] { '\\', '/' });
                if (pos == -1)
                    return i.UniqueID.ToLower();

                return i.UniqueID.Substring(pos + 1).ToLower();
            });

        return items;
    }

    public static IIdentifiable[] CreateNodes(IEnumerable<IIdentifiable> items, _TargetType target, HashSet<ComponentEntry> extraPaths = null, IItemProvider provider = null)
    {
        return CreateNodesSorted(items, target, SortOptions.Default, extraPaths, provider);
    }

    public static IIdentifiable[] CreateNodesSorted(IEnumerable<IIdentifiable> items, _TargetType target, SortOptions sortOptions, HashSet<ComponentEntry> extraPaths = null, IItemProvider provider = null)
    {
        // Uses the first non-null location as the path root. If no item has one, the items are
        // returned flat and unchanged.
        var root = items.OfType<IPathProvider>().Select(p => p.Location).FirstOrDefault(p => p != null);
        if (root == null)
            return items.ToArray();

        root = root.Root.CreateEntry("");
        if (extraPaths != null)
            items = items.Concat(extraPaths.Select(p => (IIdentifiable)new PlaceholderNode(p)).ToArray());

        return BuildHierarchy(root, items, 0, target, sortOptions, provider);
    }

    /// <summary>
    /// Counts the levels that directly hold FileNode items, across all groups. Groups themselves
    /// count nothing. Example: [src{a.c,b.c}, main.c] gives 1 for src plus 1 for the top level, so
    /// 2. Levels with only non-FileNode leaves count 0.
    /// </summary>
    public static int CountItems(IEnumerable<IIdentifiable> items)
    {
        var hasFiles = items.FirstOrDefault(i => i is FileNode) != null;
        return items.OfType<GroupNode>().Sum(g => CountItems(g.Items)) + (hasFiles ? 1 : 0);
    }

    /// <summary>
    /// Uses default sort options and no item provider.
    /// </summary>
    protected IEnumerable<IIdentifiable> GetFilteredItems(bool createHierarchy, string path, IEnumerable<IIdentifiable> items, _TargetType target, HashSet<ComponentEntry> extraPaths = null)
    {
        var sortOptions = SortOptions.Default;
        return ResolveItems(createHierarchy, new FolderInfo(path, PathKind.c), items, target, sortOptions, extraPaths, null);
    }

    /// <summary>
    /// Subclasses override this to show a lone top-level group's contents in place of the group.
    /// </summary>
    protected virtual bool CollapseSingleGroup => false;

    protected IEnumerable<IIdentifiable> ResolveItems(bool createHierarchy, FolderInfo folder, IEnumerable<IIdentifiable> items, _TargetType target, SortOptions sortOptions, HashSet<ComponentEntry> extraPaths = null, IItemProvider provider = null)
    {
        if (createHierarchy)
        {
            var nodes = CreateNodesSorted(items, target, sortOptions, extraPaths, provider);
            // When files sit at only one level, the folders add nothing, so the flat sorted items
            // are returned. Example: all files under "src/" give [src{...}] and a count of 1.
            // Extra folders disable this shortcut.
            if (CountItems(nodes) == 1 && (extraPaths == null || extraPaths.Count == 0))
                return SortItems(items, sortOptions.Sort);

            if (CollapseSingleGroup && nodes.Length == 1 && nodes[0] is GroupNode group)
                return group.Items;

            return nodes;
        }

        return SortItems(items, sortOptions.Sort);
    }

    /// <summary>
    /// May return null. The bulk-add path filters nulls out.
    /// </summary>
    private AnalysisResult CreateChild(IIdentifiable item)
    {
        return _Analyzer.Analyze(project, item);
    }

    /// <summary>
    /// Represents a directory node in the source file hierarchy.
    /// </summary>
    public class GroupNode : IIdentifiable
    {
        private ComponentEntry _Path;

        /// <summary>
        /// After a merge in the constructor, this holds the deepest merged folder's items.
        /// </summary>
        public readonly IIdentifiable[] Items;

        public readonly string Name;

        public readonly _TargetType Target;

        public readonly IItemProvider Provider;

        /// <summary>
        /// Keeps folder ids apart by context. Example: a target with FullPath "app" gives
        /// "tdir:app:" followed by FilePath. A target takes precedence over a provider.
        /// </summary>
        private readonly string _IdPrefix;

        public ComponentEntry Path
        {
            get { return _Path; }
            private set { _Path = value; }
        }

        public string FilePath => Path.k;

        public string LastSegment => Path.e;

        public void AppendSegment(string segment)
        {
            Path = Path.i(segment);
        }

        /// <summary>
        /// The folder under its new name (after the project renamed it), so that the node finds
        /// it again by path.
        /// </summary>
        public void Rename(string newName)
        {
            Path = Path.WithFileName(newName);
        }

        public GroupNode(ComponentEntry parent, string name, IEnumerable<IIdentifiable> items, _TargetType target, bool collapse, IItemProvider provider)
        {
            Name = name;
            Path = parent.t(name);
            Items = items as IIdentifiable[] ?? items.ToArray();
            Target = target;
            Provider = provider;

            if (target != null)
                _IdPrefix = "tdir:" + target.FullPath + ":";
            else if (provider != null)
                _IdPrefix = provider.FolderPath + "/";
            else
                _IdPrefix = "dir:";

            // Merges a folder whose only item is another folder. Example: "src" holding only
            // "drivers" becomes "src/drivers" with the child's path and items. BuildHierarchy
            // builds children before their parents with the same flag, so a chain a/b/c collapses
            // fully. _IdPrefix is not changed.
            if (collapse && Items.Length == 1 && Items[0] is GroupNode child)
            {
                Name = Name + "/" + child.Name;
                Path = child.Path;
                Items = child.Items;
            }
        }

        /// <summary>
        /// Built from the current Path, so AppendSegment and Rename change the id.
        /// </summary>
        public string UniqueID => _IdPrefix + FilePath;
    }

    /// <summary>
    /// Represents a single file in the source file hierarchy.
    /// </summary>
    public class FileNode : IIdentifiable, IPathProvider
    {
        public Permissions Options;

        public readonly IItemOwner Owner;

        private ComponentEntry _SourcePath;

        public Enum kind;

        public object Data;

        public bool HasOption(Permissions option)
        {
            // True when any bit of option is set, not necessarily all of them.
            return (Options & option) != 0;
        }

        public FileNode(ComponentEntry path, IItemOwner owner, Permissions options = Permissions.None)
        {
            Owner = owner;
            Options = options;
            // A null path throws, so SourcePath is never null after construction.
            SourcePath = path ?? throw new ArgumentNullException("Source object must have a path");
        }

        public void ApplySegment(string segment, bool replace)
        {
            // A null segment leaves the path as it is. replace selects which of the two path
            // operations is applied.
            if (segment == null)
                return;

            if (replace)
            {
                SourcePath = SourcePath.s(segment);
                return;
            }

            SourcePath = SourcePath.i(segment);
        }

        public override string ToString() => DisplayName;

        public string FileExtension => SourcePath.e;

        public ComponentEntry SourcePath
        {
            get { return _SourcePath; }
            private set { _SourcePath = value; }
        }

        ComponentEntry IPathProvider.Location => SourcePath;

        public string DisplayName => SourcePath.k;

        /// <summary>
        /// Same as DisplayName, so two FileNodes with the same path share an id.
        /// </summary>
        public string UniqueID => DisplayName;
    }

    /// <summary>
    /// User-defined filter that groups source files under a separate node.
    /// </summary>
    public class FilterDefinition : IIdentifiable
    {
        public readonly string FilterName;

        public readonly int Priority;

        public readonly string Extensions;

        public readonly _TargetType Target;

        /// <summary>
        /// Filled after construction. SourceFilterNode copies it to an array on each update.
        /// </summary>
        public List<IIdentifiable> Items = new List<IIdentifiable>();

        public FilterDefinition(VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories.SourceFileCategory category, _TargetType target)
        {
            Priority = category.Priority;
            FilterName = category.FilterName;
            Extensions = category.Extensions;
            Target = target;
        }

        /// <summary>
        /// Depends only on the name, so filters with the same name under different targets share an
        /// id.
        /// </summary>
        public string UniqueID => "vfilter:" + FilterName;
    }

    /// <summary>
    /// Node whose children can be loaded later.
    /// </summary>
    public class ContainerNode : IIdentifiable, IRenameable
    {
        private ComponentEntry _Location;

        /// <summary>
        /// Null until given to the constructor or to SetChildren.
        /// </summary>
        private IIdentifiable[] _Children;

        public readonly IItemOwner Owner;

        public readonly ContainerNode Parent;

        public IChildResolver Resolver;

        public _IconIndexType ExpandedIcon;

        public _IconIndexType CollapsedIcon;

        public string Tooltip;

        /// <summary>
        /// Whether the files under this node belong to the project (rather than to a shared SDK).
        /// </summary>
        public bool OwnsLocalFiles;

        public ComponentEntry Location
        {
            get { return _Location; }
            private set { _Location = value; }
        }

        public IIdentifiable[] Children
        {
            get { return _Children; }
            private set { _Children = value; }
        }

        public event Action<ContainerNode, IIdentifiable[]> ChildrenLoaded;

        public ContainerNode(ComponentEntry location, IIdentifiable[] children = null, IItemOwner owner = null)
        {
            Location = location;
            Children = children;
            Owner = owner;
        }

        /// <summary>
        /// A child takes Owner, Resolver and CollapsedIcon from its parent, but not ExpandedIcon,
        /// Tooltip or OwnsLocalFiles.
        /// </summary>
        protected ContainerNode(ContainerNode parent, string name, IIdentifiable[] children = null)
        {
            Location = parent.Location.t(name);
            Parent = parent;
            Children = children;
            Owner = parent.Owner;
            Resolver = parent.Resolver;
            CollapsedIcon = parent.CollapsedIcon;
        }

        public virtual ContainerNode CreateChild(string name)
        {
            return new ContainerNode(this, name, null);
        }

        /// <summary>
        /// Stores the children, then raises ChildrenLoaded synchronously on the calling thread.
        /// </summary>
        public void SetChildren(IIdentifiable[] children, Exception exception)
        {
            Children = children;
            ChildrenLoaded?.Invoke(this, children);
        }

        public bool Validate(string name, bool flag)
        {
            // With no resolver, every name is included.
            return Resolver?.ShouldInclude(this, name, flag) ?? true;
        }

        public void AddSegment(string segment)
        {
            Location = Location.i(segment);
        }

        /// <summary>
        /// Uses the resolver's output path when it is not null, and otherwise the location.
        /// </summary>
        public string UniqueID => Resolver?.GetOutputPath(this) ?? Location.k;
    }

    /// <summary>
    /// Placeholder that makes an otherwise empty directory appear in the tree.
    /// </summary>
    private class PlaceholderNode : IPathProvider, IIdentifiable
    {
        private ComponentEntry _Path;

        public PlaceholderNode(ComponentEntry path)
        {
            _Path = path.t("(empty)");
        }

        public ComponentEntry Path => _Path;

        ComponentEntry IPathProvider.Location => _Path;

        public string UniqueID => _Path.k;
    }

    private enum NodeOrder
    {
        Alphabetical = 0,
        Priority = 1,
        Custom = 2,
    }
}

/// <summary>
/// Tree node representing a user-defined source filter.
/// </summary>
internal abstract class SourceFilterNode<_ProjectType, _IconIndexType, _TargetType> : SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>
    where _IconIndexType : Enum
    where _TargetType : BuildTarget
{
    /// <summary>
    /// The current definition. Each matching UpdateFilter replaces it.
    /// </summary>
    private FilterDefinition _filter;

    /// <summary>
    /// Called before _filter is replaced, so an implementation can still read the previous
    /// definition.
    /// </summary>
    protected abstract void ApplyFilter(FilterDefinition filter);

    public _TargetType Target => _filter.Target;

    public SourceFilterNode(_ProjectType project, FilterDefinition filter, IProjectAnalyzer<_ProjectType> analyzer, _IconIndexType icon, _IconIndexType overlayIcon)
        : base(project, analyzer, true)
    {
        Style = DefaultFolderKind.Filter;
        ShortName = filter.FilterName;
        string prefix = "vfilter://";
        _TargetType target = filter.Target;
        Path2 = new BrowseSettings(prefix + (target != null ? target.FullPath : null) + "/" + filter.FilterName);
        IconIndex = icon;
        overlayIconIndex = overlayIcon;
        // Must be set before the UpdateFilter call below, which reads _filter.FilterName.
        _filter = filter;

        // Set only at construction. Later updates do not change it.
        if (filter.Items.Count == 1 && filter.Items[0] is GroupNode)
        {
            IsSingleGroup = true;
        }

        // Runs the derived ApplyFilter before the derived constructor body, then fills the
        // children from filter.Items.
        UpdateFilter(filter);
    }

    public override bool UpdateFilter(object value)
    {
        var filter = value as FilterDefinition;
        // Matches by name only. A value that is not a FilterDefinition yields null and is
        // rejected, unless the current name is itself null.
        if (_filter.FilterName != filter?.FilterName)
        {
            return false;
        }

        ApplyFilter(filter);
        _filter = filter;
        // Snapshots the list, so later changes to filter.Items need another UpdateFilter call.
        UpdateChildrenRecursively2(_filter.Items.ToArray());
        return true;
    }

    public override BrowseNode CreateProperties()
    {
        return new PropertyBag(new BrowseObject(this), Label, "Source Filter Properties");
    }

    /// <summary>
    /// Browse object for the properties shown in the property grid.
    /// </summary>
    public class BrowseObject
    {
        private SourceFilterNode<_ProjectType, _IconIndexType, _TargetType> _Item;

        public BrowseObject(SourceFilterNode<_ProjectType, _IconIndexType, _TargetType> sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        public string Name { get { return _Item.Label; } }

        /// <summary>
        /// Reads the current definition, so the grid shows the extensions from the latest update.
        /// </summary>
        public string Extensions { get { return _Item._filter?.Extensions; } }
    }
}

/*
 * Represents one file node in a CMake project tree, linked to the build target held in its item's
 * data. It creates display descriptors through the project and builds a property page from the
 * source files found at its path. A nested handler checks whether each file-level command is
 * available and forwards the chosen one to the project's single-file build or to its file
 * services, reading the node's Item and Descriptor each time. GetFolderState compares the data of
 * a set of nodes to this node's data by reference to decide whether they all share one target.
 */
using MeldeTia.Tools;
using ZalmeZa.BaseTypes;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.CMakeClient;

internal class HierarchyFileNode : HierarchyNode<ProjectHost, CMakeImageIndex, BuildTarget>, IOwnedItem, ITypedItem<BuildTarget>
{
	public HierarchyFileNode(ProjectHost project, HierarchyBase<ProjectHost, CMakeImageIndex, BuildTarget>.HierarchyItem item, ServiceProvider services) : base(project, item, services)
	{
		// The handler keeps a back-reference to this node, so every command it serves acts on this
		// node's current item and descriptor.
		CommandHandler = new BuildCommandHandler(this);
	}

    protected override bool HasSourceFile => Project.HasSourceFile(CurrentItem);

    /// <summary>
    /// Yields null when there is no item or when its data is not a BuildTarget.
    /// </summary>
    BuildTarget ITypedItem<BuildTarget>.Target => Item?.Data as BuildTarget;

    object IOwnedItem.Owner => Item;

    protected override ItemDescriptor CreateNode(HierarchyBase<ProjectHost, CMakeImageIndex, BuildTarget>.HierarchyItem item, bool expanded)
    {
        return Project.CreateDescriptor(item);
    }

    protected override ItemDescriptor CreateNamedNode(HierarchyBase<ProjectHost, CMakeImageIndex, BuildTarget>.HierarchyItem item, string name)
    {
        return Project.CreateNamedDescriptor(item, name);
    }

    public override void OnNameChanged(string name)
    {
        base.OnNameChanged(name);
        // Only linked items need the project to update their link after a rename; other items just
        // take the base rename.
        if (CurrentItem.Data is LinkedItem)
            Project.UpdateLinkedItem(this);
    }

    /// <summary>
    /// Returns Mixed when this node has no data, or when any item is not a HierarchyFileNode or
    /// holds different data. Otherwise it returns Uniform, and an empty sequence is Uniform too.
    /// For example, two file nodes sharing one BuildTarget instance give Uniform, and adding a node
    /// of another type gives Mixed.
    /// </summary>
    public ChildState GetFolderState(IEnumerable<IOwnedItem> items)
    {
        if (CurrentItem.Data == null)
            return ChildState.Mixed;
        // FirstOrDefault stops at the first item that does not match, so the remaining items are
        // not examined.
        if (items.FirstOrDefault(BelongsToOtherTarget) != null)
            return ChildState.Mixed;
        return ChildState.Uniform;
    }

    public override PropertyBag GetSourcePropertyObject()
    {
        ProjectFileQuery query;
        SourceFile[] files = Project.FileServices.FindSourceFiles(this, Item.Path, out query);
        // Shows a source-file property page only when matching source files were found; otherwise
        // the base page is used.
        if (!files.IsNullOrEmpty())
            return new CustomBrowseObject(new BrowseObject(this), m_DisplayName, "Source File Properties") { SourceFiles = files };
        return base.GetSourcePropertyObject();
    }

    private bool BelongsToOtherTarget(IOwnedItem item)
    {
        // Compares by reference, not by value. A non-file item gives null data, which never
        // matches here because GetFolderState has already ruled out null data for this node.
        return !ReferenceEquals((item as HierarchyFileNode)?.Item?.Data, CurrentItem.Data);
    }

    private class BuildCommandHandler : CommandBase
    {
        private readonly HierarchyFileNode _Node;

        public BuildCommandHandler(HierarchyFileNode node)
        {
            _Node = node;
        }

        public object CommandGroup => null;

        public void ExecuteCommand(ICommandSource context, object command)
        {
            // Of the CompileUnitKind commands, only Compile is acted on here.
            if (command is CompileUnitKind)
            {
                if ((CompileUnitKind)command == CompileUnitKind.Compile)
                    _Node.Project.BuildSingleFile(_Node.Descriptor.File, SingleFileBuildMode.Compile);
            }
            else if (command is BuildAction)
            {
                switch ((BuildAction)command)
                {
                    case BuildAction.Assemble:
                        _Node.Project.BuildSingleFile(_Node.Descriptor.File, SingleFileBuildMode.Assemble);
                        break;
                    case BuildAction.Preprocess:
                        _Node.Project.BuildSingleFile(_Node.Descriptor.File, SingleFileBuildMode.Preprocess);
                        break;
                    case BuildAction.ExcludeFromBuild:
                        _Node.Project.FileServices.SetExcludedFromBuild(_Node.Item, true);
                        break;
                    case BuildAction.IncludeInBuild:
                        _Node.Project.FileServices.SetExcludedFromBuild(_Node.Item, false);
                        break;
                    case BuildAction.DetachAndExclude:
                        // Detaches the item first and then marks it excluded, both on the same
                        // Item.
                        _Node.Project.DetachItem(_Node.Item);
                        _Node.Project.FileServices.SetExcludedFromBuild(_Node.Item, true);
                        break;
                    case BuildAction.Unshare:
                        _Node.Project.FileServices.SetShared(_Node.Item.Data, false, _Node.Item.Path);
                        break;
                    case BuildAction.Share:
                        _Node.Project.FileServices.SetShared(_Node.Item.Data, true, _Node.Item.Path);
                        break;
                    case BuildAction.OpenContainingFolder:
                        // Asks the shell to act on the full path of the item, resolved from its
                        // stored path.
                        ShellHost.Instance.Commands.Execute(_Node.Project.CommandTarget, new CommandDefinitions.ItemActionRequest(PathHelper.GetFullPath(_Node.Item.Path)), null);
                        break;
                }
            }
        }

        /// <summary>
        /// Virtual folders have no file on disk, so file actions are offered only when the data is
        /// not a VirtualFolder.
        /// </summary>
        private bool IsRealFile => !(_Node.Item.Data is VirtualFolder);

        /// <summary>
        /// Returns true or false for commands it recognizes and null for any other command.
        /// </summary>
        public bool? QueryCommandStatus(object command)
        {
            if (command is BuildAction)
            {
                switch ((BuildAction)command)
                {
                    case BuildAction.Assemble:
                        return IsRealFile && _Node.Project.CanBuildSingleFile(_Node.Descriptor.File, SingleFileBuildMode.Assemble);
                    case BuildAction.Preprocess:
                        return IsRealFile && _Node.Project.CanBuildSingleFile(_Node.Descriptor.File, SingleFileBuildMode.Preprocess);
                    case BuildAction.ExcludeFromBuild:
                        // Exclude and Include depend on the same Excluded flag, so at most one of
                        // them is enabled at a time.
                        return IsRealFile && _Node.Item != null && !_Node.Item.HasFlag(ItemFlags.Excluded);
                    case BuildAction.DetachAndExclude:
                        // Comparing the null-conditional result with false makes a missing item
                        // give false instead of throwing.
                        return IsRealFile && _Node.Item?.HasFlag(ItemFlags.Excluded) == false && _Node.Project.CanDetachItem(_Node.Item);
                    case BuildAction.IncludeInBuild:
                        return IsRealFile && _Node.Item != null && _Node.Item.HasFlag(ItemFlags.Excluded);
                    case BuildAction.Unshare:
                        return IsRealFile && (_Node.Item?.HasFlag(ItemFlags.Shared) ?? false) && _Node.Project.FileServices.CanChangeSharing(_Node.Item.Data, false, _Node.Item.Path);
                    case BuildAction.Share:
                        return IsRealFile && _Node.Item?.HasFlag(ItemFlags.Shared) == false && _Node.Project.FileServices.CanChangeSharing(_Node.Item.Data, true, _Node.Item.Path);
                    case BuildAction.OpenContainingFolder:
                        // Always available, even for virtual folders.
                        return true;
                    default:
                        return null;
                }
            }

            if (command is CompileUnitKind)
            {
                if ((CompileUnitKind)command == CompileUnitKind.Compile)
                    return _Node.Project.CanBuildSingleFile(_Node.Descriptor.File, SingleFileBuildMode.Compile);
                return null;
            }

            return null;
        }
    }
}

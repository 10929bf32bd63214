/*
 * Shows a folder of a CMake project in the tree and keeps the node in step with a ContainerNode
 * source. UpdateFilter subscribes to the source's ChildrenLoaded event, reads browse settings and
 * a display name for the source's path, and rebuilds the children. Each later load that comes from
 * the current source rebuilds them again. Renaming, deleting and the modifying commands act only
 * when the project has no host. The nested command handler works on the folder through
 * IFolderOwner: it asks the user through dialogs, changes the disk, then calls Refresh to redraw
 * the node.
 */
using System;
using System.IO;
using Dravidor.GUI;
using Dravidor.GUI.Portable.Services;

class FolderNode<_ProjectType, _IconIndexType, _TargetType> : SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>, EditableNode, IFolderOwner
    where _ProjectType : CMakeProjectModel
    where _IconIndexType : Enum
    where _TargetType : BuildTarget
{
    protected ContainerNode Source { get; private set; }

    /// <summary>
    /// A folder of a project with a host cannot be deleted from the tree; one without a host can be
    /// deleted from the disk.
    /// </summary>
    public virtual DeleteFlags GetSupportedDeleteFlags() => !HasNoHost ? DeleteFlags.None : DeleteFlags.DeleteFromStorage;

    public string GetEditLabel() => Label;

    public bool CanRename() => HasNoHost;

    public bool HasNoHost => project.Host == null;

    public string FullPath => Source.Location.FullPath;

    public FolderNode(_ProjectType project, IProjectAnalyzer<_ProjectType> tree, ContainerNode item, _IconIndexType icon, _IconIndexType warningIcon)
        : base(project, tree, true)
    {
        Source = item;
        // The source's expanded icon is used only when it is set and is not the enum's default
        // value. Otherwise the warning icon becomes the main icon and the given icon is drawn as
        // an overlay.
        if (item.ExpandedIcon != null && !item.ExpandedIcon.Equals(default(_IconIndexType)))
            IconIndex = item.ExpandedIcon;
        else
        {
            IconIndex = warningIcon;
            overlayIconIndex = icon;
        }
        // This runs before Commands is set, so the event subscription and the first child list
        // exist by the time any command can run.
        UpdateFilter(Source);
        Commands = new FolderCommandHandler(this);
    }

    public override bool UpdateFilter(object newSource)
    {
        // The handler is detached first so that repeated calls, such as Rename passing the same
        // Source back in, never subscribe OnListUpdated twice.
        if (Source != null)
            Source.ChildrenLoaded -= OnListUpdated;

        ContainerNode typedItem = newSource as ContainerNode;

        if (typedItem == null)
            return false;

        Source = typedItem;
        if (Source != null)
            Source.ChildrenLoaded += OnListUpdated;

        // The resolver, when there is one, may replace both the settings and the name through ref.
        // Path2 and ShortName keep whatever it leaves, and the tooltip is the name it starts from.
        BrowseSettings settings = project.GetBrowseSettings(typedItem.Location.FullPath);
        string name = typedItem.Tooltip;
        typedItem.Resolver?.PostProcessFile(typedItem, ref settings, ref name);
        Path2 = settings;
        ShortName = name;

        UpdateChildrenRecursively2(GetChildItems(Source));

        return true;
    }

    protected virtual IIdentifiable[] GetChildItems(ContainerNode a)
    {
        // A null child list becomes an empty array, so the update always gets an array.
        return a.Children ?? new IIdentifiable[0];
    }

    private void OnListUpdated(ContainerNode sender, IIdentifiable[] updatedObjects)
    {
        // Events from a container that is no longer this node's source are ignored.
        if (sender != Source)
            return;
        UpdateChildrenRecursively2(GetChildItems(sender));
    }

    public override BrowseNode CreateProperties()
    {
        return new PropertyBag(new BrowseObject(this), Label, "Folder Properties");
    }

    public virtual void Delete(bool confirmed)
    {
        // This does nothing unless the project has no host and the caller has confirmed.
        if (!HasNoHost || !confirmed)
            return;

        PackageInstaller.CleanupPackageFolder(Source.Location.FullPath);
        // The parent is refreshed so that the removed folder drops out of its listing.
        if (Source.Parent != null)
            project.RefreshNode<_ProjectType, _IconIndexType, _TargetType>(Source.Parent, true);
    }

    public virtual void Rename(string newName)
    {
        string dstFolder = PathUtil2.ReplaceFileName(Source.Location.FullPath, newName);
        // Directory.Move throws if the destination already exists, and then none of the steps
        // below run.
        Directory.Move(Source.Location.FullPath, dstFolder);
        // The order matters: the source's location is updated first, so that UpdateFilter reads
        // settings for the new path and Refresh reloads the renamed folder.
        Source.AddSegment(newName);
        UpdateFilter(Source);
        Refresh();
    }
    
    public void Refresh()
    {
        project.RefreshNode<_ProjectType, _IconIndexType, _TargetType>(Source, true);
    }

    public void OnSavedAs(string newLabel)
    {
    }

    public class BrowseObject
    {
        private FolderNode<_ProjectType, _IconIndexType, _TargetType> _Item;

        public BrowseObject(FolderNode<_ProjectType, _IconIndexType, _TargetType> sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        /// <summary>
        /// This is read from the node's current source on each access, so after a rename it shows
        /// the new path.
        /// </summary>
        public string Path => _Item.Source.Location.FullPath;
    }

    public class FolderCommandHandler : ICommandHandler
    {
        private IFolderOwner _Item;

        public FolderCommandHandler(IFolderOwner item)
        {
            _Item = item;
        }

        public object CommandGroupId => ProjectTreeCommand.FolderCommands;

        protected virtual string PromptNewFilePath(out string contents)
        {
            // The base version gives null contents, and File.WriteAllText writes an empty file for
            // null. Overrides can supply a template.
            contents = null;

            string name = AppHost.GUIService.CommonDialogs.AskForString("Enter New File Name", "Please enter the name of the file to create", "file.txt", "Name:", null);

            // A cancelled dialog returns null, and the caller then creates nothing.
            if (name == null)
                return null;

            return Path.Combine(_Item.FullPath, name);

        }

        protected virtual string[] PromptFilesToCopy()
        {
            return AppHost.GUIService.CommonDialogs.ShowMultiFileDialog(new MultiFileBrowseRequest("Select Files To Copy", "All Files|*.*", null));
        }

        public virtual void ExecuteCommand(ICommandSource Arg1, object Arg2)
        {
            // Only ProjectTreeCommand and CommandGroup values are handled; any other argument is
            // ignored.
            if (Arg2 is ProjectTreeCommand)
            {
                var commandId = (ProjectTreeCommand)Arg2;
                switch (commandId)
                {
                    case ProjectTreeCommand.Refresh:
                        _Item.Refresh();
                        return;
                    case ProjectTreeCommand.CreateFolder:
                        string folder = AppHost.GUIService.CommonDialogs.AskForString("Enter Folder Name", "Please enter the name of the folder to create", "New Folder", "Name:", null);
                        if (folder != null)
                        {
                            // CreateDirectory does not fail if the folder already exists, so the
                            // node is simply refreshed.
                            Directory.CreateDirectory(Path.Combine(_Item.FullPath, folder));
                            RefreshAfterAdd(NewItemKind.Folder, folder);
                            return;
                        }
                        break;
                }
            }
            else if (Arg2 is CommandGroup)
            {
                var group = (CommandGroup)Arg2;

                switch (group)
                {
                    case CommandGroup.AddExistingFiles:
                        CopyFilesIn();
                        break;
                    case CommandGroup.CreateFile:
                        string contents;
                        string name = PromptNewFilePath(out contents);

                        if (name != null)
                        {
                            // If the user declines the overwrite, the method returns before
                            // anything is written or refreshed.
                            if (File.Exists(name) && !Dialogs2.AskYesNo("Overwrite " + name + "?"))
                                return;
                            // The entered name may contain subfolders, so the parent directory is
                            // created before the file is written.
                            Directory.CreateDirectory(Path.GetDirectoryName(name));
                            File.WriteAllText(name, contents);
                            RefreshAfterAdd(NewItemKind.File, Path.GetFileName(name));
                            // After the tree is refreshed, the new file is opened in the editor
                            // with no line or column given.
                            AppHost.ActionRunner.ActiveSession.OpenSolutionRelativePath(name, -1, -1, CsvOpenMode.Default);
                        }
                        break;
                }
            }
        }

        protected virtual void RefreshAfterAdd(NewItemKind kind, params string[] newFiles)
        {
            // The base version ignores the kind and the names and only refreshes. Overrides
            // receive them so they can act on the specific new items.
            _Item.Refresh();
        }

        protected virtual void CopyFilesIn()
        {
            string[] filesToAdd = PromptFilesToCopy();
            if (filesToAdd != null)
            {
                foreach (var f in filesToAdd)
                {
                    // Only the file name of each selected path is kept, so every file lands
                    // directly in this folder. For example, a selected file at another path ending
                    // in "a.h" is copied as FullPath\a.h.
                    string fo = Path.Combine(_Item.FullPath, Path.GetFileName(f));

                    // If the user declines the overwrite, only that file is skipped and the loop
                    // moves on to the next one.
                    if (!File.Exists(fo) || Dialogs2.AskYesNo("Overwrite " + fo + "?"))
                        File.Copy(f, fo, true);
                }
                // The refresh runs once, after all files are copied.
                _Item.Refresh();
            }
        }

        public virtual bool? QueryCommandState(object Arg1)
        {
            if (Arg1 is ProjectTreeCommand)
            {
                switch ((ProjectTreeCommand)Arg1)
                {
                    case ProjectTreeCommand.Refresh:
                        return true;
                    case ProjectTreeCommand.CreateFolder:
                        // Folder creation follows the same no-host rule as the CommandGroup
                        // entries below. Refresh is available in either case.
                        return _Item.HasNoHost;
                    default:
                        return false;
                }
            }
            else if (Arg1 is CommandGroup)
            {
                switch ((CommandGroup)Arg1)
                {
                    case CommandGroup.Rename:
                        return CanModify;
                    case CommandGroup.CreateFile:
                        return CanModify;
                    case CommandGroup.AddExistingFiles:
                        return CanModify;
                    default:
                        return false;
                }
            }

            // Returning null means the argument is neither a ProjectTreeCommand nor a CommandGroup, so
            // this handler gives no answer about its state.
            return null;

        }

        /// <summary>
        /// The three modifying command groups all share this one check, so an override can change
        /// them together.
        /// </summary>
        protected virtual bool CanModify => _Item.HasNoHost;

        protected enum NewItemKind
        {
            File = 0,
            Folder = 1,
        }
    }
}

/*
 * Provides base classes for explorer tree nodes of a Vitis project. SnapshotNodeBase handles the
 * VitisSourceCodeGroup.Sources command by asking the owner's bound backend object for this item's
 * group visibility, or by toggling it. It hands every other command to the base class. Its check
 * state also comes from that backend visibility. A static helper turns a FolderSnapshot into a
 * FolderItem subtree by recursion, sorting subfolders and files by name.
 */
using System;
using System.IO;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.AppNoteTemplates;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisEditableJson;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisPlatformEditableJson;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisSdtParser;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisXsaParser;
using VisualGDB.Managed;
using VisualGDB.PublicInterface.VirtualFileSystem;
using VisualGDB.ResourceUtils;
using Dravidor;
using Dravidor.Tools;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.Exporter;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisEditableJson.Export;
using ZalmeZa.Parsing.CMake;
using ZalmeZa.WorkspaceMetadata;
using ZalmeZa.SymbolIndex;
using ZalmeZa.Tools;
using MeldeTia.Trees;
using MeldeTia.Trees.Naming;
using MeldeTia.Trees.Presentable;
using MeldeTia.Trees.TreeControl;

abstract class TargetItemBase2 : HierarchyNodeBase<VitisProject, ExplorerImages.ImageIndex, ParsedTarget>
{
    /// <summary>
    /// Each target item gets a new BuildSettings instance.
    /// </summary>
    protected TargetItemBase2(VitisProject project, bool enabled = true) : base(project, new BuildSettings(), enabled) { }
}

abstract class SnapshotNodeBase<BackendItemType> : BrowseObjectHost<VitisProject, ExplorerImages.ImageIndex, ParsedTarget, BuildSettings, BackendItemType>, ILazyWorkspaceCollectionNode
    where BackendItemType : class, ProjectItem
{
    protected SnapshotNodeBase(VitisProject project, BackendItemType item, bool enabled = true) : base(project, item, enabled) { }

    protected override bool? CanExecuteCommand(object command)
    {
        // Only the Sources value is handled here; other group values and all other commands fall
        // through to the base implementation.
        if (command is VitisSourceCodeGroup)
        {
            var sg = (VitisSourceCodeGroup)command;
            if (sg == VitisSourceCodeGroup.Sources)
                return this.Owner.BoundBackendObject.GetGroupVisibility(BackendItem);
        }

        return base.CanExecuteCommand(command);
    }
    
    protected override void ExecuteCommand(ICommandSource source, object command)
    {
        if (command is VitisSourceCodeGroup)
        {
            var sg = (VitisSourceCodeGroup)command;
            if (sg == VitisSourceCodeGroup.Sources)
            {
                // The early return keeps the base class from also running this command.
                this.Owner.BoundBackendObject.ToggleGroupVisibility(BackendItem);
                return;
            }
        }

        base.ExecuteCommand(source, command);
    }

    /// <summary>
    /// The check box mirrors IsGroupVisible for this item, so it changes whenever the backend's
    /// visibility changes.
    /// </summary>
    public virtual ItemState CheckState => Owner.BoundBackendObject.IsGroupVisible(BackendItem) ? ItemState.Checked : ItemState.Unchecked;

    public string Tooltip => null;

    public bool IsExpandable => false;

    public virtual void SetChecked(bool value)
    {
        // Changes the visibility through SwitchGroupVisibility on the backend for this item.
        Owner.BoundBackendObject.SwitchGroupVisibility(BackendItem);
    }

    public void SetDisplayName(string name)
    {
        // These nodes cannot be renamed, so this always throws.
        throw new NotSupportedException();
    }

    public virtual void OnRename(string name) { }

    /// <summary>
    /// Returns null for a null snapshot. The first call builds a PathResolver rooted at the top
    /// snapshot, and recursive calls reuse it, so every reference resolves against the same root.
    /// </summary>
    protected static ProjectItem CreateNode(LazyImageNode parent, PathResolver paths, FolderSnapshot fs, ParsedFileOrFolderBase backendObject, ExplorerImages.ImageIndex image, string name = null)
    {
        if (fs == null)
            return null;

        if (paths == null)
            paths = new PathResolver(fs.FullPath, PathMode.Default);

        var folderRef = paths.GetReference(fs.FullPath);

        // Subfolders come first, then files, each ordered by lowercased name, so "b" and "A" order
        // as "A", "b". Files take the given image as an override. Subfolders recurse with a null
        // name, so only the top folder gets NameOverride.
        var children = fs.Subfolders.OrderBy(f => f.FullPath.ToLower()).Select(f => CreateNode(parent, paths, f, backendObject, image, null))
            .Concat(fs.Files.OrderBy(f => f.ToLower()).Select<string, ProjectItem>(f => new HierarchyNodeBase<VitisProject, ExplorerImages.ImageIndex, ParsedTarget>.FileEntry(folderRef.GetFile(f), parent, EntryKind.File) { ImageIndexOverride = (int)image }));

        // The icon comes from the backend object when it is an IconProvider; otherwise
        // File_Generic is used.
        return new FolderItem(folderRef, children.ToArray(), parent)
        {
            BackendObject = backendObject,
            NameOverride = name,
            FixedImageIndex = (backendObject as IconProvider)?.IconIndex ?? ExplorerImages.ImageIndex.File_Generic
        };
    }
}

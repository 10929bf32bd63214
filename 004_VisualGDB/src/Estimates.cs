/*
 * Builds the tree nodes for a Vitis project view: folder nodes, an abstract base for target nodes,
 * and a generic item node. The item node sends its add and delete commands to the project's item
 * commands for the item it wraps and refuses renaming. Its static CreateItem helper turns a folder
 * snapshot into a sorted tree of folder and file nodes, recursing through subfolders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using MeldeTia.Trees.Presentable;
using ObroVex.Augmentations;
using ObroVex.GUI.Models.Augmentations;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

internal class ChildFolderNode : SourceNodeBase<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget>.ContainerNode {
    private readonly PhysicalFolderReference folder;

    /// <summary>
    /// The resource directory of the project that the folder shows; null for a folder of a target.
    /// </summary>
    public PhysicalFolderReference PhysicalFolder => folder;

    /// <summary>
    /// The node's entry joins the project location's local path with the folder's relative path;
    /// only this constructor stores the folder.
    /// </summary>
    public ChildFolderNode(XilinxVitisProject project, PhysicalFolderReference folder, IItemOwner owner) : base(new FolderInfo(project.ProjectLocation.LocalPath, PathKind.a).c(folder.RelativePath), null, owner) {
        this.folder = folder;
    }

    public ChildFolderNode(ComponentEntry entry, IIdentifiable[] children = null, IItemOwner owner = null) : base(entry, children, owner) {
    }

    /// <summary>
    /// CreateChild uses this so that child folders made under this node are also ChildFolderNode
    /// instances.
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

    /// <summary>
    /// Only the AddNewItem command group is handled here, and its state comes from the project for
    /// the wrapped Object; every other command falls through to the base class.
    /// </summary>
    protected override bool? GetCheckState(object command) {
        if (command is CommandGroup && (CommandGroup)command == CommandGroup.AddNewItem) {
            return project.ItemCommands.CanAddTo(Object);
        }
        return base.GetCheckState(command);
    }

    /// <summary>
    /// This pairs with GetCheckState: the command whose state is reported there is carried out
    /// here, and nothing reaches the base class for it.
    /// </summary>
    protected override void SetCheckState(ICommandSource args, object command) {
        if (command is CommandGroup && (CommandGroup)command == CommandGroup.AddNewItem) {
            project.ItemCommands.AddItem(Object);
            return;
        }
        base.SetCheckState(args, command);
    }

    public virtual DeleteFlags GetSupportedDeleteFlags() {
            // Only items that the project's state lists can be removed.
            if (!project.ItemCommands.CanDelete(Object)) {
                return DeleteFlags.None;
            }
            return DeleteFlags.RemoveFromProject;
        }

    /// <summary>
    /// Renaming is off throughout: there is no edit label, CanRename is false and Rename throws.
    /// </summary>
    public string GetEditLabel() {
            return null;
        }

    public bool CanRename() {
            return false;
        }

    /// <summary>
    /// The isChecked flag is ignored; the item is always handed to the project for deletion.
    /// </summary>
    public virtual void Delete(bool isChecked) {
        project.ItemCommands.DeleteItem(Object);
    }

    public void Rename(string name) {
        throw new NotSupportedException();
    }

    public virtual void OnSavedAs(string name) {
    }

    /// <summary>
    /// When root is null on the first call, it is made from this folder's own path, and that same
    /// root is passed down to every recursive call. Subfolders come before files, and each group is
    /// sorted by its lowercased path, so "b.c" and "A.h" end up as "A.h", "b.c". Only the top
    /// folder gets the tooltip, because the recursive calls pass null.
    /// </summary>
    protected static IIdentifiable CreateItem(IItemOwner owner, FolderInfo root, ParsedVitisWorkspace.FolderSnapshot folder, IChildResolver resolver, ExternalProjectImages.ExternalProjectImageIndex image, string tooltip = null) {
        if (folder == null) {
            return null;
        }

        if (root == null) {
            root = new FolderInfo(folder.FullPath, PathKind.a);
        }

        ComponentEntry entry = root.c(folder.FullPath);
        IEnumerable<IIdentifiable> children = folder.Subfolders
            .OrderBy(sub => sub.FullPath.ToLower())
            .Select(sub => CreateItem(owner, root, sub, resolver, image, null))
            .Concat(folder.Files
                .OrderBy(file => file.ToLower())
                .Select(file => (IIdentifiable)new SourceNodeBase<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, ParsedVitisWorkspace.ParsedTarget>.FileNode(entry.t(file), owner, Permissions.None) { kind = image }));

        // The collapsed icon comes from the resolver only when it is a ChildReferenceContext with
        // an icon; otherwise it falls back to the generic file image.
        return new ChildFolderNode(entry, children.ToArray(), owner) {
            Resolver = resolver,
            Tooltip = tooltip,
            CollapsedIcon = (resolver as ChildReferenceContext)?.Icon ?? ExternalProjectImages.ExternalProjectImageIndex.File_Generic
        };
    }
}

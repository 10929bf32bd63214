/*
 * A folder entry of the project hierarchy, created in one of three ways: from a folder reference
 * resolved through the project's dependent file system, from a ready source reference, or as a
 * renamed copy of another entry. Only the first constructor here assigns FolderRef.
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

/// <summary>
/// Project-tree folder entry. The first constructor resolves the folder's relative path against the
/// project's dependent file system and keeps the original FolderRef.
/// </summary>
internal class FolderItem : HierarchyNodeBase<VitisProject, ExplorerImages.ImageIndex, ParsedTarget>.FolderEntry
{
    /// <summary>
    /// The base initializer resolves folderRef.RelativePath with PathMode.Default before the body
    /// runs. A null project or folderRef therefore throws NullReferenceException there, before
    /// FolderRef is assigned. The entry passes null children to the base and hangs under parent.
    /// </summary>
    public FolderItem(VitisProject project, PhysicalFolderReference folderRef, LazyImageNode parent)
        : base(new PathResolver(project.BaseDependencyTracker.DependentFileSystem, PathMode.Default).GetReference(folderRef.RelativePath), null, parent)
    {
        this.FolderRef = folderRef;
    }

    /// <summary>
    /// With children and parent left at null, a caller can create an unattached entry from a source
    /// reference alone; FolderRef is not assigned by this constructor.
    /// </summary>
    public FolderItem(SourceReference folder, ProjectItem[] children = null, LazyImageNode parent = null) : base(folder, children, parent)
    {
    }

    /// <summary>
    /// Private, so within this class only WithName reaches it, passing the current entry as
    /// parentFolder.
    /// </summary>
    FolderItem(FolderItem parentFolder, string name, ProjectItem[] children = null)
        : base(parentFolder, name, children)
    {
    }

    /// <summary>
    /// The renamed copy is built from this folder and starts with no children.
    /// </summary>
    public override HierarchyNodeBase<VitisProject, ExplorerImages.ImageIndex, ParsedTarget>.FolderEntry WithName(string name)
    {
        return new FolderItem(this, name, null);
    }
}

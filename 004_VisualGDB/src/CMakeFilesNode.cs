/*
 * Builds the "CMake Files" navigator node from a cached CMake file API state. Each distinct input
 * not flagged isCMake becomes a file child, its path shortened by a path mapper built from the
 * model. GetChildren then resolves those descriptors against the owner's navigator.
 */
using MeldeTia.Tools;
using System.Collections.Generic;
using System.IO;
using System.Linq;

class CMakeFilesNode : TypedStateNavigatorItem<CMakeFileAPIState>
{
    public CMakeFilesNode(ResolveContext owner, CMakeFileAPIState cachedState)
        : base(owner, "CMake Files", WindowsExplorerBase.ImageIndex.Folder_CMake_Closed, WindowsExplorerBase.ImageIndex.Folder_CMake_Open, cachedState)
    {
        PendingMessage = new PendingMessageItem("cmake://cmake_files");
    }

    protected override string GetProjectDisplayName(CMakeFileAPIState state)
    {
        // The cast assumes Owner is a ProjectConfigurationContext, and a missing ConfigModel gives
        // a null display name instead of throwing.
        return ((ProjectConfigurationContext)Owner).ConfigModel?.CMakeDirectory;
    }

    private ProjectNavigatorItem<ResolveContext, WindowsExplorerBase.ImageIndex, ItemNavigatorItem.LibraryItem>.ChildDescriptor[]
        GetCMakeFileAPIFolders(CMakeFileAPIState state)
    {
        // A null state or model gives null, not an empty array, and GetChildren passes that null
        // on unchanged.
        if (state == null || state.Model == null)
            return null;

        var pathMapper = new CMakeFileAPIPathMapper(state.Model, Owner.PathConverter);
        // Distinct runs before the filter, so a repeated input yields one child, and every child
        // gets priority 24.
        return state.Inputs.EnsureNotNull()
            .Distinct()
            .Where(f => !f.isCMake)
            .ArraySelect(f => new ProjectNavigatorItem<ResolveContext, WindowsExplorerBase.ImageIndex, ItemNavigatorItem.LibraryItem>.ChildDescriptor(pathMapper.TrimPrefix(f.path), ConfigFolder, NodeKind.File) { Priority = 24 });
    }

    protected override IEnumerable<ReferenceRequest> GetChildren(CMakeFileAPIState state)
    {
        var res = GetCMakeFileAPIFolders(state);
        if (res == null)
            return null;

        return ProjectNavigatorItem<ResolveContext, WindowsExplorerBase.ImageIndex, ItemNavigatorItem.LibraryItem>.ResolveKeptItems(res, null, Owner.Navigator, null);
    }

    public ProjectNavigatorItem<ResolveContext, WindowsExplorerBase.ImageIndex, ItemNavigatorItem.LibraryItem>.ChildDescriptor[] GetFileNodes()
    {
        return GetCMakeFileAPIFolders(ConfigFolder);
    }
}

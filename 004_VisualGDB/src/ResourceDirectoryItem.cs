/*
 * Node for a target's resource directory reference: it lists the files found for it, shows
 * editable properties and supports removal but not renaming. Every change writes to the target's
 * settings, saves them and schedules a project reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using Dravidor.ProjectSystems.BaseTypes;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.CMakeClient;
using FileNode = SourceNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode;

class ResourceDirectoryItem : FolderItemBase<ProjectModel2.ResourceDirectory>, EditableNode, IItemProvider
{
    public ResourceDirectoryItem(CMakeProject builder, ProjectModel2.ResourceDirectory rd)
        : base(builder, rd.Reference?.Name, CMakeImageIndex.Folder_Resource_Closed, CMakeImageIndex.Folder_Resource_Open, rd)
    {
        Path2 = new BrowseSettings(rd.UniqueID);
    }

    public override bool UpdateFilter(object backendObject)
    {
        ProjectModel2.ResourceDirectory rsrc = backendObject as ProjectModel2.ResourceDirectory;
        if (rsrc == null)
            return false;
        // Keeps the node only when the reference name is unchanged. Unlike the constructor, this
        // line reads Reference without a null check.
        if (ShortName != rsrc.Reference.Name)
            return false;

        return base.UpdateFilter(backendObject);
    }

    public VisualGDB.Core.CMakeClient.ResourceDirectoryReference ResourceDirectory => UnderlyingObject.Reference;

    public DeleteFlags GetSupportedDeleteFlags() => DeleteFlags.RemoveFromProject;

    public string GetEditLabel() => null;

    public bool CanRename() => false;

    public string FolderPath => "rsrc://" + Path2.Path;

    protected override string GetItemName(ProjectModel2.ResourceDirectory cfg) => cfg.Reference.Name;

    /// <summary>
    /// Makes the property view use the editable BrowseObject below.
    /// </summary>
    protected override FolderNodeBase<ProjectModel2.ResourceDirectory, CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.BrowseObject CreateBrowseObject()
    {
        return new BrowseObject(this);
    }

    FileNode[] GetFileNodes(ProjectModel2.ResourceDirectory backendObject)
    {
        // Each ComponentEntry becomes a FileNode with the generic file icon.
        return backendObject.Files.Select(x => CreateFileNode(x)).ToArray();
    }

    protected override IEnumerable<IIdentifiable> GetChildren(ProjectModel2.ResourceDirectory backendObject)
    {
        FileNode[] subsources = GetFileNodes(backendObject);

        if (subsources == null)
            return null;

        return SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.CreateNodesSorted(subsources, null, project.SourceTreeOptions, null, this);
    }

    public FileNode[] GetChildItems()
    {
        return GetFileNodes(UnderlyingObject);
    }

    public void Delete(bool removeFiles)
    {
        // Settings are looked up by the owning target's name from GetTargetNameOrEmpty. When they
        // have no ResourceDirectories list, nothing is removed or saved.
        CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings settings = DataExtensions.GetOrDefault(project.TargetSettings, CMakeTargetItem.GetTargetNameOrEmpty(UnderlyingObject.Target));
        if (settings.ResourceDirectories != null)
        {
            settings.ResourceDirectories.Remove(UnderlyingObject.Reference);
            SaveAndReload();
        }
    }

    void SaveAndReload()
    {
        // Settings are saved before the reload is scheduled.
        project.SaveSettings();
        project.ScheduleReload(true);
    }

    public void Rename(string newName)
    {
        // CanRename returns false, and this method throws NotSupportedException.
        throw new NotSupportedException();
    }

    public void OnSavedAs(string newName)
    {
    }

    FileNode CreateFileNode(ComponentEntry entry)
    {
        return new FileNode(entry, UnderlyingObject, Permissions.None) { kind = CMakeImageIndex.File_Generic };
    }

    /// <summary>
    /// Each setter writes to the reference and saves and reloads at once, so editing several
    /// properties triggers one reload each.
    /// </summary>
    public class BrowseObject : FolderNodeBase<ProjectModel2.ResourceDirectory, CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.BrowseObject
    {
        ResourceDirectoryItem _Item;

        public string Name { get => _Item.ResourceDirectory.Name; set { _Item.ResourceDirectory.Name = value; _Item.SaveAndReload(); } }
        public string RelativePath { get => _Item.ResourceDirectory.RelativePath; set { _Item.ResourceDirectory.RelativePath = value; _Item.SaveAndReload(); } }
        public string FileMasks { get => _Item.ResourceDirectory.FileMasks; set { _Item.ResourceDirectory.FileMasks = value; _Item.SaveAndReload(); } }
        public bool IncludeSubdirectories { get => _Item.ResourceDirectory.IncludeSubdirectories; set { _Item.ResourceDirectory.IncludeSubdirectories = value; _Item.SaveAndReload(); } }

        public BrowseObject(ResourceDirectoryItem item) : base(item)
        {
            _Item = item;
        }
    }
}

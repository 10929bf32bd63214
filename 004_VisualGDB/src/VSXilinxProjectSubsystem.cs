/*
 * Supplies tree nodes for the source folders and files of a Vitis app, merging on-disk entries
 * with out-of-tree linked sources and with unsaved pending changes on the app: added files, added
 * directories, renames and deletions. AppSourcesFolder.GetChildItems builds a folder's children,
 * SourceItemActions adds new or copied files, and AppSourceItem removes and renames files. In-tree
 * edits are recorded in the app's PendingChanges, while out-of-tree files are edited as resource
 * entries in the Eclipse project file and then reloaded with LoadOutOfTreeSources. Each path ends
 * with NotifyWorkspaceChanged or RebuildProject so the view refreshes.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Services;
using GardaTec.Dialogs;
using VisualGDB.Common_GUI.WPF;

class AppSourcesFolder : FolderNode<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget>
{
    public AppSourcesFolder(XilinxVitisProject engine, ProjectViewFactory parentCollection, ChildFolderNode mainObj) :
        base(engine, parentCollection, mainObj, ExternalProjectImages.ExternalProjectImageIndex.Folder_Normal_Open, ExternalProjectImages.ExternalProjectImageIndex.Folder_Normal_Closed)
    {
        Commands = new SourceItemActions(this);
    }

    /// <summary>
    /// Returns folders first, then files, then any other children, with the first two groups sorted
    /// by UnderscorePrefixComparer. A folder not owned by a ParsedApp gets its raw children, or an
    /// empty array when there are none.
    /// </summary>
    protected override IIdentifiable[] GetChildItems(ContainerNode folder)
    {
        var app = folder.Owner as VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedApp;
        if (app == null)
            return folder.Children ?? new IIdentifiable[0];

        List<ContainerNode> folders = new List<ContainerNode>();
        List<FileNode> files = new List<FileNode>();
        List<IIdentifiable> specialSubitems = new List<IIdentifiable>();

        // Existing children are split into buckets so that linked files and pending directories
        // can be merged into the folder and file groups.
        foreach (var mi in folder.Children.EnsureNotNull())
        {
            if (mi is ContainerNode reg)
                folders.Add(reg);
            else if (mi is FileNode fi)
                files.Add(fi);
            else
                specialSubitems.Add(mi);
        }

        // The trailing backslash in the prefix tests below stops a sibling from matching: with
        // C:\app\src, the path C:\app\src2\a.c does not start with "C:\app\src\".
        var projectDir = Path.GetFullPath(folder.Location.FullPath);

        {
            var appPath = new FolderInfo(app.BaseDirectory, PathKind.Absolute);

            HashSet<string> addedDirs = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            // Pending added files are wrapped as resources with a null RelativePath, so below they
            // are shown as plain files rather than linked ones.
            foreach (var r in app.OutOfTreeSources.Concat(app.PendingChanges.AddedFiles.Select(x => new VisualGDB.Backend.EclipseResource { Name = x, RelativePath = null })))
            {
                try
                {
                    // Names are resolved against the app's base directory; a rooted name is
                    // returned unchanged by Path.Combine.
                    var fullPath = Path.GetFullPath(Path.Combine(app.BaseDirectory, r.Name));
                    // Only entries whose resolved path lies inside this folder go on; every
                    // other entry is skipped.
                    if (!fullPath.StartsWith(projectDir + "\\", StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    // With no resolver, every entry is included.
                    if (!(folder.Resolver?.ShouldInclude(folder, Path.GetFileName(r.Name), false) ?? true))
                        continue;

                    // A null key means the entry has no separator in its path relative to this
                    // folder, so it sits directly here; otherwise the key names the subdirectory
                    // to add as a folder node.
                    var projectSubpath = KeyValueSplitter.SplitAtNearestSeparator(NativePath.GetRelativePath2(projectDir, fullPath, false), '\\', null, null);

                    if (projectSubpath.Key == null)
                    {
                        if (r.RelativePath == null)
                            files.Add(new FileNode(appPath.Relativize(r.Name), app, Permissions.None) { kind = folder.CollapsedIcon });
                        else
                        {
                            // Linked files carry LinkedFileData with the resolved path and the
                            // resource, which AppSourceItem later uses to choose between removing
                            // the mapping and deleting from disk.
                            var imageIndex = (folder.Resolver as ChildReferenceContext)?.Icon ?? ExternalProjectImages.ExternalProjectImageIndex.File_Generic;

                            files.Add(new FileNode(appPath.Relativize(r.RelativePath), app, Permissions.None) { kind = imageIndex, Data = new LinkedFileData { FullPath = fullPath, Resource = r } });
                        }
                    }
                    else
                        addedDirs.Add(projectSubpath.Key);
                }
                catch
                {
                }
            }

            {
                HashSet<string> existingProjectContents = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                for (int i = 0; i < files.Count; i++)
                {
                    bool removed = false;
                    // The loop follows chains of pending renames, so a file renamed a.c to b.c and
                    // then to c.c ends as c.c. A null target marks a pending deletion;
                    // decrementing i after RemoveAt keeps the next file from being skipped.
                    while (app.PendingChanges.RenamedFiles.TryGetValue(files[i].SourcePath.FullPath, out var newPath))
                    {
                        if (newPath == null)
                        {
                            files.RemoveAt(i--);
                            removed = true;
                            break;
                        }

                        files[i].ApplySegment(newPath, false);
                    }

                    if (!removed)
                        existingProjectContents.Add(files[i].SourcePath.Name);
                }

                // Pending directories are absolute paths; only those under this folder count. For
                // C:\app\src\drivers the relative path is "drivers", which has no separator, so
                // the default key is the whole "drivers".
                foreach (var i in app.PendingChanges.AddedDirectories)
                {
                    if (i.StartsWith(projectDir + "\\", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var relativePath = i.Substring(projectDir.Length + 1).TrimStart(new char[] { '\\' });
                        var splitPath = KeyValueSplitter.SplitAtNearestSeparator(relativePath, '\\', relativePath, null);
                        var dir = splitPath.Key;
                        if (!string.IsNullOrEmpty(dir))
                            addedDirs.Add(dir);
                    }
                }

                // Names already present as folders are dropped, case-insensitively, so no
                // duplicate folder nodes are created.
                foreach (var existing in folders)
                    addedDirs.Remove(existing.Location.Name);

                foreach (var p in addedDirs)
                    folders.Add(folder.CreateChild(p));

                folders.Sort((a, b) => UnderscorePrefixComparer.Default.Compare(a.Location.Name, b.Location.Name));
                files.Sort((a, b) => UnderscorePrefixComparer.Default.Compare(a.SourcePath.Name, b.SourcePath.Name));

                return folders.Cast<IIdentifiable>().Concat(files.Cast<IIdentifiable>()).Concat(specialSubitems).ToArray();
            }
        }
    }

    /// <summary>
    /// Folders that map a physical directory offer both removal and deletion; all others keep the
    /// base behaviour.
    /// </summary>
    public override DeleteFlags GetSupportedDeleteFlags()
    {
        // A folder that maps a physical directory can also be removed from the project.
        if ((Source as ChildFolderNode)?.PhysicalFolder == null)
            return base.GetSupportedDeleteFlags();

        return (DeleteFlags.RemoveFromProject | DeleteFlags.DeleteFromStorage);
    }

    /// <summary>
    /// The resource-directory mapping is removed and the settings saved first. base.Delete runs
    /// only when the directory exists on disk, so a mapping whose directory is already gone can
    /// still be removed. A rebuild follows for app-owned or physically mapped folders.
    /// </summary>
    public override void Delete(bool forceDelete)
    {
        bool physicalParent = false;
        var physFolder = (Source as ChildFolderNode)?.PhysicalFolder;
        if (physFolder != null)
        {
            physicalParent = true;
            project.ProjectMode.ResourceDirectories.Remove(physFolder);
            project.SaveSettings();
        }

        if (Directory.Exists(Source.Location.FullPath))
            base.Delete(forceDelete);
        if (Source.Owner is VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedApp || physicalParent)
            project.RebuildProject(CoderefreshInitializationType.GUIAspectChanged);
    }

    /// <summary>
    /// After the base rename, app-owned folders trigger a rebuild so their contents are listed
    /// again.
    /// </summary>
    public override void Rename(string newName)
    {
        base.Rename(newName);
        if (Source.Owner is VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedApp)
            project.RebuildProject(CoderefreshInitializationType.GUIAspectChanged);
    }

    public class SourceItemActions : FolderCommandHandler
    {
        readonly AppSourcesFolder folder;

        public SourceItemActions(AppSourcesFolder folder) : base(folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// Shows the add-new dialog with the project's templates. The out name is the chosen
        /// template's string tag, or empty when it has none, and the target path is recorded as a
        /// pending addition so GetChildItems lists it before anything is saved.
        /// </summary>
        protected override string PromptNewFilePath(out string name)
        {
            var items = new List<AddNewProjectItemWindow.Item>();
            folder.project.CollectNewItemTemplates(null, items);
            var window = AddNewProjectItemWindow.Run(AppHost.GUIService, items.ToArray(), folder.Source.Location.FullPath, new ServiceProvider<XilinxVitisProject>(folder.project), null);

            name = (window.Item.Tag as string) ?? "";

            var app = folder.Source.Owner as VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedApp;
            var path = Path.Combine(window.Location, window.FinalName);
            if (app != null)
                app.PendingChanges?.AddPath(path);
            return path;
        }

        /// <summary>
        /// Throws when the folder has no owning app. Files under the app's base directory become
        /// pending additions. Files outside it, whose relative path starts with "..\" or is rooted,
        /// become linked resources named as if they lay in this folder, with RelativePath pointing
        /// back to the original, and out-of-tree sources are reloaded after each one.
        /// </summary>
        protected override void CopyFilesIn()
        {
            var app = folder.Source.Owner as VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedApp ?? throw new Exception("Failed to locate the app object");
            var files = AppHost.GUIService.CommonDialogs.ShowMultiFileDialog(new MultiFileBrowseRequest("Add Files to Target", "Sources and Headers|*.c;*.cpp;*.S;*.h;*.hpp;*.ld", null));
            if (files == null || files.Length == 0)
                return;
            var baseDir = app.BaseDirectory;
            var projDir = folder.Source.Location.FullPath;
            foreach (var f in files)
            {
                var r = NativePath.GetRelativePath2(baseDir, f, false);
                if (r.StartsWith("..\\") || Path.IsPathRooted(r))
                {
                    var newPath = Path.Combine(projDir, Path.GetFileName(f));
                    EclipseProjectFileExtensions.AddResource(app.EclipseProjectFile, new VisualGDB.Backend.EclipseResource { Name = NativePath.GetRelativePath2(baseDir, newPath, false), Type = "1", RelativePath = r });
                    app.LoadOutOfTreeSources();
                }
                else
                    app.PendingChanges?.AddPath(f);
            }

            RefreshAfterAdd(NewItemKind.File, files.ArraySelect(Path.GetFileName));
        }

        /// <summary>
        /// Only for new folders is each name bound to this folder's path in the pending changes;
        /// the workspace is notified in every case.
        /// </summary>
        protected override void RefreshAfterAdd(NewItemKind kind, params string[] fileNames)
        {
            var app = folder.Source.Owner as VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedApp;

            if (kind == NewItemKind.Folder && app != null)
            {
                foreach (var f in fileNames)
                    app.PendingChanges.BindFile(folder.Source.Location.FullPath, f);
            }

            folder.project.NotifyWorkspaceChanged();
        }

        /// <summary>
        /// Adding items is allowed only inside folders owned by a ParsedApp.
        /// </summary>
        protected override bool CanModify => folder.Source?.Owner is VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedApp;
    }
}

class AppSourceItem : FolderFileItem<XilinxVitisProject, ExternalProjectImages.ExternalProjectImageIndex, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedTarget>
{
    public AppSourceItem(XilinxVitisProject engine, FileNode obj, ProjectViewFactory container) : base(engine, obj, container)
    {
    }

    protected override bool HasApp => Descriptor?.Owner is VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedApp;

    /// <summary>
    /// A linked file can only be dropped from the project, which leaves the original file in place,
    /// and an in-tree file can only be deleted from storage; items without an app allow neither.
    /// </summary>
    public override DeleteFlags GetSupportedDeleteFlags()
    {
        if (Descriptor?.Owner is VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedApp)
        {
            if (Descriptor.Data is LinkedFileData)
                return DeleteFlags.RemoveFromProject;

            return DeleteFlags.DeleteFromStorage;
        }

        return DeleteFlags.None;
    }

    /// <summary>
    /// A linked file has its resource entry deleted by passing a null new name; an in-tree file
    /// gets a rename to null, which GetChildItems treats as a deletion. The result holds the old
    /// path's browse settings.
    /// </summary>
    protected override NodeResult RemoveItem(FileNode item, bool forceDelete)
    {
        var app = Descriptor?.Owner as VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedApp ?? throw new Exception("Failed to locate the app");

        if (item.Data is LinkedFileData logicalFile)
        {
            //out-of-tree file => remove mapping entry
            EclipseProjectFileExtensions.RenameOrDeleteResource(app.EclipseProjectFile, logicalFile.Resource.Name, null);
            app.LoadOutOfTreeSources();
        }
        else
        {
            //in-project file
            var fullPath = Path.GetFullPath(item.DisplayName);
            app.PendingChanges.RecordRename(fullPath, null);
        }

        project.NotifyWorkspaceChanged();

        return new NodeResult { OldPath = project.GetBrowseSettings(item.DisplayName) };
    }

    /// <summary>
    /// The old and new browse settings are captured before anything changes. Linked files are
    /// renamed in the project file's resource entry, and in-tree files get a pending rename. The
    /// node is updated at once with ApplySegment, so it shows the new name before the workspace
    /// reloads.
    /// </summary>
    protected override NodeResult RenameItem(FileNode item, string newName)
    {
        var app = Descriptor?.Owner as VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedApp ?? throw new Exception("Failed to locate the app");
        var newPath = item.SourcePath.WithFileName(newName);
        var rs = new NodeResult { OldPath = project.GetBrowseSettings(item.DisplayName), NewPath = project.GetBrowseSettings(newPath.FullPath) };

        if (item.Data is LinkedFileData file)
        {
            EclipseProjectFileExtensions.RenameOrDeleteResource(app.EclipseProjectFile, file.Resource.Name, newName);
            app.LoadOutOfTreeSources();
        }
        else
        {
            var oldFullPath = Path.GetFullPath(item.DisplayName);
            app.PendingChanges.RecordRename(oldFullPath, newName);
        }

        project.NotifyWorkspaceChanged();
        item.ApplySegment(newName, false);

        return rs;
    }
}

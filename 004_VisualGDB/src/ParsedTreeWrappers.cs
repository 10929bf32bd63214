/*
 * Builds the solution-tree nodes for a parsed Vitis workspace: application source folders, the
 * source files under them, and BSP library entries. AppSourcesFolder.BuildChildren merges the
 * children the base tree already has with linked out-of-tree sources from the app and with
 * not-yet-saved additions, renames, removals and new folders held in the app's PendingChanges. The
 * add, delete and rename handlers change either the Eclipse project file or PendingChanges, then
 * schedule a refresh so that BuildChildren runs again and shows the change. PendingChanges is the
 * shared state between the editing paths and the tree builder.
 */
using Microsoft.Win32;
using Dravidor;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Backend;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace;

/// <summary>
/// Folder node whose editing actions are provided by the nested AddItemActions created in the
/// constructor.
/// </summary>
internal class AppSourcesFolder : ProjectItemNodeBase<VitisProject, tc1.ImageIndex, ParsedTarget>
{
    public AppSourcesFolder(VitisProject code, BuildSettings settings, FolderItem folder) : base(code, settings, folder, tc1.ImageIndex.Folder_Normal_Open, tc1.ImageIndex.Folder_Normal_Closed)
    {
        c_6 = new AddItemActions(this);
    }

    /// <summary>
    /// Folders that do not belong to a ParsedApp keep their existing children unchanged, or get an
    /// empty array. For app folders the result lists folders first, then file entries, then any
    /// other items, with folders and files each sorted by name.
    /// </summary>
    protected override ProjectItem[] BuildChildren(HierarchyNodeBase<VitisProject, tc1.ImageIndex, ParsedTarget>.FolderEntry kit)
    {
        var app = kit.c as ParsedApp;
        if (app == null)
            return kit.p ?? new ProjectItem[0];

        List<HierarchyNodeBase<VitisProject, tc1.ImageIndex, ParsedTarget>.FolderEntry> folders = new List<HierarchyNodeBase<VitisProject, tc1.ImageIndex, ParsedTarget>.FolderEntry>();
        List<HierarchyNodeBase<VitisProject, tc1.ImageIndex, ParsedTarget>.FileEntry> existing = new List<HierarchyNodeBase<VitisProject, tc1.ImageIndex, ParsedTarget>.FileEntry>();
        List<ProjectItem> unsupported = new List<ProjectItem>();

        // Splits the existing children into folder entries, file entries and anything else so that
        // each group can be merged and sorted separately.
        foreach (ProjectItem o in kit.p.EnsureNotNull())
        {
            var folderEntry = o as HierarchyNodeBase<VitisProject, tc1.ImageIndex, ParsedTarget>.FolderEntry;
            if (folderEntry != null)
                folders.Add(folderEntry);
            else
            {
                var phys = o as HierarchyNodeBase<VitisProject, tc1.ImageIndex, ParsedTarget>.FileEntry;
                if (phys != null)
                    existing.Add(phys);
                else
                    unsupported.Add(o);
            }
        }

        // basePath is the absolute path of this folder, and each candidate source path is tested
        // against it.
        string basePath = Path.GetFullPath(kit.q.p);

        // Resource names are relative to the app's base directory, and file entries are created
        // from paths given to this resolver.
        PathResolver pathGenerator = new PathResolver(app.BaseDirectory, PathMode.a);
        HashSet<string> unnecessaryFolders = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        {
            // Pending additions are turned into resources with a null RelativePath, and that null
            // is what tells them apart from linked out-of-tree sources further down.
            foreach (var res in app.OutOfTreeSources.Concat(app.PendingChanges.e.Select(f => new EclipseResource() { Name = f, RelativePath = null })))
            {
                try
                {
                    // Any exception while handling one resource drops only that resource, because
                    // the empty catch lets the loop continue with the next one.
                    string fullPath = Path.GetFullPath(Path.Combine(app.BaseDirectory, res.Name));
                    if (PathHelper.o(fullPath, basePath))
                    {
                        // When kit.o is null the file is always accepted; otherwise its c_2 check
                        // on the file name decides.
                        if (kit.o?.c_2(kit, Path.GetFileName(res.Name), false) ?? true)
                        {
                            // The split is done on the path relative to this folder. A null Key
                            // adds a file entry directly here, and any other Key is recorded as a
                            // subfolder name to show.
                            string folder = PathSplitter.p(PathHelper.l(basePath, fullPath, false), '\\', null, null).Key;
                            if (folder == null)
                            {
                                // Pending additions get the folder's own icon value from kit.j,
                                // which throws if kit.j has no value.
                                if (res.RelativePath == null)
                                    existing.Add(new HierarchyNodeBase<VitisProject, tc1.ImageIndex, ParsedTarget>.FileEntry(pathGenerator.d(res.Name), app, EntryKind.b) { h = (int)kit.j.Value });
                                else
                                {
                                    // Linked sources carry an ExternalFileInfo holding their full
                                    // path and the Eclipse resource, and SourceFileNode2 later
                                    // uses it to route removals and renames to the project file.
                                    tc1.ImageIndex icon = (kit.o as IconProvider)?.a ?? tc1.ImageIndex.File_Generic;
                                    existing.Add(new HierarchyNodeBase<VitisProject, tc1.ImageIndex, ParsedTarget>.FileEntry(pathGenerator.d(res.RelativePath), app, EntryKind.b) { h = (int)icon, g = new ExternalFileInfo() { a = fullPath, b = res } });
                                }
                            }
                            else
                                unnecessaryFolders.Add(folder);
                        }
                    }
                }
                catch
                {
                }
            }

            for (int i = 0; i < existing.Count; i++)
            {
                // A rename is looked up again under the entry's new path after each step, so
                // chained renames are followed to the final name.
                while (app.PendingChanges.f.TryGetValue(existing[i].b_2.p, out var rename))
                {
                    if (rename == null)
                    {
                        // A null target marks a pending removal. Decrementing i makes the next
                        // iteration look at the entry that shifted into this slot.
                        existing.RemoveAt(i--);
                        break;
                    }
                    existing[i].f(rename, false);
                }
            }

            foreach (var pending in app.PendingChanges.a)
            {
                // The trailing backslash keeps a sibling such as C:\a\src2\x.c from matching
                // basePath C:\a\src.
                if (pending.StartsWith(basePath + "\\", StringComparison.InvariantCultureIgnoreCase))
                {
                    // For basePath C:\a\src and pending C:\a\src\drv\x.c, relativePath becomes
                    // drv\x.c, which is then split to get the subfolder key.
                    string relativePath = pending.Substring(basePath.Length + 1).TrimStart(new[] { '\\' });
                    string key = PathSplitter.p(relativePath, '\\', relativePath, null).Key;
                    if (!string.IsNullOrEmpty(key))
                        unnecessaryFolders.Add(key);
                }
            }

            // Only names that are not already present as folder entries become new folder nodes,
            // and the comparison ignores case.
            foreach (var folder in folders)
                unnecessaryFolders.Remove(folder.q.k);

            foreach (var folder in unnecessaryFolders)
                folders.Add(kit.a_2_2(folder));

            folders.Sort((c, b) => TextComparer.b.Compare(c.q.k, b.q.k));
            existing.Sort((a, b) => TextComparer.b.Compare(a.b_2.k, b.b_2.k));

            return folders.Cast<ProjectItem>().Concat(existing.Cast<ProjectItem>()).Concat(unsupported).ToArray();
        }
    }

    public override ItemState EditState
    {
        get
        {
            // Folders backed by a non-null b reference report ItemState.a instead of the base
            // state.
            if (base.a is FolderItem itemGroup && itemGroup.b != null)
                return ItemState.a;

            return base.EditState;
        }
    }

    public override void DeleteItem(bool a)
    {
        bool needRebuild = false;
        // Removing a PhysicalFolderReference changes the project-mode settings, so t1.i1 is called
        // and the workspace must be refreshed even if the folder is not part of an app.
        if (base.a is FolderItem ig && ig.b is PhysicalFolderReference pf)
        {
            needRebuild = true;
            t1.d2.ProjectModeSettings.ResourceDirectories.Remove(pf);
            t1.i1();
        }

        // The base delete runs only when the folder exists on disk.
        if (Directory.Exists(base.a.q.p))
            base.DeleteItem(a);

        if ((base.a.c is ParsedApp) || needRebuild)
            t1.RefreshWorkspace(VitisProject.bhh.c);
    }

    public override void Rename(string a)
    {
        base.Rename(a);
        // The workspace is refreshed after renaming app folders only.
        if (base.a.c is ParsedApp)
            t1.RefreshWorkspace(VitisProject.bhh.c);
    }

    public class AddItemActions : ProjectItemNodeBase<VitisProject, tc1.ImageIndex, ParsedTarget>.NodeEditorBase
    {
        public AddItemActions(AppSourcesFolder owner) : base(owner)
        {
            this.a = owner;
        }

        /// <summary>
        /// The chosen file path is returned whether or not the folder belongs to an app, but it is
        /// recorded as a pending addition only for app folders. os_path is empty when the selected
        /// item has no string tag.
        /// </summary>
        protected override string ShowAddNewItemDialog(out string os_path)
        {
            var items = new List<VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item>();
            this.a.t1.z_2_2_2_2_2(null, items);

            var result = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Run(items.ToArray(), this.a.a.q.p, new ProjectEditor<VitisProject>(this.a.t1));
            os_path = result.Item.Tag as string ?? "";
            ParsedApp app = this.a.a.c as ParsedApp;
            string path = Path.Combine(result.Location, result.FinalName);
            if (app != null)
                app.PendingChanges?.c(path);
            return path;
        }

        protected override void AddExistingFiles()
        {
            ParsedApp project = this.a.a.c as ParsedApp ?? throw new Exception("Failed to locate the app object");

            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Add Files to Target",
                Filter = "Sources and Headers|*.c;*.cpp;*.S;*.h;*.hpp;*.ld",
                Multiselect = true,
            };

            if (openFileDialog.ShowDialog() != true)
                return;

            string projectDir = project.BaseDirectory;
            string applicationDir = this.a.a.q.p;

            foreach (var path in openFileDialog.FileNames)
            {
                string relPath = PathHelper.l(projectDir, path, false);
                // A relative path that climbs out of the project directory, or a rooted path such
                // as one on another drive, means the file lies outside the project tree.
                if (relPath.StartsWith("..\\") || Path.IsPathRooted(relPath))
                {
                    string fileName = Path.Combine(applicationDir, Path.GetFileName(path));
                    // Outside files are linked by adding a resource to the Eclipse project file,
                    // with its name placed in this folder and its RelativePath pointing at the
                    // real file. Out-of-tree sources are reloaded after each file.
                    ProjectFileEditor.e(project.EclipseProjectFile, new EclipseResource { Name = PathHelper.l(projectDir, fileName, false), Type = "1", RelativePath = relPath });
                    project.LoadOutOfTreeSources();
                }
                else
                {
                    // Files inside the project tree are only recorded as pending additions.
                    project.PendingChanges?.c(path);
                }
            }

            // NodeOperation.c is passed here, so OnFilesAdded skips its per-file registration and
            // only schedules the refresh.
            OnFilesAdded(NodeOperation.c, openFileDialog.FileNames.ArraySelect(new Func<string, string>(Path.GetFileName)));
        }

        protected override void OnFilesAdded(NodeOperation a, params string[] b)
        {
            var app = this.a.a.c as ParsedApp;
            // Only NodeOperation.a registers each file name under this folder's path as a pending
            // change.
            if (a == NodeOperation.a && app != null)
            {
                foreach (var f in b)
                    app.PendingChanges.d(this.a.a.q.p, f);
            }

            this.a.t1.ScheduleRefresh();
        }

        /// <summary>
        /// Adding is allowed only when the folder's item belongs to a ParsedApp.
        /// </summary>
        protected override bool CanAddItems => this.a.a?.c is ParsedApp;
    }
}

internal class SourceFileNode2 : ProjectNodeBase<VitisProject, tc1.ImageIndex, ParsedTarget>
{
    public SourceFileNode2(VitisProject code, HierarchyNodeBase<VitisProject, tc1.ImageIndex, ParsedTarget>.FileEntry file, BuildSettings settings) : base(code, file, settings)
    {
    }

    protected override bool HasParsedApp => cwv?.j is ParsedApp;

    /// <summary>
    /// Linked out-of-tree files report ItemState.a, in-tree app files report ItemState.d, and files
    /// outside any app report ItemState.c.
    /// </summary>
    public override ItemState ItemKind
    {
        get
        {
            if (cwv?.j is ParsedApp)
            {
                if (cwv.g is ExternalFileInfo)
                    return ItemState.a;

                return ItemState.d;
            }

            return ItemState.c;
        }
    }

    protected override ItemResult RemoveSource(HierarchyNodeBase<VitisProject, tc1.ImageIndex, ParsedTarget>.FileEntry w, bool ry)
    {
        ParsedApp app = cwv?.j as ParsedApp ?? throw new Exception("Failed to locate the app");
        // Linked files are removed by deleting their resource from the Eclipse project file.
        // In-tree files get a null pending rename, which BuildChildren treats as a removal.
        if (w.g is ExternalFileInfo outOfTree)
        {
            ProjectFileEditor.a(app.EclipseProjectFile, outOfTree.b.Name, null);
            app.LoadOutOfTreeSources();
        }
        else
        {
            string currentFullPath = Path.GetFullPath(w.i);
            app.PendingChanges.b(currentFullPath, null);
        }

        this.t1.ScheduleRefresh();
        return new ItemResult { a = this.t1.g2(w.i) };
    }

    protected override ItemResult RenameSource(HierarchyNodeBase<VitisProject, tc1.ImageIndex, ParsedTarget>.FileEntry w, string rz)
    {
        ParsedApp app = cwv?.j as ParsedApp ?? throw new Exception("Failed to locate the app");

        // The new source reference is computed before w is renamed, while w still has its old
        // path.
        SourceReference hs = w.b_2.a(rz);

        // Both paths are captured before w.f runs, so the result pairs the old path w.i with the
        // new one.
        ItemResult job = new ItemResult { a = this.t1.g2(w.i), b = this.t1.g2(hs.p) };
        if (w.g is ExternalFileInfo outOfTree)
        {
            ProjectFileEditor.a(app.EclipseProjectFile, outOfTree.b.Name, rz);
            app.LoadOutOfTreeSources();
        }
        else
        {
            string currentFullPath = Path.GetFullPath(w.i);
            app.PendingChanges.b(currentFullPath, rz);
        }

        this.t1.ScheduleRefresh();
        // The entry node is renamed right away, so it matches the pending rename before the
        // scheduled refresh rebuilds the tree.
        w.f(rz, false);
        return job;
    }
}

/// <summary>
/// Tree node for a BSP library, shown with the archive icon, whose properties come from the browse
/// object below.
/// </summary>
internal class BspLibraryNode : TargetItemBase<BSPLibrary>
{
    public BspLibraryNode(VitisProject code, BSPLibrary bsp) : base(code, bsp, true)
    {
        a_8 = tc1.ImageIndex.Archive;
    }

    protected override BrowseObjectHost<VitisProject, tc1.ImageIndex, ParsedTarget, BuildSettings, BSPLibrary>.ami CreateBrowseObject()
    {
        return new BrowseObjectImpl(this).Annotate(b_6, "Library");
    }

    public class BrowseObjectImpl : BrowseObjectHost<VitisProject, tc1.ImageIndex, ParsedTarget, BuildSettings, BSPLibrary>.BrowseObjectBase<BspLibraryNode>
    {
        public BrowseObjectImpl(BspLibraryNode item) : base(item)
        {
        }

        /// <summary>
        /// All three properties return null when no library object is attached.
        /// </summary>
        public string Name => Object?.Name;
        public string Version => Object?.Version;
        public string Location => Object?.BaseDirectory;

    }
}

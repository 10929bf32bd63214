/*
 * Queues edits to a C++ project's file and filter tree in memory and applies them all when the
 * context is disposed. Callers add, remove or replace files and subfolders through a tree of
 * virtual folders with three roots: the project root, the sources folder and the headers folder.
 * Each call bumps a change counter, and Dispose uses those counters to pick a route. Small,
 * folder-free edits go through the Visual Studio project object model, with an optional progress
 * dialog. Anything else rewrites the .vcxproj or .vcproj XML directly, together with the .filters
 * file when one exists. The adder and the two XML editors all walk the same three roots, in the
 * same order.
 */
using Microsoft.VisualStudio.VCProjectEngine;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using VisualGDB;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.WPF;
using SourceAndHeaderFolders = GalleRio.SourceAndHeaderFolders;
using AdvancedFileConfiguration = GalleRio.AdvancedFileConfiguration;
using FlexibleFileReference = GalleRio.FlexibleFileReference;

class VsProjectEditContext : IProjectEditContext, IDisposable
{
    /// <summary>
    /// Small changes count single file or folder operations, and large changes count whole-folder
    /// replacements and subfolder removals. Changed folders counts folder additions and removals.
    /// Any nonzero folder count forces Dispose to edit the project file directly.
    /// </summary>
    int m_NumberOfSmallChanges, m_NumberOfLargeChanges, m_NumberOfChangedFolders;
    readonly string m_Description;
    ProjectNodeBase m_Project;
    readonly string m_ProjectDir;
    /// <summary>
    /// Holds toolchain and BSP identity only after SetPackageInformation is called. A value here
    /// makes Dispose do work even with zero file changes, and makes MsBuildProjectEditor rewrite
    /// the package property group.
    /// </summary>
    ProjectPackageInformation? m_PackageInformation;
    bool m_OfflineUpdateRequested;
    /// <summary>
    /// The name cache is filled at most once, on the first ContainsFileWithName call. After that,
    /// files added through this context are not reflected in it.
    /// </summary>
    bool m_FileNamesLoaded;
    /// <summary>
    /// Holds the folders whose replaced contents include at least one unexpanded path. Before
    /// choosing the object-model route, Dispose compares these folders against the live project.
    /// </summary>
    HashSet<VirtualFolder> m_TouchedFolders = new HashSet<VirtualFolder>();
    /// <summary>
    /// Uses the default HashSet comparer, so the lookup in ContainsFileWithName is case-sensitive.
    /// </summary>
    HashSet<string> m_ExistingFileNames = new HashSet<string>();

    public VsProjectEditContext(ProjectNodeBase project, string description)
    {
        m_Description = description;
        FullProjectPath = project.FullName;
        m_ProjectDir = Path.GetDirectoryName(FullProjectPath);
        m_Project = project;
        // These three roots have no parent folder. GetProjectStructure resolves each one by its
        // Kind instead of by name.
        RootFolder = new VirtualFolder(this, VirtualFolder.Kind.RootFolder);
        CategorizedFolders = new SourceAndHeaderFolders(new VirtualFolder(this, VirtualFolder.Kind.Sources), new VirtualFolder(this, VirtualFolder.Kind.Headers));
    }

    public SourceAndHeaderFolders CategorizedFolders { get; private set; }

    public IProjectFolderEditContext RootFolder { get; private set; }

    public string FullProjectPath { get; private set; }

    /// <summary>
    /// The file is added with no item type override and is not excluded from build. Its name is
    /// keyed in the root folder's pending list.
    /// </summary>
    public void AddFile(string filePath)
    {
        RootFolder.AddFile(filePath, null, false);
    }

    /// <summary>
    /// Compares bare file names only. For example, any project file ending in "main.c" matches
    /// "main.c" no matter which directory it sits in.
    /// </summary>
    public bool ContainsFileWithName(string fileName)
    {
        if (!m_FileNamesLoaded)
        {
            m_FileNamesLoaded = true;
            foreach (VCFile file in m_Project.Files)
                m_ExistingFileNames.Add(Path.GetFileName(file.FullPath));
        }
        return m_ExistingFileNames.Contains(fileName);
    }

    /// <summary>
    /// Renames only the first project file whose relative path matches oldPath, ignoring case. If
    /// nothing matches, it does nothing and reports no error. This change goes straight to the live
    /// project and does not pass through the queued edits.
    /// </summary>
    public void ReplaceFile(string oldPath, string newPath)
    {
        foreach (VCFile file in m_Project.Files)
        {
            if (StringComparer.InvariantCultureIgnoreCase.Compare(file.RelativePath, oldPath) == 0)
            {
                file.RelativePath = newPath;
                return;
            }
        }
    }

    /// <summary>
    /// Retries the save for as long as the user agrees after an access-denied error. Declining
    /// turns the failure into OperationCanceledException. Any other exception from saveFunc
    /// propagates unchanged on the first attempt.
    /// </summary>
    static void SaveWithRetry(Action<string> saveFunc, string fileName)
    {
        for (; ; )
        {
            try
            {
                saveFunc(fileName);
            }
            catch (UnauthorizedAccessException ex)
            {
                if (ErrorReporter.AskRetry("Failed to save " + fileName + ": " + ex.Message))
                    continue;
                throw new OperationCanceledException();
            }
            // This is reached only when saveFunc returned without throwing, so the loop ends after
            // the first successful save.
            break;
        }
    }

    /// <summary>
    /// Returns true as soon as any touched folder cannot be shown to match the live project. Each
    /// folder that does match gets IsUpToDate set, which lets VcProjectAdder skip re-adding its
    /// files. A false result therefore means every touched folder was marked up to date.
    /// </summary>
    bool TouchedFoldersDiffer()
    {
        // The 300 ms budget covers the whole check, not each folder. Running past it counts as
        // "differs" and sends Dispose to the direct file edit.
        var timer = new ElapsedTimer();
        // Shares resolved filter groups between folders, so parent lookups done for one touched
        // folder are reused by its siblings.
        var cache = new Dictionary<VirtualFolder, GenericVCProjectGroup>();
        foreach (var folder in m_TouchedFolders)
        {
            var group = folder.GetProjectStructure(cache);
            // A null group means the matching filter could not be found or read, so a match cannot
            // be proven.
            if (group == null)
                return true;
            if (timer.ElapsedMilliseconds > 300)
                return true;

            // Items rebuilds the dictionary from the live collection on every access, so it is
            // read once and the time is checked again afterwards.
            var items = group.Items;
            if (timer.ElapsedMilliseconds > 300)
                return true;

            // A count mismatch means files would be added or removed. For example, 3 queued files
            // against 4 existing entries fails the check here.
            if (items.Count != folder.FilesToAdd.Count)
                return true;

            foreach (var kv in folder.FilesToAdd)
            {
                if (!items.TryGetValue(kv.Key, out var file))
                    return true;
                // A file with the same name but a different path spelling still counts as changed.
                // For example, an unexpanded path using a macro differs from its expanded text.
                if (file.UnexpandedRelativePath != kv.Value.EffectivePath)
                    return true;
            }

            folder.IsUpToDate = true;
        }
        return false;
    }

    /// <summary>
    /// Applies every queued edit. The direct XML route is chosen when small changes exceed the
    /// configured fast-import threshold, when any folder was added or removed, when package
    /// identity changed or could not be read, when an offline update was requested, or when touched
    /// folders exceed 15 or cannot be shown up to date. All other cases use the object model.
    /// </summary>
    public void Dispose()
    {
        // Returns without doing anything when nothing was queued. Folder changes always come with
        // a small or large change, so they cannot slip past this check.
        if (m_NumberOfLargeChanges == 0 && m_NumberOfSmallChanges == 0 && !m_PackageInformation.HasValue)
            return;

        // For example, with a threshold of 50, adding 60 files switches to direct editing. Exactly
        // 50 still uses the object model.
        bool editFileDirectly = m_NumberOfSmallChanges > AppHost.ActionRunner.Settings.Common.GUI.FastFileImportThreshold;
        if (m_NumberOfChangedFolders != 0)
            editFileDirectly = true;

        if (m_PackageInformation.HasValue)
        {
            try
            {
                var pkg = m_PackageInformation.Value;
                // Builds a key such as "tc|1.0|bsp|2.0|rel" from the new package. The next line
                // expands the same five macros from the first project configuration so the two can
                // be compared as strings.
                string newPackageKey = string.Join("|", new[] { pkg.ToolchainID, pkg.ToolchainVersion, pkg.BSP_ID, pkg.BSP_VERSION, pkg.RelativeBSPPath });
                // A project with no configurations gives null here. That never equals the new key,
                // so it also forces the direct edit.
                string oldPackageKey = m_Project.Configurations.FirstOrDefault()?.Configuration?.ExpandMacros("$(ToolchainID)|$(ToolchainVersion)|$(BSP_ID)|$(BSP_VERSION)|$(RelativeBSPPath)");
                if (newPackageKey != oldPackageKey)
                    editFileDirectly = true;
            }
            catch
            {
                // Any failure reading the old package values is treated as a change, so the
                // package data is still written.
                editFileDirectly = true;
            }
        }

        if (m_OfflineUpdateRequested)
            editFileDirectly = true;

        // Touched folders matter only while the cheaper route is still possible.
        if (m_TouchedFolders.Count > 0 && !editFileDirectly)
        {
            // More than 15 folders is not compared. For example, 16 touched folders go straight to
            // the file edit.
            if (m_TouchedFolders.Count > 15)
                editFileDirectly = true;
            else
            {
                try
                {
                    if (TouchedFoldersDiffer())
                        editFileDirectly = true;
                }
                catch
                {
                    editFileDirectly = true;
                }
            }
        }

        if (editFileDirectly)
        {
            // The project is dispatched on its file extension, case-insensitively. Each editor
            // loads, edits and saves the XML itself.
            string projectFile = FullProjectPath;
            if (projectFile.EndsWith(".vcxproj", StringComparison.InvariantCultureIgnoreCase))
            {
                // The project file is rewritten inside the project's batch update scope, and the
                // scope is disposed after the save.
                using (m_Project.BeginBatchUpdate())
                {
                    var editor = new MsBuildProjectEditor(projectFile);
                    editor.Sync(this);
                }
            }
            else if (projectFile.EndsWith(".vcproj", StringComparison.InvariantCultureIgnoreCase))
            {
                using (m_Project.BeginBatchUpdate())
                {
                    var editor = new VcprojEditor(projectFile);
                    editor.Apply(this);
                }
            }
            else
                throw new Exception("Unsupported project file extension for " + projectFile);
        }
        else
        {
            // The first pass runs with dryRun true. It changes nothing and only counts the
            // operations into Progress.Progress, and that count sizes the progress bar.
            var adder = new VcProjectAdder(m_Project.VCProject, m_Project.FullName, true);
            adder.Run(this);
            int total = adder.Progress.Progress;
            // A fresh adder is built for the real pass so its progress counter starts at zero.
            adder = new VcProjectAdder(m_Project.VCProject, m_Project.FullName, false);
            // At most 10 operations run straight away with no window. For example, 25 operations
            // open a dialog whose bar maximum is 25.
            if (total > 10)
            {
                var window = new SourceAddingProgressWindow { DataContext = adder.Progress };
                adder.Progress.Maximum = total;
                // Pumps pending Windows messages on every progress update, so the dialog repaints
                // while the adder runs on the UI thread.
                adder.Progress.PropertyChanged += (s, e) => System.Windows.Forms.Application.DoEvents();
                // The real pass starts only once the window has rendered. The finally block closes
                // the dialog even if the pass throws, which lets ShowDialog return.
                window.ContentRendered += (s, e) =>
                {
                    try
                    {
                        adder.Run(this);
                    }
                    finally
                    {
                        window.Close();
                    }
                };
                AppHost.ShowDialog(window);
                // The real pass has already run inside the dialog, so the direct call below must
                // be skipped.
                return;
            }
            adder.Run(this);
        }
    }

    public override string ToString()
    {
        return string.Format("({0} large and {1} small changes pending)", m_NumberOfLargeChanges, m_NumberOfSmallChanges);
    }

    /// <summary>
    /// A later call replaces an earlier one, and only the last package information is applied on
    /// Dispose.
    /// </summary>
    public void SetPackageInformation(ProjectPackageInformation info)
    {
        m_PackageInformation = info;
    }

    /// <summary>
    /// Forces the direct file edit on Dispose, even when the queued changes alone would not require
    /// it.
    /// </summary>
    public void RequestOfflineUpdate()
    {
        m_OfflineUpdateRequested = true;
    }

    /// <summary>
    /// Serves as one node of the pending-edit tree. It records files and subfolders to add or
    /// remove and does not touch the project until an applier walks it. Its parent is used only to
    /// bump the shared counters and to reach the project directory.
    /// </summary>
    class VirtualFolder : IProjectFolderEditContext, GalleRio.IProjectFolderEditContext
    {
        VsProjectEditContext parent;
        /// <summary>
        /// Keyed by bare file name, ignoring case. Two files with the same name queued in one
        /// folder leave only the last entry, whether it is an add or a removal.
        /// </summary>
        public Dictionary<string, AddedFile> FilesToAdd = new Dictionary<string, AddedFile>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Holds one queued file together with its paths and the options to apply when it is added.
        /// </summary>
        public class AddedFile
        {
            public string FullPath;
            public string ShortPath;
            public string ItemTypeToSet;
            public AdvancedFileConfiguration AdditionalConfiguration;
            public bool ExcludedFromBuild;
            public string UnexpandedPath;
            public bool Remove;

            /// <summary>
            /// Prefixes ".\" unless the short path is already dot-relative or rooted. For example,
            /// "src\a.c" becomes ".\src\a.c", and "..\lib\b.c" stays unchanged. VcprojEditor writes
            /// this form into RelativePath.
            /// </summary>
            public string DotRelativePath
            {
                get
                {
                    if (ShortPath.StartsWith(".\\") || ShortPath.StartsWith("..\\") || Path.IsPathRooted(ShortPath))
                        return ShortPath;
                    return ".\\" + ShortPath;
                }
            }

            /// <summary>
            /// This is the path written into MSBuild Include attributes and compared during the
            /// up-to-date check. An unexpanded form, when set, takes priority over the short path.
            /// </summary>
            public string EffectivePath => UnexpandedPath ?? ShortPath;

            /// <summary>
            /// A rooted path keeps its full form and gets a short path relative to baseDir. A
            /// relative path is taken as relative to baseDir. For example, "src\a.c" with baseDir
            /// "P" gives a full path of "P\src\a.c" and a short path of "src\a.c".
            /// </summary>
            public AddedFile(string path, string baseDir)
            {
                if (Path.IsPathRooted(path))
                {
                    FullPath = path;
                    ShortPath = NativePath.GetRelativePath2(baseDir, path, false);
                    return;
                }
                FullPath = Path.Combine(baseDir, path);
                ShortPath = path;
            }
        }

        /// <summary>
        /// Keyed by subfolder name, ignoring case. A removal entry replaces any pending addition of
        /// the same name.
        /// </summary>
        public Dictionary<string, VirtualFolder> AddedSubFolders = new Dictionary<string, VirtualFolder>(StringComparer.InvariantCultureIgnoreCase);

        public VirtualFolder(VsProjectEditContext parent, VirtualFolder parentFolder, string shortName)
        {
            this.parent = parent;
            m_ParentFolder = parentFolder;
            m_ShortName = shortName;
        }

        /// <summary>
        /// This overload is used only for the three root nodes. Folders built by name keep
        /// Kind.Custom.
        /// </summary>
        public VirtualFolder(VsProjectEditContext parent, Kind kind) : this(parent, null, null)
        {
            m_Kind = kind;
        }

        public void AddFile(string filePath, string itemTypeToSet = null, bool excludedFromBuild = false)
        {
            parent.m_NumberOfSmallChanges++;
            FilesToAdd[Path.GetFileName(filePath)] = new AddedFile(filePath, parent.m_ProjectDir) { ItemTypeToSet = itemTypeToSet, ExcludedFromBuild = excludedFromBuild };
        }

        public void AddFileByFullPath(string fullPath, AdvancedFileConfiguration additionalConfiguration = null)
        {
            parent.m_NumberOfSmallChanges++;
            FilesToAdd[Path.GetFileName(fullPath)] = new AddedFile(fullPath, parent.m_ProjectDir) { AdditionalConfiguration = additionalConfiguration };
        }

        /// <summary>
        /// Both counters are bumped, so any AddFolder call forces the direct file edit on Dispose.
        /// Calling it again with the same name returns the existing node. A null filter leaves an
        /// earlier filter value in place.
        /// </summary>
        public IProjectFolderEditContext AddFolder(string name, string filter = null)
        {
            parent.m_NumberOfSmallChanges++;
            parent.m_NumberOfChangedFolders++;
            if (!AddedSubFolders.TryGetValue(name, out var result))
                AddedSubFolders[name] = result = new VirtualFolder(parent, this, name);
            if (filter != null)
                result.Filter = filter;
            return result;
        }

        /// <summary>
        /// Both interfaces share one implementation. The cast back to VirtualFolder satisfies the
        /// other interface's return type.
        /// </summary>
        GalleRio.IProjectFolderEditContext GalleRio.IProjectFolderEditContext.AddFolder(string name, string filter) => (VirtualFolder)AddFolder(name, filter);

        /// <summary>
        /// Queues a removal marker under the file's bare name. ShortPath is reset to fileName
        /// exactly as passed, because the editors match existing entries by that text.
        /// </summary>
        public void RemoveFileByName(string fileName)
        {
            FilesToAdd[Path.GetFileName(fileName)] = new AddedFile(fileName, parent.m_ProjectDir) { Remove = true, ShortPath = fileName };
            parent.m_NumberOfSmallChanges++;
        }

        public void RemoveSubfolderByName(string subfolderName)
        {
            // Replaces any queued additions for that subfolder with an empty node marked for
            // removal.
            AddedSubFolders[subfolderName] = new VirtualFolder(parent, this, subfolderName) { Remove = true };
            parent.m_NumberOfLargeChanges++;
            parent.m_NumberOfChangedFolders++;
        }

        /// <summary>
        /// Drops earlier queued files and marks the folder so the applier removes every existing
        /// entry that is not relisted. This counts as one large change regardless of how many files
        /// are passed.
        /// </summary>
        public void ReplaceContents(FlexibleFileReference[] files)
        {
            FilesToAdd.Clear();
            ReplaceCompletely = true;

            foreach (var fr in files)
            {
                string itemType = null;
                // Assembly files ending in ".s" get the ClCompile item type. All other files keep
                // the default chosen by the editor.
                if (fr.ExpandedFullPath.EndsWith(".s", StringComparison.InvariantCultureIgnoreCase))
                    itemType = "ClCompile";
                var fileDef = new AddedFile(fr.ExpandedFullPath, parent.m_ProjectDir)
                {
                    ItemTypeToSet = itemType,
                    UnexpandedPath = fr.UnexpandedFormIfRelevant,
                    AdditionalConfiguration = fr.AdditionalConfiguration,
                };
                // Only folders containing a file with an unexpanded path are checked in
                // TouchedFoldersDiffer.
                if (fileDef.UnexpandedPath != null)
                    parent.m_TouchedFolders.Add(this);
                FilesToAdd[Path.GetFileName(fr.ExpandedFullPath)] = fileDef;
            }
            parent.m_NumberOfLargeChanges++;
        }

        public bool IsUpToDate;
        public bool ReplaceCompletely;
        public bool Remove;
        public string Filter;
        readonly string m_ShortName;
        readonly VirtualFolder m_ParentFolder;
        readonly Kind m_Kind;

        //Returns null when attempt to get the project structure failed
        internal GenericVCProjectGroup GetProjectStructure(Dictionary<VirtualFolder, GenericVCProjectGroup> existingFilesCache)
        {
            if (existingFilesCache.TryGetValue(this, out var existing))
                return existing;
            if (m_ParentFolder != null)
            {
                var parentData = m_ParentFolder.GetProjectStructure(existingFilesCache);
                if (parentData == null)
                    return null;

                var subgroups = parentData.Subgroups;
                if (subgroups == null)
                    existing = null;
                else
                    existing = subgroups.GetOrDefault(m_ShortName);
            }
            else
            {
                try
                {
                    switch (m_Kind)
                    {
                        case Kind.Sources:
                            existing = GenericVCProjectGroup.TryCreate(VcProjectAdder.GetSourceFilter(parent.m_Project.VCProject, null));
                            break;
                        case Kind.Headers:
                            existing = GenericVCProjectGroup.TryCreate(VcProjectAdder.GetHeaderFilter(parent.m_Project.VCProject, null));
                            break;
                        case Kind.RootFolder:
                            existing = new GenericVCProjectGroup.ProjectGenericVCProjectGroup(parent.m_Project.VCProject);
                            break;
                    }
                }
                catch
                {
                }
            }
            existingFilesCache[this] = existing;
            return existing;
        }

        internal enum Kind
        {
            Custom,
            Sources,
            Headers,
            RootFolder,
        }
    }


    /// <summary>
    /// Gives filters and the project itself one shape for TouchedFoldersDiffer: named subgroups
    /// plus files keyed by name.
    /// </summary>
    abstract class GenericVCProjectGroup
    {
        public abstract Dictionary<string, GenericVCProjectGroup> Subgroups { get; }

        public abstract Dictionary<string, VCFile> Items { get; }

        /// <summary>
        /// Returns null when no filter was found, so GetProjectStructure can report the lookup as
        /// failed.
        /// </summary>
        internal static GenericVCProjectGroup TryCreate(VCFilter filter) => filter == null ? null : new FilterGenericVCProjectGroup(filter);

        protected GenericVCProjectGroup()
        {
        }

        internal class FilterGenericVCProjectGroup : GenericVCProjectGroup
        {
            private Dictionary<string, GenericVCProjectGroup> m_Subgroups;
            private readonly VCFilter Filter;

            public FilterGenericVCProjectGroup(VCFilter filter)
            {
                this.Filter = filter;
            }

            /// <summary>
            /// The subgroup map is built on first access and kept. If building it throws, the field
            /// stays null, this access returns null and the next access tries again.
            /// </summary>
            public override Dictionary<string, GenericVCProjectGroup> Subgroups
            {
                get
                {
                    if (m_Subgroups == null)
                        try
                        {
                            m_Subgroups = ((IVCCollection)Filter.Filters).OfType<VCFilter>().ToOverridingDictionary<string, GenericVCProjectGroup, VCFilter>(f => f.Name, f => new FilterGenericVCProjectGroup(f));
                        }
                        catch { }
                    return m_Subgroups;
                }
            }

            /// <summary>
            /// Rebuilt from the live collection on every access and keyed by VCFile.Name.
            /// </summary>
            public override Dictionary<string, VCFile> Items => ((IVCCollection)Filter.Files).OfType<VCFile>().ToOverridingDictionary(f => f.Name);
        }

        internal class ProjectGenericVCProjectGroup : GenericVCProjectGroup
        {
            private VCProject Project;

            public ProjectGenericVCProjectGroup(VCProject project)
            {
                this.Project = project;
            }

            private Dictionary<string, GenericVCProjectGroup> m_Subgroups;

            public override Dictionary<string, GenericVCProjectGroup> Subgroups
            {
                get
                {
                    if (m_Subgroups == null)
                        try
                        {
                            m_Subgroups = ((IVCCollection)Project.Filters).OfType<VCFilter>().ToOverridingDictionary<string, GenericVCProjectGroup, VCFilter>(f => f.Name, f => new FilterGenericVCProjectGroup(f));
                        }
                        catch { }
                    return m_Subgroups;
                }
            }

            /// <summary>
            /// The project's own files, keyed the same way as a filter's files.
            /// </summary>
            public override Dictionary<string, VCFile> Items => ((IVCCollection)Project.Files).OfType<VCFile>().ToOverridingDictionary(f => f.Name);
        }
    }


    /// <summary>
    /// Applies the queued tree through the Visual Studio project object model. With dryRun set it
    /// walks the same paths without changing the project and only advances Progress, which gives
    /// Dispose the operation count for the real pass.
    /// </summary>
    class VcProjectAdder
    {

        readonly VCProject m_Project;
        readonly VCFilter m_TargetSourceFilter, m_TargetHeaderFilter;
        readonly string m_ProjectDir;
        readonly bool DryRun;
        public SourceAddingProgressWindow.ProgressContext Progress = new SourceAddingProgressWindow.ProgressContext();

        public VcProjectAdder(VCProject project, string projectFullPath, bool dryRun)
        {
            m_Project = project;
            m_ProjectDir = Path.GetDirectoryName(projectFullPath);
            DryRun = dryRun;

            // Reads the filter list once and shares it between both category lookups.
            var filters = ((IVCCollection)project.Filters).OfType<VCFilter>().ToArray();
            m_TargetSourceFilter = GetSourceFilter(project, filters);
            m_TargetHeaderFilter = GetHeaderFilter(project, filters);
        }

        /// <summary>
        /// Prefers the first filter whose extension list contains "cpp" as a substring. Otherwise
        /// it takes the first filter whose name, lowercased, contains "source files". It returns
        /// null when neither matches.
        /// </summary>
        public static VCFilter GetSourceFilter(VCProject project, VCFilter[] filters = null)
        {
            filters = filters ?? ((IVCCollection)project.Filters).OfType<VCFilter>().ToArray();
            var filter = filters.FirstOrDefault(f => f.Filter.Contains("cpp"));
            if (filter == null)
                filter = filters.FirstOrDefault(f => f.Name.ToLower().Contains("source files"));
            return filter;
        }

        /// <summary>
        /// Same rule as GetSourceFilter, using "hpp" and "header files".
        /// </summary>
        public static VCFilter GetHeaderFilter(VCProject project, VCFilter[] filters = null)
        {
            filters = filters ?? ((IVCCollection)project.Filters).OfType<VCFilter>().ToArray();
            var filter = filters.FirstOrDefault(f => f.Filter.Contains("hpp"));
            if (filter == null)
                filter = filters.FirstOrDefault(f => f.Name.ToLower().Contains("header files"));
            return filter;
        }



        /// <summary>
        /// Syncs one virtual folder into vfilter, where null means the project root, and then
        /// recurses into its subfolders. Folders marked up to date skip the file sync but still
        /// have their subfolders walked. Each add, removal or replacement step advances Progress by
        /// one in both passes, so the dry run's total matches the real run.
        /// </summary>
        void Traverse(VirtualFolder folder, VCFilter vfilter)
        {
            if (folder == null)
                return;

            // A removed folder's filter is deleted outright. With a null vfilter nothing is
            // deleted, but the step is still counted.
            if (folder.Remove)
            {
                if (!DryRun && vfilter != null)
                    vfilter.Remove();
                Progress.Progress++;
            }
            else if (!folder.IsUpToDate)
            {

                // Existing files are keyed by their normalized full path, ignoring case.
                // Converting backslashes to forward slashes before GetFullPath lets differently
                // spelled paths to the same file match.
                Dictionary<string, VCFileEntry> existingFiles = new Dictionary<string, VCFileEntry>(StringComparer.InvariantCultureIgnoreCase);
                if (vfilter != null)
                    foreach (VCFile f in ((IVCCollection)vfilter.Files).OfType<VCFile>())
                        existingFiles[Path.GetFullPath(f.FullPath.Replace('\\', '/'))] = new VCFileEntry(f);

                foreach (var fa in folder.FilesToAdd.Values)
                {
                    Progress.Progress++;
                    Progress.CurrentFileName = Path.GetFileName(fa.ShortPath);
                    // A queued file already in the filter is not added again. SkipRemoval also
                    // protects it from the replace-completely sweep below.
                    if (existingFiles.TryGetValue(Path.GetFullPath(fa.FullPath.Replace('\\', '/')), out var existing))
                        existing.SkipRemoval = true;
                    else if (!DryRun)
                    {
                        {
                            try
                            {
                                VCFile file;
                                // Tries the short path first and falls back to the full path if
                                // the project engine rejects it.
                                try
                                {
                                    if (vfilter != null)
                                        file = (VCFile)vfilter.AddFile(fa.ShortPath);
                                    else
                                        file = (VCFile)m_Project.AddFile(fa.ShortPath);
                                }
                                catch
                                {
                                    if (vfilter != null)
                                        file = (VCFile)vfilter.AddFile(fa.FullPath);
                                    else
                                        file = (VCFile)m_Project.AddFile(fa.FullPath);
                                }

                                // Options are applied only to newly added files. Files that
                                // already existed keep their item type and build exclusion
                                // unchanged.
                                SetFileOptions(file, fa);

                            }
                            catch (Exception ex)
                            {
                                // A failure is logged and the loop continues, so one bad file does
                                // not stop the rest.
                                Diagnostics2.Log.Error(ex, "Failed to add " + fa.ShortPath);
                            }
                        }
                    }
                }

                // When contents are replaced, every existing file in the filter that was not
                // relisted is removed, and each removal counts one progress step.
                if (folder.ReplaceCompletely)
                    foreach (var kv in existingFiles.Values)
                    {
                        if (kv.SkipRemoval)
                            continue;
                        Progress.Progress++;
                        if (!DryRun)
                            kv.File.Remove();
                    }
            }


            // Subfolder names are compared with ==, which is case-sensitive, even though
            // AddedSubFolders is keyed ignoring case.
            foreach (var sf in folder.AddedSubFolders)
            {
                if (sf.Value.Remove)
                {
                    Progress.Progress++;
                    if (!DryRun)
                    {
                        VCFilter existing;
                        if (vfilter != null)
                            existing = ((IVCCollection)vfilter.Filters).OfType<VCFilter>().FirstOrDefault(f => f.Name == sf.Key);
                        else
                            existing = ((IVCCollection)m_Project.Filters).OfType<VCFilter>().FirstOrDefault(f => f.Name == sf.Key);
                        existing?.Remove();
                    }
                    // A removed subfolder is not walked further.
                    continue;
                }

                VCFilter target;
                if (vfilter != null)
                {
                    target = ((IVCCollection)vfilter.Filters).OfType<VCFilter>().FirstOrDefault(f => f.Name == sf.Key);
                    // In a dry run a missing filter is not created, so target stays null and the
                    // recursion counts its files against an empty filter.
                    if (target == null && !DryRun)
                    {
                        target = (VCFilter)vfilter.AddFilter(sf.Key);
                        // The extension filter is set only on filters created here. An existing
                        // filter keeps its own value.
                        if (sf.Value.Filter != null)
                            target.Filter = sf.Value.Filter;
                    }
                }
                else
                {
                    target = ((IVCCollection)m_Project.Filters).OfType<VCFilter>().FirstOrDefault(f => f.Name == sf.Key);
                    if (target == null && !DryRun)
                    {
                        target = (VCFilter)m_Project.AddFilter(sf.Key);
                        if (sf.Value.Filter != null)
                            target.Filter = sf.Value.Filter;
                    }
                }

                Traverse(sf.Value, target);
            }
        }

        /// <summary>
        /// Overwrites the item type only when one was requested and it differs. Exclusion is set on
        /// every file configuration.
        /// </summary>
        private void SetFileOptions(VCFile file, VirtualFolder.AddedFile fa)
        {
            if (!string.IsNullOrEmpty(fa.ItemTypeToSet) && (fa.ItemTypeToSet != file.ItemType))
                file.ItemType = fa.ItemTypeToSet;
            if (fa.ExcludedFromBuild)
            {
                try
                {
                    var configs = (IVCCollection)file.FileConfigurations;
                    // The configuration collection is indexed from 1, so i runs from 1 through
                    // Count.
                    for (int i = 1; i <= configs.Count; i++)
                        ((VCFileConfiguration)configs.Item(i)).ExcludedFromBuild = true;
                }
                catch (Exception ex)
                {
                    Diagnostics2.Log.Error(ex, "Failed to exclude " + fa.ShortPath + " from build");
                }
            }
        }

        /// <summary>
        /// Walks sources, then headers, then the root. A null category filter makes that category's
        /// files go to the project root.
        /// </summary>
        public void Run(VsProjectEditContext projectEdit)
        {
            Traverse((VirtualFolder)projectEdit.CategorizedFolders.Sources, m_TargetSourceFilter);
            Traverse((VirtualFolder)projectEdit.CategorizedFolders.Headers, m_TargetHeaderFilter);
            Traverse((VirtualFolder)projectEdit.RootFolder, null);
        }

        /// <summary>
        /// Pairs an existing project file with a flag saying it was relisted, so the
        /// replace-completely sweep leaves it alone.
        /// </summary>
        private class VCFileEntry
        {
            public bool SkipRemoval;
            public readonly VCFile File;

            public VCFileEntry(VCFile file)
            {
                File = file;
            }
        }
    }

    /// <summary>
    /// Edits an MSBuild .vcxproj and its optional .filters file as XML. The constructor indexes
    /// existing items and filters. Sync then marks items as kept, added or removed, deletes the
    /// removed ones and saves both files. Every item is tracked as a SourceReference and every
    /// filter as a PathSpecification, and removals wait until all three roots have been synced.
    /// </summary>
    class MsBuildProjectEditor
    {
        string FileName;
        readonly XmlDocument FileDocument2;
        readonly XmlDocument FilterDocument2;
        XmlNamespaceManager nsm1, nsm2;



        /// <summary>
        /// Keyed by the exact Include text, ignoring case. A later item with the same Include
        /// replaces the earlier one here, while AllReferences keeps both.
        /// </summary>
        Dictionary<string, SourceReference> References = new Dictionary<string, SourceReference>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// New project items are appended to this ItemGroup.
        /// </summary>
        XmlElement FileListParent;
        readonly XmlElement FilterListParent;
        readonly XmlElement FilterItemListParent;
        Dictionary<string, PathSpecification> Folders = new Dictionary<string, PathSpecification>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Keyed by full filter path such as "Source Files\Sub", ignoring case. Children also point
        /// at the same objects.
        /// </summary>
        Dictionary<string, PathSpecification> Filters = new Dictionary<string, PathSpecification>(StringComparer.InvariantCultureIgnoreCase);

        readonly PathSpecification SourceFilterSpec, HeaderFilterSpec;
        List<SourceReference> AllReferences = new List<SourceReference>();
        List<PathSpecification> AllPathSpecs = new List<PathSpecification>();

        const string VisualGDBPropertiesNodeName = "VisualGDBPackageDefinitions", FindComponentsImportNodeName = "VisualGDBFindComponents";
        const string XmlNamespace = "http://schemas.microsoft.com/developer/msbuild/2003";

        public MsBuildProjectEditor(string fileName)
        {
            FileName = fileName;
            FileDocument2 = new XmlDocument();
            FileDocument2.Load(fileName);
            nsm1 = new XmlNamespaceManager(FileDocument2.NameTable);
            nsm1.AddNamespace("x", XmlNamespace);
            string filterFileName = fileName + ".filters";
            if (File.Exists(filterFileName))
            {
                FilterDocument2 = new XmlDocument();
                FilterDocument2.Load(filterFileName);
                nsm2 = new XmlNamespaceManager(FileDocument2.NameTable);
                nsm2.AddNamespace("x", XmlNamespace);
            }


            // Indexes every child of every ItemGroup that has an Include attribute, not just
            // source and header items.
            foreach (XmlElement el in FileDocument2.DocumentElement.SelectNodes("x:ItemGroup/*", nsm1))
            {
                var include = el.GetAttribute("Include");
                if (!string.IsNullOrEmpty(include))
                {
                    var refs = new SourceReference(el);
                    References[include] = refs;
                    AllReferences.Add(refs);
                }
                // The first ItemGroup holding ClCompile or ClInclude receives new items.
                if (FileListParent == null)
                {
                    if (el.Name == "ClCompile" || el.Name == "ClInclude")
                        FileListParent = el.ParentNode as XmlElement;
                }
            }

            // When no such group exists, new items go into an empty ItemGroup appended at the end
            // of the project.
            if (FileListParent == null)
                FileListParent = FileDocument2.DocumentElement.AppendChild(FileDocument2.CreateElement("ItemGroup", XmlNamespace)) as XmlElement;

            if (FilterDocument2 != null)
            {
                foreach (XmlElement el in FilterDocument2.DocumentElement.SelectNodes("x:ItemGroup/x:Filter", nsm2))
                {
                    var include = el.GetAttribute("Include");
                    if (!string.IsNullOrEmpty(include))
                    {
                        // The Extensions child's text is split on ';', so "cpp;c;cc" becomes three
                        // entries. A filter with no Extensions element gets a null list.
                        var spec = new PathSpecification(include, el, el.SelectSingleNode("x:Extensions", nsm2)?.InnerXml?.Split(';')?.ToList());
                        Filters[include] = spec;
                        AllPathSpecs.Add(spec);
                        if (FilterListParent == null)
                            FilterListParent = el.ParentNode as XmlElement;
                    }
                }
                if (FilterListParent == null)
                    FilterListParent = FilterDocument2.DocumentElement.AppendChild(FilterDocument2.CreateElement("ItemGroup", XmlNamespace)) as XmlElement;

                // Links each filter to its parent by cutting the path at the last backslash. A
                // missing parent filter is created with a new unique identifier. Filters without a
                // backslash are top-level.
                foreach (var spec in Filters.Values.ToArray())
                {
                    var backslash = spec.Path.LastIndexOf('\\');
                    if (backslash != -1)
                    {
                        var parentPath = spec.Path.Substring(0, backslash);
                        if (!Filters.TryGetValue(parentPath, out var parent))
                        {
                            var filterElement = FilterListParent.AppendChild(FilterDocument2.CreateElement("Filter", XmlNamespace)) as XmlElement;
                            filterElement.SetAttribute("Include", parentPath);
                            // MSBuild filter entries carry a UniqueIdentifier element holding a
                            // GUID in braces.
                            filterElement.AppendChild(FilterDocument2.CreateElement("UniqueIdentifier", XmlNamespace)).InnerText = "{" + Guid.NewGuid().ToString() + "}";
                            Filters[parentPath] = parent = new PathSpecification(parentPath, filterElement);
                        }

                        parent.Children[spec.Path.Substring(backslash + 1)] = spec;
                    }
                    else
                    {
                        Folders[spec.Path] = spec;
                    }
                }

                // Links each item in the filters file to its project reference and, through its
                // Filter child, to the containing filter. Items whose Include is not in the
                // project file are ignored.
                foreach (XmlElement el in FilterDocument2.DocumentElement.SelectNodes("x:ItemGroup/*", nsm2))
                {
                    if (el.Name == "Filter")
                        continue;

                    var include = el.GetAttribute("Include");
                    if (string.IsNullOrEmpty(include) || !References.TryGetValue(include, out var existing))
                        continue;

                    existing.FilterReference = el;
                    var parentFilter = ((el.SelectSingleNode("x:Filter", nsm2) as XmlElement)?.InnerText);
                    if (string.IsNullOrEmpty(parentFilter) || !Filters.TryGetValue(parentFilter, out var filter))
                        continue;

                    // Keyed by the item's bare file name, so ReplaceCompletely can sweep it.
                    filter.ContainedReferences[Path.GetFileName(include)] = existing;
                    if (FilterItemListParent == null)
                        FilterItemListParent = el.ParentNode as XmlElement;

                }
                // New filter-file items go into the first ItemGroup that already holds them, or
                // into a new group appended at the end.
                if (FilterItemListParent == null)
                    FilterItemListParent = FilterDocument2.DocumentElement.AppendChild(FilterDocument2.CreateElement("ItemGroup", XmlNamespace)) as XmlElement;

                // The sources filter is the first that lists "cpp". Otherwise it is one named
                // exactly "source files", ignoring case. Without a filters file both specs stay
                // null, and Sync then treats the categories as the project root.
                SourceFilterSpec = Filters.Values.FirstOrDefault(p => p.ContainsExtension("cpp")) ?? Filters.Values.FirstOrDefault(p => (p.Path.ToLower() == "source files"));
                HeaderFilterSpec = Filters.Values.FirstOrDefault(p => p.ContainsExtension("hpp")) ?? Filters.Values.FirstOrDefault(p => (p.Path.ToLower() == "header files"));
            }
        }

        /// <summary>
        /// Removal runs only after all three roots are synced. This way a reference marked for
        /// removal in one place but kept or re-added in another survives through ExistsInProject.
        /// </summary>
        public void Sync(VsProjectEditContext projectEdit)
        {
            Sync((VirtualFolder)projectEdit.CategorizedFolders.Sources, SourceFilterSpec);
            Sync((VirtualFolder)projectEdit.CategorizedFolders.Headers, HeaderFilterSpec);
            Sync((VirtualFolder)projectEdit.RootFolder, null);

            foreach (var r in AllReferences)
            {
                if (!r.ToRemoveFromProject || r.ExistsInProject)
                    continue;
                r.ProjectReference.ParentNode.RemoveChild(r.ProjectReference);
                r.FilterReference?.ParentNode?.RemoveChild(r.FilterReference);
            }

            foreach (var f in AllPathSpecs)
            {
                if (f.ShouldRemove && f.FilterDefinition != null)
                    f.FilterDefinition.ParentNode?.RemoveChild(f.FilterDefinition);
            }


            // Rebuilds the package property group and the component import from scratch on every
            // run, so stale children from earlier runs do not remain.
            if (projectEdit.m_PackageInformation.HasValue)
            {
                var pkg = projectEdit.m_PackageInformation.Value;
                var targetsReference = FileDocument2.DocumentElement.SelectNodes("x:Import", nsm1).OfType<XmlElement>().FirstOrDefault(e => (e.GetAttribute("Project") == @"$(VCTargetsPath)\Microsoft.Cpp.props"));
                var configurationNode = FileDocument2.DocumentElement.SelectNodes("x:PropertyGroup", nsm1).OfType<XmlElement>().FirstOrDefault(e => (e.GetAttribute("Label") == VisualGDBPropertiesNodeName));
                var findComponentsNode = FileDocument2.DocumentElement.SelectNodes("x:ImportGroup", nsm1).OfType<XmlElement>().FirstOrDefault(e => (e.GetAttribute("Label") == FindComponentsImportNodeName));

                if (configurationNode == null)
                {
                    // A new property group is inserted just before the Microsoft.Cpp.props import,
                    // so without that import there is no place to put it and the edit stops with
                    // an exception.
                    if (targetsReference == null)
                        throw new Exception("Missing \"<Import Project=\"$(VCTargetsPath)\\Microsoft.Cpp.props\" />\" node in " + FileName);

                    configurationNode = FileDocument2.CreateElement("PropertyGroup", XmlNamespace);
                    configurationNode.SetAttribute("Label", VisualGDBPropertiesNodeName);
                    FileDocument2.DocumentElement.InsertBefore(configurationNode, targetsReference);
                }

                if (findComponentsNode == null)
                {
                    findComponentsNode = FileDocument2.CreateElement("ImportGroup", XmlNamespace);
                    findComponentsNode.SetAttribute("Label", FindComponentsImportNodeName);
                    // The import group is placed directly after the package property group.
                    FileDocument2.DocumentElement.InsertAfter(findComponentsNode, configurationNode);
                }

                while (findComponentsNode.HasChildNodes)
                    findComponentsNode.RemoveChild(findComponentsNode.FirstChild);

                var importNode = FileDocument2.CreateElement("Import", XmlNamespace);
                importNode.SetAttribute("Project", @"$(LOCALAPPDATA)\VisualGDB\FindComponents.props");
                findComponentsNode.AppendChild(importNode);

                while (configurationNode.HasChildNodes)
                    configurationNode.RemoveChild(configurationNode.FirstChild);

                SetPackageReferenceField(configurationNode, "ToolchainID", pkg.ToolchainID);
                SetPackageReferenceField(configurationNode, "ToolchainVersion", pkg.ToolchainVersion);
                SetPackageReferenceField(configurationNode, "BSP_ID", pkg.BSP_ID);
                SetPackageReferenceField(configurationNode, "BSP_VERSION", pkg.BSP_VERSION);
                SetPackageReferenceField(configurationNode, "InPlaceBSPSubdir", pkg.InPlaceBSPSubdir);
                SetPackageReferenceField(configurationNode, "RelativeBSPPath", pkg.RelativeBSPPath);

            }


            // The project file is saved before the filters file. Each save retries on
            // access-denied errors as long as the user agrees.
            SaveWithRetry(FileDocument2.Save, FileName);
            if (FilterDocument2 != null)
                SaveWithRetry(FilterDocument2.Save, FileName + ".filters");
        }

        /// <summary>
        /// Adds one child element per package field and skips null or empty values entirely, so no
        /// empty elements are written.
        /// </summary>
        private void SetPackageReferenceField(XmlElement parent, string tag, string value)
        {
            if (String.IsNullOrEmpty(value))
                return;
            var element = parent.OwnerDocument.CreateElement(tag, XmlNamespace);
            element.InnerText = value ?? "";
            parent.AppendChild(element);
        }

        /// <summary>
        /// Matches one virtual folder against the filter spec, where null means the project root or
        /// an unknown category. It marks existing references kept or removed, creates new items and
        /// filter entries, and recurses into subfolders, creating missing filters as it goes.
        /// </summary>
        private void Sync(VirtualFolder folder, PathSpecification spec)
        {
            if (folder == null)
                return;

            // Maps each configured extension to source (true) or header (false). Header extensions
            // are written second, so an extension in both lists counts as a header.
            var extensions = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var ext in (AppHost.ActionRunner.Settings.Common.Files.SourceExtensionsToImport ?? "").Split(';'))
                extensions[ext] = true;
            foreach (var ext in (AppHost.ActionRunner.Settings.Common.Files.HeaderExtensionsToImport ?? "").Split(';'))
                extensions[ext] = false;

            if (folder.Remove)
            {
                spec?.EnforceRemoval();
                return;
            }

            foreach (var f in folder.FilesToAdd.Values)
            {
                // A reference already marked for removal is treated as absent, so a file that is
                // queued again reuses its element below and is kept.
                if (References.TryGetValue(f.EffectivePath, out var existingReference) && !existingReference.ToRemoveFromProject)
                {
                    if (f.Remove)
                        existingReference.ToRemoveFromProject = true;
                    else
                        existingReference.ExistsInProject = true;
                }
                else if (!f.Remove)
                {
                    string itemType = f.ItemTypeToSet;
                    if (itemType == null)
                    {
                        // For example, "main.c" with "c" among the source extensions becomes
                        // ClCompile. "x.a" not in either list becomes Library, and an unknown
                        // extension becomes None.
                        if (extensions.TryGetValue(Path.GetExtension(f.FullPath).TrimStart('.'), out var isSource))
                            itemType = isSource ? "ClCompile" : "ClInclude";
                        else if (f.FullPath.EndsWith(".s", StringComparison.InvariantCultureIgnoreCase))
                            itemType = "ClCompile";
                        else if (f.FullPath.EndsWith(".a", StringComparison.InvariantCultureIgnoreCase) || f.FullPath.EndsWith(".lib", StringComparison.InvariantCultureIgnoreCase) ||
                                 f.FullPath.EndsWith(".o", StringComparison.InvariantCultureIgnoreCase))
                            itemType = "Library";
                        else
                            itemType = "None";
                    }

                    // An item found but marked for removal keeps its existing element, and only
                    // its Include is rewritten.
                    if (existingReference == null)
                        existingReference = new SourceReference(FileListParent.AppendChild(FileDocument2.CreateElement(itemType, XmlNamespace)) as XmlElement);

                    existingReference.ExistsInProject = true;

                    existingReference.ProjectReference.SetAttribute("Include", f.EffectivePath);

                    AllReferences.Add(existingReference);
                    References[f.EffectivePath] = existingReference;

                    if (f.AdditionalConfiguration?.Settings != null)
                        foreach (var cs in f.AdditionalConfiguration.Settings)
                        {
                            string configurationCondition = null;
                            // For example, configuration "Debug" gives the condition
                            // "'$(Configuration)|$(Platform)'=='Debug|VisualGDB'". A null name
                            // means the setting applies to all configurations.
                            if (cs.ConfigurationName != null)
                                configurationCondition = @"'$(Configuration)|$(Platform)'=='" + cs.ConfigurationName + @"|VisualGDB'";
                            // An existing child with the same name and an identical Condition is
                            // reused, with a missing Condition counting as empty. Otherwise a new
                            // child is appended.
                            var setting = existingReference.ProjectReference.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == cs.SettingName).FirstOrDefault(e => (e.GetAttribute("Condition") ?? "") == (configurationCondition ?? ""));
                            if (setting == null)
                            {
                                setting = existingReference.ProjectReference.OwnerDocument.CreateElement(cs.SettingName, XmlNamespace);
                                existingReference.ProjectReference.AppendChild(setting);
                            }
                            setting.InnerText = cs.SettingValue;
                            if (configurationCondition != null)
                                setting.SetAttribute("Condition", configurationCondition);
                        }

                    // Files in the project root, or synced without a filters file, get no filter
                    // entry.
                    if (spec != null && FilterDocument2 != null)
                    {
                        existingReference.FilterReference =
                            (FilterItemListParent.AppendChild(FilterDocument2.CreateElement(itemType, XmlNamespace)) as XmlElement);
                        existingReference.FilterReference.SetAttribute("Include", f.EffectivePath);
                        existingReference.FilterReference.AppendChild(FilterDocument2.CreateElement("Filter", XmlNamespace)).InnerText = spec.Path;
                    }
                }
            }

            // Only references loaded from the filters file are swept. Items added in this run are
            // not in ContainedReferences, and they have ExistsInProject set anyway.
            if (folder.ReplaceCompletely && spec != null)
            {
                foreach (var existing in spec.ContainedReferences.Values)
                    if (existing.ExistsInProject == false)
                        existing.ToRemoveFromProject = true;
            }

            foreach (var sf in folder.AddedSubFolders)
            {
                // At the project root the subfolder is looked up by its name as a full path in
                // Filters. Deeper down it is looked up among the parent's children. A filter
                // already marked for removal counts as missing, so a new one is created.
                if ((spec == null ? Filters : spec.Children).TryGetValue(sf.Key, out var specToEdit) && specToEdit.ShouldRemove)
                    specToEdit = null;

                if (sf.Value.Remove)
                    specToEdit?.EnforceRemoval();
                else
                {
                    // New filters are created only when a filters file exists. Otherwise the
                    // subfolder is synced with a null spec and its files get no filter entry.
                    if (FilterDocument2 != null && specToEdit == null)
                    {
                        string path;
                        if (spec == null)
                            path = sf.Key;
                        else
                            path = spec.Path + "\\" + sf.Key;

                        specToEdit = new PathSpecification(path, FilterListParent.AppendChild(FilterDocument2.CreateElement("Filter", XmlNamespace)) as XmlElement);
                        specToEdit.FilterDefinition.SetAttribute("Include", path);
                        specToEdit.FilterDefinition.AppendChild(FilterDocument2.CreateElement("UniqueIdentifier", XmlNamespace)).InnerXml = "{" + Guid.NewGuid().ToString() + "}";
                        AllPathSpecs.Add(specToEdit);
                        Filters[path] = specToEdit;

                        if (spec != null)
                            spec.Children[sf.Key] = specToEdit;
                    }

                    Sync(sf.Value, specToEdit);
                }
            }
        }

        /// <summary>
        /// Describes one filter from the filters file. It holds its subfilters, the references
        /// filed under it by bare file name, and its XML element.
        /// </summary>
        class PathSpecification
        {
            public Dictionary<string, PathSpecification> Children = new Dictionary<string, PathSpecification>(StringComparer.InvariantCultureIgnoreCase);
            public Dictionary<string, SourceReference> ContainedReferences = new Dictionary<string, SourceReference>(StringComparer.InvariantCultureIgnoreCase);
            public XmlElement FilterDefinition;
            public bool ShouldRemove;
            public readonly List<string> Extensions;
            public readonly string Path;

            /// <summary>
            /// Checks for an exact entry in the Extensions list. A filter without Extensions never
            /// matches.
            /// </summary>
            public bool ContainsExtension(string ext) => (Extensions?.IndexOf(ext) ?? -1) != -1;

            public PathSpecification(string path, XmlElement element, List<string> extensions = null)
            {
                Path = path;
                FilterDefinition = element;
                Extensions = extensions;
            }

            /// <summary>
            /// Marks this filter, every descendant and every reference filed under them for
            /// removal. Sync deletes them later unless a reference is re-added in the meantime.
            /// </summary>
            public void EnforceRemoval()
            {
                ShouldRemove = true;
                foreach (var ch in Children.Values)
                    ch.EnforceRemoval();
                foreach (var r in ContainedReferences.Values)
                    r.ToRemoveFromProject = true;
            }
        }

        /// <summary>
        /// Tracks one project item and its matching filter-file entry. An item is deleted only when
        /// ToRemoveFromProject is set and ExistsInProject is not.
        /// </summary>
        class SourceReference
        {
            public XmlElement ProjectReference;
            public XmlElement FilterReference;
            public bool ExistsInProject;
            public bool ToRemoveFromProject;

            public SourceReference(XmlElement projectReference)
            {
                ProjectReference = projectReference;
            }
        }
    }

    /// <summary>
    /// Edits an older .vcproj file, where filters are nested Filter elements under Files and each
    /// file is a File element with a RelativePath. The constructor loads the tree, Apply syncs the
    /// three roots against it, deletes flagged entries and saves the file.
    /// </summary>
    class VcprojEditor
    {
        string FileName;
        readonly XmlDocument Document;
        readonly XmlElement FileListNode;
        readonly FolderSpecification SourceFolder, HeaderFolder;
        FolderSpecification RootFolder;
        List<FolderSpecification> AllFolders = new List<FolderSpecification>();
        List<FileReference> AllFiles = new List<FileReference>();

        public VcprojEditor(string fileName)
        {
            FileName = fileName;
            Document = new XmlDocument();
            Document.Load(fileName);
            FileListNode = Document.DocumentElement.SelectSingleNode("Files") as XmlElement;
            // Without a Files element there is nowhere to record files, so loading stops here.
            if (FileListNode == null)
                throw new Exception("Failed to locate the file list node in " + fileName);

            RootFolder = LoadFolder(FileListNode, null);
            var topFolders = RootFolder.Children.Values;
            // Uses the top-level filter whose extension list contains "cpp", or one named "source
            // files". Apply falls back to the root when neither exists.
            SourceFolder = topFolders.FirstOrDefault(f => f.ContainsExtension("cpp")) ?? topFolders.FirstOrDefault(f => f.Name.ToLower() == "source files");
            HeaderFolder = topFolders.FirstOrDefault(f => f.ContainsExtension("hpp")) ?? topFolders.FirstOrDefault(f => f.Name.ToLower() == "header files");
        }

        /// <summary>
        /// Builds the folder tree recursively. Files are keyed by RelativePath with a leading ".\"
        /// removed, ignoring case, so ".\src\a.c" and "src\a.c" share one key. Entries without a
        /// path or name are skipped.
        /// </summary>
        FolderSpecification LoadFolder(XmlElement element, string name)
        {
            // The Filter attribute is split on ';'. A missing attribute reads as empty and gives a
            // single empty entry, which matches no extension.
            var folder = new FolderSpecification(element, name, element.GetAttribute("Filter")?.Split(';')?.ToList());

            foreach (XmlElement fileElement in element.SelectNodes("File"))
            {
                var relativePath = fileElement.GetAttribute("RelativePath");
                if (string.IsNullOrEmpty(relativePath))
                    continue;

                var key = relativePath;
                if (key.StartsWith(".\\"))
                    key = key.Substring(2);

                var reference = new FileReference(fileElement);
                AllFiles.Add(reference);
                folder.Files[key] = reference;
            }

            foreach (XmlElement filterElement in element.SelectNodes("Filter"))
            {
                var filterName = filterElement.GetAttribute("Name");
                if (string.IsNullOrEmpty(filterName))
                    continue;

                var subfolder = LoadFolder(filterElement, filterName);
                AllFolders.Add(subfolder);
                folder.Children[filterName] = subfolder;
            }

            return folder;
        }

        public void Apply(VsProjectEditContext projectEdit)
        {
            // Each category falls back to the root folder, so its files land in the root when no
            // matching filter exists.
            Sync((VirtualFolder)projectEdit.CategorizedFolders.Sources, SourceFolder ?? RootFolder);
            Sync((VirtualFolder)projectEdit.CategorizedFolders.Headers, HeaderFolder ?? RootFolder);
            Sync((VirtualFolder)projectEdit.RootFolder, RootFolder);

            // Removal waits until all three syncs finish, so a file re-added elsewhere in this run
            // is kept.
            foreach (var file in AllFiles)
            {
                if (file.ToRemove && !file.Exists)
                    file.Element.ParentNode.RemoveChild(file.Element);
            }

            foreach (var folder in AllFolders)
            {
                if (folder.ShouldRemove)
                    folder.Element?.ParentNode?.RemoveChild(folder.Element);
            }

            SaveWithRetry(Document.Save, FileName);
        }

        /// <summary>
        /// Same marking scheme as the MSBuild Sync, matched by ShortPath against the keys built in
        /// LoadFolder. Here spec is never null, because Apply passes the root as a fallback.
        /// </summary>
        void Sync(VirtualFolder folder, FolderSpecification spec)
        {
            if (folder == null)
                return;

            if (folder.Remove)
            {
                spec.EnforceRemoval();
                return;
            }

            foreach (var kv in folder.FilesToAdd)
            {
                // A reference already marked for removal is treated as absent, so re-adding it
                // reuses its element and clears the removal.
                if (spec.Files.TryGetValue(kv.Value.ShortPath, out var reference) && !reference.ToRemove)
                {
                    if (kv.Value.Remove)
                        reference.ToRemove = true;
                    else
                        reference.Exists = true;
                }
                else if (!kv.Value.Remove)
                {
                    if (reference == null)
                        reference = new FileReference(spec.Element.AppendChild(Document.CreateElement("File")) as XmlElement);

                    reference.Exists = true;
                    // Rewrites the path in dot-relative form, for example "src\a.c" becomes
                    // ".\src\a.c".
                    reference.Element.SetAttribute("RelativePath", kv.Value.DotRelativePath);
                    AllFiles.Add(reference);
                    spec.Files[kv.Value.ShortPath] = reference;
                }
            }

            // Marks every file in this folder that was not kept or added during this sync for
            // removal.
            if (folder.ReplaceCompletely)
            {
                foreach (var reference in spec.Files.Values)
                    if (!reference.Exists)
                        reference.ToRemove = true;
            }

            foreach (var sf in folder.AddedSubFolders)
            {
                // A subfolder already marked for removal counts as missing, so adding it again
                // creates a fresh Filter element.
                if (spec.Children.TryGetValue(sf.Key, out var subfolderSpec) && subfolderSpec.ShouldRemove)
                    subfolderSpec = null;

                if (sf.Value.Remove)
                    subfolderSpec?.EnforceRemoval();
                else
                {
                    if (subfolderSpec == null)
                    {
                        subfolderSpec = new FolderSpecification(spec.Element.AppendChild(Document.CreateElement("Filter")) as XmlElement, sf.Key);
                        subfolderSpec.Element.SetAttribute("Name", sf.Key);
                        AllFolders.Add(subfolderSpec);
                        spec.Children[sf.Key] = subfolderSpec;
                    }

                    Sync(sf.Value, subfolderSpec);
                }
            }
        }

        /// <summary>
        /// Describes one Filter element, or the Files root, with its subfolders and files.
        /// </summary>
        class FolderSpecification
        {
            public XmlElement Element;
            public bool ShouldRemove;
            public readonly List<string> Extensions;
            public readonly string Name;

            public bool ContainsExtension(string ext) => (Extensions?.IndexOf(ext) ?? -1) != -1;

            public Dictionary<string, FolderSpecification> Children = new Dictionary<string, FolderSpecification>(StringComparer.InvariantCultureIgnoreCase);
            public Dictionary<string, FileReference> Files = new Dictionary<string, FileReference>(StringComparer.InvariantCultureIgnoreCase);

            public FolderSpecification(XmlElement element, string name, List<string> extensions = null)
            {
                Name = name;
                Element = element;
                Extensions = extensions;
            }

            /// <summary>
            /// Marks this folder, every subfolder and every file under them for removal. Apply
            /// deletes the elements after all syncs have run.
            /// </summary>
            public void EnforceRemoval()
            {
                ShouldRemove = true;
                foreach (var ch in Children.Values)
                    ch.EnforceRemoval();
                foreach (var f in Files.Values)
                    f.ToRemove = true;
            }
        }

        /// <summary>
        /// Tracks one File element. It is deleted only when ToRemove is set and Exists is not.
        /// </summary>
        class FileReference
        {
            public bool ToRemove;
            public XmlElement Element;
            internal bool Exists;

            public FileReference(XmlElement element)
            {
                Element = element;
            }
        }
    }
}

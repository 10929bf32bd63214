/*
 * Edits a CMake project's build scripts on behalf of its targets. Each target is resolved, and its
 * structured properties are built from a target type definition and the statement that declares
 * it. Edits are then written through those properties or straight into the open CMake documents:
 * sources added, renamed, deleted or excluded, references, renames, removals, source groups and
 * linker settings. Per-target edit state lives in a record keyed by UniqueID, made on first use by
 * GetOrCreateTargetRecord; most target edits pass through it, and it refuses edits during a
 * refresh or for targets with a pending deletion or rename. After a reload, ApplyTargetOverrides
 * lays the recorded edits over the new model and reports a renamed target that reappears under
 * another UniqueID. BeginRefresh and StopRefresh bracket a reload, and StopRefresh drops every
 * record.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Services;
using Dravidor.ProjectSystems.BaseTypes;
using GardaTec.Dialogs;
using ZalmeZa.CodeModel;
using ZalmeZa.Commands;
using ZalmeZa.Editor.Coordinates;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.WPF.CMake;
using static VariableModel;
using Dravidor.PropertyEngine;
using BSPEngine;
using PathComparer = VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder.PathComparer;
using AutoDiscoveredDirectory = GalleRio.CppEngine.AutoDiscoveredDirectory;
using ProjectTarget = ProjectModel2.ProjectTarget;
using ResourceDirectoryReference = VisualGDB.Core.CMakeClient.ResourceDirectoryReference;
using FileNode = SourceNodeBase<CMakeProject, VisualGDB.CMakeClient.CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode;
using TargetHeaderDiscoveryMode = VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode;
using VirtualProjectItemFolder = VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.VirtualProjectItemFolder;

internal partial class CMakeEditManager : TargetResolver<ProjectTarget, BuildTools.BuildRuleInfo>, ITargetAttachable<ProjectTarget>, IProjectWriter<ProjectTarget>, IDisposable, BuildLog2
{
    /// <summary>
    /// The project whose build scripts are edited, the scripts open for editing, and the edit
    /// state of each target being edited (by its UniqueID). The manager is used from the GUI
    /// thread that made it only.
    /// </summary>
    const string CMakeListsFileName = "CMakeLists.txt";
    /// <summary>
    /// Statement names are lower-cased before being compared with this, so any casing of the
    /// command in a script matches; it is also the name given to statements inserted to exclude
    /// files.
    /// </summary>
    const string SetSourceFilePropertiesCommand = "set_source_files_properties";

    /// <summary>
    /// Stands for the new target's name in the names and texts of its template files.
    /// </summary>
    const string TargetNamePlaceholder = "$$TARGETNAME$$";

    /// <summary>
    /// Supplies paths, settings, the query builder and the load and reload calls used after each
    /// edit.
    /// </summary>
    readonly CMakeProject m_Project;
    /// <summary>
    /// Holds the parsed CMake documents that statements and properties are edited in; disposed
    /// together with the manager.
    /// </summary>
    readonly CMakeFileContext m_FileContext;

    /// <summary>
    /// The project's CMake files opened for editing (a kind of project edits its own statements
    /// through them).
    /// </summary>
    protected CMakeFileContext FileContext => m_FileContext;
    /// <summary>
    /// Edit records keyed by target UniqueID, filled lazily by GetOrCreateTargetRecord and emptied
    /// by ClearTargets when a refresh stops, so a record holds only edits made since the last
    /// reload.
    /// </summary>
    readonly Dictionary<string, TargetRecord> m_TargetRecords = new Dictionary<string, TargetRecord>();
    /// <summary>
    /// Captured at construction; GetTargetState answers only on this thread and returns null on any
    /// other.
    /// </summary>
    readonly Thread m_GUIThread = Thread.CurrentThread;

    /// <summary>
    /// A rename written to the scripts and not yet seen in a reloaded model.
    /// </summary>
    PendingRename m_PendingRename;

    /// <summary>
    /// The target definitions and the project's custom definition directory that they were
    /// loaded with.
    /// </summary>
    ComponentLocation m_TargetDefinitions;
    /// <summary>
    /// The custom definition directory setting seen when m_TargetDefinitions was built; when the
    /// setting differs, UpdateTargetDefinitions rebuilds the set.
    /// </summary>
    string m_CustomDefinitionDirectory;

    /// <summary>
    /// The base receives null as its first argument and the project as its second; the file context
    /// is created here and owned until Dispose.
    /// </summary>
    public CMakeEditManager(CMakeProject project)
        : base(null, project)
    {
        m_Project = project;
        m_FileContext = new CMakeFileContext(project);
    }

    /// <summary>
    /// Recognises a set_source_files_properties statement whose arguments end in PROPERTIES
    /// HEADER_FILE_ONLY TRUE (or 1), compared case-insensitively; the arguments before that tail
    /// are the files it excludes from compilation.
    /// </summary>
    private static bool IsHeaderFileOnlyStatement(CMakeStatement statement)
    {
        if (statement.Name.ToLower() != SetSourceFilePropertiesCommand)
            return false;

        // The last three arguments in reverse order, so '... PROPERTIES HEADER_FILE_ONLY TRUE'
        // yields {"true", "header_file_only", "properties"}; a statement with fewer than three
        // arguments fails the length check below.
        string[] lastArguments = Enumerable.Reverse(statement.Arguments).Take(3).ArraySelect(x => x.Text?.ToLower());
        if (lastArguments.Length < 3)
            return false;
        if (lastArguments[0] != "true" && lastArguments[0] != "1")
            return false;
        if (lastArguments[1] != "header_file_only")
            return false;
        if (lastArguments[2] != "properties")
            return false;
        return true;
    }

    /// <summary>
    /// The path under which the entry is written in the target's scripts, as the project computes
    /// it; with nullIfSame the result can be null, and several callers then fall back to the plain
    /// path.
    /// </summary>
    protected string GetSourceReference(ProjectTarget target, ComponentEntry entry, bool nullIfSame = false)
    {
        return m_Project.GetSourceDisplayPath(target, entry, nullIfSame);
    }

    /// <summary>
    /// Excludes a file by listing it in an unconditional HEADER_FILE_ONLY statement of the script
    /// defining its target, or re-includes it by taking it out of every such statement. The change
    /// is also recorded as an override, so ApplyTargetOverrides shows it in the next loaded model.
    /// </summary>
    public virtual void SetSourceFileProperties(FileNode node, bool excluded)
    {
        // Only a file owned by a target can be excluded; any other owner ends the call with an
        // exception.
        ProjectTarget target = node.Owner as ProjectTarget ?? throw new Exception("Could not locate a target that defines " + node.DisplayName);
        // Creating the record also loads the target's properties and throws during a refresh or
        // when the target has a pending deletion or rename.
        TargetRecord record = GetOrCreateTargetRecord(ref target, ResolveMode.EditProperties);
        if (target.BuildRule.Location.RawFilePath == null)
            throw new Exception(target.RawModel.name + " does not have a known definition location");

        // The handle from CreateFileHandle is prepared for the defining file before its document
        // is fetched.
        CreateFileHandle(target.BuildRule.Location.RawFilePath).Prepare(target.BuildRule.Location.RawFilePath);
        CMakeDocument document = GetProjectFile(target.BuildRule.Location.RawFilePath);
        // Statements with a condition are ignored, so exclusions inside if() blocks are neither
        // reused nor undone here.
        CMakeStatement[] statements = document.Statements.Where(x => x.Condition == null).Where(IsHeaderFileOnlyStatement).ToArray();
        string path = GetSourceReference(target, node.SourcePath, false);
        if (excluded)
        {
            // All new exclusions collect in the first matching statement.
            CMakeStatement statement = statements.FirstOrDefault();
            if (statement == null)
            {
                // No suitable statement exists yet: one is inserted holding only the PROPERTIES
                // tail, and the file path is put in front of it below.
                BuildRequest request = default(BuildRequest);
                request.Name = SetSourceFilePropertiesCommand;
                request.Arguments = new string[] { "PROPERTIES", "HEADER_FILE_ONLY", "TRUE" };
                statement = document.InsertStatement2(InsertPosition.Before, null, request, out int unused);
            }

            // Removing the path before inserting it at index 0 keeps a single copy even if the
            // file was already listed.
            statement.Arguments.Remove(path);
            statement.Arguments.Insert(0, path);
            // Applies the changed argument list to the statement in its document.
            statement.SetValue(this);
        }
        else
        {
            bool found = false;
            foreach (CMakeStatement statement in statements)
            {
                // A non-negative result means the path was listed and removed; the path is taken
                // out of every matching statement, not just the first.
                if (statement.Arguments.Remove(path) >= 0)
                {
                    found = true;
                    statement.SetValue(this);
                }
            }

            // A file whose exclusion is not in any unconditional statement cannot be re-included
            // here.
            if (!found)
                throw new Exception("Could not find any unconditional set_source_files_properties statements that exclude " + node.DisplayName + ".");
        }

        // Keyed by the node's FileExtension value; ApplyTargetOverrides looks overrides up by each
        // source file's Path.
        record.Overrides.GetOrInsertNew(node.FileExtension).IsExcluded = excluded;
        m_Project.OnProjectLoaded();
    }

    /// <summary>
    /// Inserts find_test_framework right after the project() statement of the top-level
    /// CMakeLists.txt. The call does nothing when any statement of that name is already present, or
    /// when there is no project() statement.
    /// </summary>
    public void AddTestFramework()
    {
        CMakeDocument document = GetProjectFile(m_Project.ProjectLocation.Path + "/CMakeLists.txt");
        CMakeStatement projectStatement = null;
        // Names are compared lower-cased; with several project() statements the last one is used.
        foreach (CMakeStatement statement in document.Statements)
        {
            if (statement.Name.ToLower() == "find_test_framework")
                return;
            if (statement.Name.ToLower() == "project")
                projectStatement = statement;
        }

        if (projectStatement != null)
            document.InsertStatement2(InsertPosition.After, projectStatement, new BuildRequest { Name = "find_test_framework" }, out int unused);
    }

    /// <summary>
    /// Whether the code coverage of a target (path null) or of one of its files is off (expected
    /// false asks whether it can be turned off, true whether it can be turned on); a plain CMake
    /// project has no coverage settings.
    /// </summary>
    public virtual bool IsSourceIgnored(IItemOwner owner, bool recursive, string path)
    {
        return false;
    }

    /// <summary>
    /// Turns the code coverage of a target (path null) or of one of its files on (include) or
    /// off; only the projects whose IsSourceIgnored offers it have coverage settings.
    /// </summary>
    public virtual void ApplyReferenceChange(IItemOwner owner, bool include, string path)
    {
        throw new NotSupportedException("This project has no code coverage settings");
    }

    /// <summary>
    /// Asks for a CMakeLists.txt and appends add_subdirectory for its folder to the CMakeLists.txt
    /// in the target's directory, or the project directory when target is null. The remote file
    /// dialog is used when the project is on a remote file system, otherwise the local one.
    /// </summary>
    public void AddReferenceToCMakeDirectory(ProjectTarget target)
    {
        BrowseSettings directory = m_Project.GetBrowseSettings(target?.SourceDirectory ?? m_Project.ProjectLocation.Path);
        string selectedFile;
        if (m_Project.RemoteFileSystem != null)
        {
            // The connection is opened only for the dialog and closed when it returns.
            using (CommandRunner2 runner = AppHost.ActionRunner.Connections.Connect(m_Project.RemoteHost, ConnectionMode.Generic, null))
            {
                selectedFile = AppHost.ShowRemoteFileDialog(runner, null, directory.Path, m_Project.RemoteHost.HostName, FileDialogType.Open);
                // Cancelling either dialog ends the command with OperationCanceledException,
                // before any script is changed.
                if (selectedFile == null)
                    throw new OperationCanceledException();
            }
        }
        else
        {
            // The local dialog is given its starting folder with backslashes.
            selectedFile = AppHost.GUIService.CommonDialogs.ShowFileDialog(new FileBrowseRequest(FileDialogType.Open, "Add a reference to a CMake directory", "CMake Project Files|CMakeLists.txt") { InitialDir = directory.LocalPath.Replace('/', '\\') });
            if (selectedFile == null)
                throw new OperationCanceledException();
        }

        string relativePath = AppendSubdirectory(selectedFile, target);
        Dialogs2.ShowInfo("Successfully added a reference to " + relativePath + " to " + directory.Path + ". Please save your project to update the Solution Explorer contents.");
    }

    /// <summary>
    /// Appends add_subdirectory for the folder holding file to the CMakeLists.txt of the target's
    /// source directory (the project directory for a null target) and returns the folder's path
    /// relative to it with forward slashes.
    /// </summary>
    protected string AppendSubdirectory(string file, ProjectTarget target)
    {
        BrowseSettings directory = m_Project.GetBrowseSettings(target?.SourceDirectory ?? m_Project.ProjectLocation.Path);
        string relativePath;
        if (m_Project.RemoteFileSystem != null)
            relativePath = PathUtil2.MakeRelative(directory.Path, PathUtil2.ParentDirectory(file), true);
        else
            relativePath = NativePath.GetRelativePath2(directory.LocalPath, Path.GetDirectoryName(file), false).Replace('\\', '/');

        IQueryBuilder builder = m_Project.QueryBuilder;
        BrowseSettings listFile = m_Project.GetBrowseSettings(directory.Path + "/CMakeLists.txt");
        ParseContext2 context = builder.GetParseContext(listFile.GetLocation(), true);
        // A folder outside the directory (a path starting with ..) also needs a binary directory
        // argument, which CMake requires for such add_subdirectory calls; here it is
        // PathUtil2.ToFullPath of the relative path.
        if (relativePath.StartsWith(".."))
            context.AppendLines(new string[] { "add_subdirectory(" + relativePath + " " + PathUtil2.ToFullPath(relativePath) + ")" });
        else
            context.AppendLines(new string[] { "add_subdirectory(" + relativePath + ")" });
        return relativePath;
    }

    /// <summary>
    /// Adds a resource directory chosen in a dialog to the target's saved settings, keyed by target
    /// name or the empty string. The settings are then saved and a reload is scheduled; a cancelled
    /// dialog stores and reloads nothing.
    /// </summary>
    public void AddResourceDirectory(ProjectTarget target)
    {
        string targetID = CMakeTargetItem.GetTargetNameOrEmpty(target);
        // These settings may not be in the map yet; they are stored back under targetID, with
        // TargetID filled in, only when a directory was chosen.
        CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings settings = m_Project.TargetSettings.GetOrDefault(targetID);
        if (settings.ResourceDirectories == null)
            settings.ResourceDirectories = new List<ResourceDirectoryReference>();

        ResourceDirectoryReference directory = NewResourceFolderDialog.Run(m_Project.RemoteHost, target.SourceDirectory);
        if (directory != null)
        {
            settings.ResourceDirectories.Add(directory);
            settings.TargetID = targetID;
            m_Project.TargetSettings[targetID] = settings;
            m_Project.SaveSettings();
            m_Project.ScheduleReload(true);
        }
    }

    /// <summary>
    /// Adds each definition to the target's cc.defines list property inside one update of its
    /// property set; a target whose definition has no such list property is refused before anything
    /// changes.
    /// </summary>
    public void AddCompileDefinitions(ProjectTarget target, params string[] definitions)
    {
        PropertySet properties = GetOrCreateTargetRecord(ref target, ResolveMode.EditProperties).Properties;
        IRegistry defines = properties.FindProperty("cc.defines", false) as IRegistry;
        if (defines == null)
            throw new Exception(target.RawModel?.name + " does not provide a property called 'cc.defines'");

        using (properties.BeginUpdate())
        {
            foreach (string definition in definitions)
                defines.Find(null, InsertPosition.After, definition);
        }
    }

    /// <summary>
    /// Does nothing here; a project kind can override it.
    /// </summary>
    public virtual void OnRefreshing()
    {
    }

    /// <summary>
    /// Adds discovered include directories to cc.includedirs in a form usable from the target's
    /// CMakeLists.txt. Sysroot paths (starting with =/) become ${CMAKE_SYSROOT}/...,
    /// $(ToolchainDir) becomes the environment reference $ENV{ToolchainDir}, and any other path is
    /// made relative to the target's source directory.
    /// </summary>
    public void AddIncludeDirectories(ProjectTarget target, string baseDirectory, IEnumerable<AutoDiscoveredDirectory> directories)
    {
        PropertySet properties = GetOrCreateTargetRecord(ref target, ResolveMode.EditProperties).Properties;
        IRegistry includeDirs = properties.FindProperty("cc.includedirs", false) as IRegistry;
        if (includeDirs == null)
            throw new Exception(target.RawModel?.name + " does not provide a property called 'cc.includedirs'");

        using (properties.BeginUpdate())
        {
            foreach (AutoDiscoveredDirectory directory in directories)
            {
                string path = directory.BuildPath;
                if (path.StartsWith("=/"))
                {
                    // For example =/usr/include becomes ${CMAKE_SYSROOT}/usr/include; Substring(1)
                    // keeps the leading slash.
                    path = "${CMAKE_SYSROOT}" + path.Substring(1);
                }
                else if (path.StartsWith("$(ToolchainDir)"))
                {
                    path = path.Replace("$(ToolchainDir)", "$ENV{ToolchainDir}");
                }
                else
                {
                    string fullPath;
                    bool isWindowsPath;
                    if (PathUtil2.IsRelative(path))
                    {
                        // A colon at index 1 (as in C:) marks a Windows base, so the relative path
                        // is resolved with the native Path API; otherwise it is combined and
                        // normalised as a forward-slash path.
                        if (baseDirectory.Length >= 2 && baseDirectory[1] == ':')
                        {
                            fullPath = Path.GetFullPath(Path.Combine(baseDirectory, path));
                            isWindowsPath = true;
                        }
                        else
                        {
                            fullPath = PathUtil2.NormalizePath(PathUtil2.Combine(baseDirectory, path));
                            isWindowsPath = false;
                        }
                    }
                    else
                    {
                        fullPath = path;
                        // An absolute path counts as a Windows path when its second character is a
                        // colon.
                        isWindowsPath = fullPath.Length >= 2 && fullPath[1] == ':';
                    }

                    // Windows paths are made relative with the native helper and then written with
                    // forward slashes; other paths use the forward-slash helper.
                    if (isWindowsPath)
                        path = NativePath.GetRelativePath2(target.SourceDirectory, fullPath, false).Replace('\\', '/');
                    else
                        path = PathUtil2.MakeRelative(target.SourceDirectory, fullPath, true);
                }

                includeDirs.Find(null, InsertPosition.After, path.Replace('\\', '/'));
            }
        }

        m_Project.QueryBuilder.Filter(x => true);
    }

    /// <summary>
    /// The target type definitions used when no custom directory applies, and the fallback under a
    /// custom one; a project kind can supply its own.
    /// </summary>
    protected virtual ComponentLocation GetBaseDefinitions()
    {
        return m_Project.TargetDefinitions;
    }

    public bool IsRefreshing
    {
        get;
        private set;
    }

    /// <summary>
    /// True once any record exists; BeginRefresh does nothing without one, so a manager that never
    /// edited a target is not put in refresh mode.
    /// </summary>
    protected virtual bool HasLoadedTargets => m_TargetRecords.Count > 0;

    /// <summary>
    /// While IsRefreshing is set, GetOrCreateTargetRecord refuses every edit; StopRefresh clears
    /// the flag and drops the records.
    /// </summary>
    public void BeginRefresh()
    {
        if (!HasLoadedTargets)
            return;

        IsRefreshing = true;
    }

    /// <summary>
    /// The target's edit record, or null when it has none or when called off the creating thread,
    /// in which case callers see no pending edits.
    /// </summary>
    public TargetState GetTargetState(ProjectTarget target)
    {
        if (Thread.CurrentThread != m_GUIThread)
            return null;

        return m_TargetRecords.GetOrDefault(target.UniqueID);
    }

    private void CheckGUIThread()
    {
        if (Thread.CurrentThread != m_GUIThread)
            throw new Exception("CMake Edit Manager should only be used from the GUI thread");
    }

    /// <summary>
    /// Touches the target's defining statement through its rewrite context; ExecuteSourceOperation
    /// calls this for both targets before resolving their source lists.
    /// </summary>
    public void AddSource(ProjectTarget target, SourceChangeKind kind)
    {
        GetOrCreateTargetRecord(ref target, ResolveMode.AddSources).RewriteContext.Statement.Touch();
    }

    /// <summary>
    /// The rewrite context from the target's record. When the target's type has no definition
    /// (TargetDefinitionException from loading properties), a fresh context is built straight from
    /// the target instead.
    /// </summary>
    public IRewriteLogger GetTargetInfo(ProjectTarget target)
    {
        try
        {
            TargetRecord record = GetOrCreateTargetRecord(ref target, ResolveMode.ReadRewriteContext);
            return record == null ? default(IRewriteLogger) : record.RewriteContext;
        }
        catch (TargetDefinitionException)
        {
            return CreateRewriteContext(target, out ComponentLocation.Definition unused);
        }
    }

    /// <summary>
    /// The target's source directory once PrepareTarget has adjusted the target for reading its
    /// path; new records store it as DefinitionPath.
    /// </summary>
    protected virtual string GetTargetPath(ProjectTarget target)
    {
        PrepareTarget(ref target, ResolveMode.ReadPath);
        return target.SourceDirectory;
    }

    /// <summary>
    /// Resolves the target (PrepareTarget may replace it, hence ref), refuses edits during a
    /// refresh, and finds or makes the record by UniqueID. It then refuses targets with a pending
    /// deletion or rename and loads the structured properties when they are missing or invalid,
    /// unless SkipLoad is given.
    /// </summary>
    protected TargetRecord GetOrCreateTargetRecord(ref ProjectTarget target, ResolveMode mode, UpdateFlags flags = UpdateFlags.None)
    {
        PrepareTarget(ref target, mode);
        if (IsRefreshing)
            throw new Exception("The CMake project is currently being refreshed and cannot be edited");

        // Copied to a local because a ref parameter cannot be captured by the lambda below.
        ProjectTarget resolvedTarget = target;
        TargetRecord record = m_TargetRecords.GetOrInsert(target.UniqueID, id => new TargetRecord(resolvedTarget, GetTargetPath(resolvedTarget), m_Project.RemoteHost));
        // Records stay in the map until a refresh clears them, so a deleted or renamed target
        // stays blocked until the project is saved and reloaded.
        if (record.IsPendingDeletion)
            throw new UnsavedTargetException("Cannot modify a target that is queued for deletion.");
        if (record.PendingName != null)
            throw new UnsavedTargetException("Cannot modify a target that has unsaved name changes.");

        // A missing backtrace (a CMake too old to report statement locations) offers the
        // instructions and cancels the edit.
        if (target.BacktraceEntries.IsNullOrEmpty())
            CMakeProject.ShowCMakeVersionWarning();

        // IsValid() != true also covers null Properties, so a new record always loads unless
        // SkipLoad is set; if loading throws, the record stays without properties and the next
        // call tries again.
        if (record.Properties?.IsValid() != true && (flags & UpdateFlags.SkipLoad) == 0)
            LoadTargetProperties(record);
        return record;
    }

    /// <summary>
    /// False in this class; a project kind can override it.
    /// </summary>
    protected virtual bool CanEditTarget(ProjectTarget target)
    {
        return false;
    }

    /// <summary>
    /// Returns the record together with the target.sources list property, the list that source
    /// additions, renames, deletions and moves edit; a definition without it leaves the target's
    /// sources uneditable.
    /// </summary>
    protected TargetRecord GetSourcesProperty(ref ProjectTarget target, out IRegistry sources)
    {
        TargetRecord record = GetOrCreateTargetRecord(ref target, ResolveMode.ReadSources);
        sources = record.Properties?.FindProperty("target.sources", true) as IRegistry;
        if (sources == null)
            throw new Exception("Could not locate the 'target.sources' property for " + target.RawModel.name + ". Please check the target definition.");
        return record;
    }

    /// <summary>
    /// Does nothing here; a project kind may replace the target (it is passed by ref) before it is
    /// read or edited in the given mode.
    /// </summary>
    public virtual void PrepareTarget(ref ProjectTarget target, ResolveMode mode)
    {
    }

    /// <summary>
    /// Adds files to the target's source list. Entries already known to the target, or added since
    /// the last reload, are dropped, and headers may be skipped depending on the header discovery
    /// mode. The rest are written in the directory style the list already uses; a given folder
    /// receives the files, and a source group folder's statement receives them too.
    /// </summary>
    public virtual void AddSourceFolders(ProjectTarget target, ComponentEntry[] entries, ChangeBatch additionTarget, VirtualSourceFolder folder, SourceAdditionOptions options = SourceAdditionOptions.None)
    {
        TargetRecord record = GetSourcesProperty(ref target, out IRegistry sources);
        List<SourceFileLocation> locations = new List<SourceFileLocation>();
        SourceFileMatcher matcher = new SourceFileMatcher(target, sources);
        locations.AddRange(entries.Select(x => new SourceFileLocation(x.Path, GetSourceReference(target, x, true))));
        // Keeps only new files; i-- after RemoveAt re-tests the index now holding the next
        // element. With a, b, c where b is known, b is removed at index 1 and c is tested next at
        // index 1.
        for (int i = 0; i < locations.Count; i++)
        {
            if (!matcher.ContainsFile(locations[i].ToString()) && !record.AddedSources.Contains(locations[i].ToString()))
                continue;
            locations.RemoveAt(i--);
        }

        // Nothing new: the user is told unless DoNotOutputConfirmation is set, and nothing is
        // changed.
        if (locations.Count == 0)
        {
            if ((options & SourceAdditionOptions.DoNotOutputConfirmation) == 0)
                Dialogs2.ShowInfo("All selected sources are already added to the target");
            return;
        }

        List<string> addedPaths = new List<string>();
        using (record.Properties.BeginUpdate())
        {
            // A target's own HeaderDiscoveryMode replaces the project default only when it is
            // nonzero.
            TargetHeaderDiscoveryMode discoveryMode = m_Project.ProjectModeSettings.DefaultHeaderDiscoveryMode;
            if (m_Project.TargetSettings.TryGetValue(CMakeTargetItem.GetTargetNameOrEmpty(target), out CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings targetSettings) && targetSettings.HeaderDiscoveryMode != 0)
                discoveryMode = targetSettings.HeaderDiscoveryMode;

            foreach (SourceFileLocation location in locations)
            {
                if (!ShouldSkipHeader(location, target, record, discoveryMode))
                {
                    // A location with a Query is written as it is; otherwise the path is mapped
                    // onto the directories the list already uses.
                    string path = location.Query ?? matcher.MapSourcePath(location);
                    addedPaths.Add(path);
                    sources.Find(null, InsertPosition.After, path);
                }
            }
        }

        // Every remaining location is recorded as added, skipped headers included, so a repeated
        // call leaves them out.
        record.AddedSources.AddRange(locations.Select(x => x.ToString()));
        if (folder != null)
        {
            // Every given entry goes into the folder, including those dropped above as already in
            // the target.
            foreach (ComponentEntry entry in entries)
                folder.Files.Add(entry.Path);

            if (folder is SourceGroupFolder sourceGroupFolder)
            {
                // record is reassigned to the record OpenSourceGroups resolves for the target.
                SourceGroupEditor.SourceGroup group = OpenSourceGroups(target, out record).GetOrCreateGroup(sourceGroupFolder.FullName, false);
                // The group is not created when missing (false argument); only addedPaths, which
                // leave out skipped headers, go into the statement, while the modification lists
                // every entry.
                if (group.Exists)
                {
                    group.AddFiles(addedPaths, true);
                    if (record.Modifications == null)
                        record.Modifications = new ProjectModel2.ModificationList();
                    record.Modifications.Items.Add(new ProjectModel2.Modification(ProjectModel2.ModificationType.AddedFiles, group.Name) { Files = entries.Select(x => x.Path).ToArray() });
                }
            }
        }

        // Ends with the same project notification as the other source edits in this class.
        m_Project.OnProjectLoaded();
    }

    /// <summary>
    /// Headers are left out of the list whenever the target discovers headers itself (any mode but
    /// None); other files are never skipped here.
    /// </summary>
    protected virtual bool ShouldSkipHeader(SourceFileLocation location, ProjectTarget target, TargetRecord record, TargetHeaderDiscoveryMode mode)
    {
        if (CMakeProjectModel.IsHeaderFile(location.Name) && mode != TargetHeaderDiscoveryMode.None)
            return true;
        return false;
    }

    /// <summary>
    /// Renames a source file when newName is set, or deletes it when newName is null or empty. Its
    /// target.sources entry, virtual folders and source groups are updated, a local file is renamed
    /// or deleted on disk, and an override is recorded for the next loaded model. A file with an
    /// override already, or produced by an earlier rename, is refused.
    /// </summary>
    public virtual NodeResult RenameSourceFile(ProjectTarget target, FileNode node, string newName)
    {
        // node.FileExtension serves below as the file's path under the target directory (it is
        // joined to SourceDirectory) and as the override key.
        string fileName = node.FileExtension;
        string referencePath = GetSourceReference(target, node.SourcePath, true) ?? fileName;
        TargetRecord record = GetSourcesProperty(ref target, out IRegistry sources);
        if (record.Overrides.ContainsKey(fileName) || record.RenamedFiles.Contains(fileName))
            throw new Exception(fileName + " was already renamed or deleted. Please save the project before modifying it further.");

        // Can be null for a header the target finds through header discovery; such a file changes
        // on disk and in folders without any list entry being edited.
        INamed token = FindSourceFileToken(target, fileName, referencePath, sources);
        if (m_Project.TryGetVirtualFolder(target, CMakeProjectModel.FolderMode.VirtualFolders, out VirtualSourceFolder folder, false) && folder != null)
            folder.RemoveOrRenameAllReferencesToFileRecursively(node.FileExtension, newName);

        // Source groups name the file the way its list entry does, so the entry's text replaces
        // referencePath before the groups are searched.
        if (m_Project.TryGetVirtualFolder(target, CMakeProjectModel.FolderMode.SourceGroups, out folder, false) && token != null)
        {
            referencePath = token.Label2;
            SourceGroupEditor editor = OpenSourceGroups(target, out TargetRecord groupRecord);
            if (groupRecord.Modifications == null)
                groupRecord.Modifications = new ProjectModel2.ModificationList();

            foreach (SourceGroupEditor.SourceGroup group in editor.Groups)
            {
                if (group.Files?.Contains(referencePath) ?? false)
                {
                    // Each group listing the file is changed and recorded as a removal plus, for a
                    // rename, an addition under the renamed path.
                    group.RenameFile(referencePath, newName, true);
                    groupRecord.Modifications.Items.Add(new ProjectModel2.Modification(ProjectModel2.ModificationType.RemovedFiles, group.Name) { Files = new string[] { node.FileExtension } });
                    if (newName != null)
                        groupRecord.Modifications.Items.Add(new ProjectModel2.Modification(ProjectModel2.ModificationType.AddedFiles, group.Name) { Files = new string[] { PathUtil2.ReplaceFileName(node.FileExtension, newName) } });
                }
            }
        }

        // The rename branch; a null or empty name falls through to deletion below.
        if (!newName.IsNullOrEmpty())
        {
            // Only the Name part of the old location is replaced, so the file keeps its directory.
            SourceFileLocation newLocation = new SourceFileLocation(fileName, null) { Name = newName };
            NodeResult result = default(NodeResult);
            result.OldPath = m_Project.GetBrowseSettings(target.SourceDirectory + "/" + fileName);
            result.NewPath = m_Project.GetBrowseSettings(target.SourceDirectory + "/" + newLocation.ToString());
            // Files change on disk only for local projects; a remote project gets a result without
            // a handle.
            if (m_Project.RemoteFileSystem == null)
                result.Handle = m_Project.RenameLocalFile(result.OldPath.LocalPath, result.NewPath.LocalPath);

            if (token != null)
                token.Label2 = new SourceFileLocation(token.Label2, null) { Name = newName }.ToString();

            record.Overrides.GetOrInsertNew(fileName).NewName = newLocation.ToString();
            // The tree node and RenamedFiles take the new path, so a later change of the renamed
            // file is refused by the check above.
            node.ApplySegment(newLocation.ToString(), true);
            record.RenamedFiles.Add(newLocation.ToString());
            return result;
        }

        NodeResult deletion = default(NodeResult);
        deletion.OldPath = m_Project.GetBrowseSettings(target.SourceDirectory + "/" + fileName);
        deletion.NewPath = default(BrowseSettings);
        if (m_Project.RemoteFileSystem == null)
            deletion.Handle = m_Project.DeleteLocalFiles(Priority3.Medium, new string[] { deletion.OldPath.LocalPath });

        if (token != null)
        {
            // An entry that can run itself removes itself; otherwise sources.Contains(token) is
            // called, and a false result is reported as a failed deletion.
            if (token is IRunnable runnable)
                runnable.Run();
            else if (!sources.Contains(token))
                throw new Exception("Failed to delete the matching source file reference");
        }

        // Recorded as deleted so ApplyTargetOverrides drops the file from the next loaded model.
        record.Overrides.GetOrInsertNew(fileName).IsDeleted = true;
        m_Project.OnProjectLoaded();
        return deletion;
    }

    /// <summary>
    /// Finds the single target.sources entry naming the file: first by exact reference text, then
    /// by comparing ToFullPath values, and more than one match at either step is an error. No match
    /// is accepted only for a header while the project's default header discovery mode is not None;
    /// then null is returned.
    /// </summary>
    protected virtual INamed FindSourceFileToken(ProjectTarget target, string fileName, string referencePath, IRegistry sources)
    {
        INamed[] matches = sources.Entries.ArrayWhere(x => x.Label2 == referencePath);
        if (matches.Length > 1)
            throw new Exception(string.Format("Found {0} files matching {1}. Automatic deletion/rename is not possible.", matches.Length, fileName));

        // Fallback: entries whose ToFullPath equals ToFullPath of the file name.
        if (matches.Length == 0)
        {
            string baseName = PathUtil2.ToFullPath(fileName);
            matches = sources.Entries.ArrayWhere(x => PathUtil2.ToFullPath(x.Label2) == baseName);
        }

        if (matches.Length > 1)
            throw new Exception("Unable to uniquely identify " + fileName + " inside the source file list for " + target.RawModel.name + ". Automatic deletion/rename is not possible.");

        if (matches.Length == 0)
        {
            // Uses the project's default header discovery mode rather than a target setting.
            if (!CMakeProjectModel.IsHeaderFile(fileName) || m_Project.ProjectModeSettings.DefaultHeaderDiscoveryMode == TargetHeaderDiscoveryMode.None)
                throw new Exception(fileName + " is not explicitly referenced in the CMakeLists.txt and cannot be removed");
        }

        // TryGet(0) yields the single match, or null when the header case above allowed an empty
        // result.
        return matches.TryGet(0);
    }

    /// <summary>
    /// Creates a new target in directory from templates. It first makes sure the directory's
    /// CMakeLists.txt is read by CMake, creating it if needed and adding add_subdirectory to the
    /// nearest list CMake reads. It then writes every source and extra file with the placeholders
    /// filled in and appends the expanded target template to the list.
    /// </summary>
    public void LinkTargetReference(BrowseSettings directory, string targetName, string template, FileTemplate[] sourceFiles, FileTemplate[] extraFiles, LinkOptions options = LinkOptions.Default)
    {
        BrowseSettings listFile = directory.GetChild(CMakeListsFileName);
        string normalizedListFile = PathUtil2.NormalizePath(listFile.Path);
        StringComparer comparer;
        // Path comparisons follow the case rules of the list's file system.
        if (PathUtil.GetPathComparer(listFile.Path) == StringComparison.OrdinalIgnoreCase)
            comparer = StringComparer.InvariantCultureIgnoreCase;
        else
            comparer = StringComparer.InvariantCulture;

        // Files the project currently lists, keyed by normalised display path; membership tells
        // whether a CMakeLists.txt takes part in the build.
        Dictionary<string, FileNode> knownFiles = DataExtensions.ToOverridingDictionary<string, FileNode>(m_Project.CurrentSourceItems, x => PathUtil2.NormalizePath(x.DisplayName), comparer);
        if (!knownFiles.ContainsKey(normalizedListFile))
        {
            bool exists = m_Project.SourceFileExists(listFile);
            BrowseSettings parentListFile = default(BrowseSettings);
            BrowseSettings root = m_Project.ProjectLocation;
            // Walks up from the directory's parent while still inside the project and stops at the
            // first CMakeLists.txt that CMake reads; the project's own list is the fallback.
            for (BrowseSettings parent = directory.GetParent(); parent.IsWithin(root); parent = parent.GetParent())
            {
                BrowseSettings candidate = parent.GetChild(CMakeListsFileName);
                if (knownFiles.ContainsKey(candidate.Path))
                {
                    parentListFile = candidate;
                    break;
                }
            }

            if (!parentListFile.IsSet)
                parentListFile = root.GetChild(CMakeListsFileName);

            // The list that receives add_subdirectory must itself be read by CMake, or the new
            // reference would never be seen.
            if (!knownFiles.ContainsKey(parentListFile.Path))
                throw new Exception(parentListFile.Path + " is not read by CMake. Please check your settings.");

            if ((options & LinkOptions.NoConfirmation) == 0)
            {
                string question;
                if (exists)
                    question = listFile.Path + " is not referenced from the current CMakeLists.txt files. Do you want to reference it from " + parentListFile.Path + "?";
                else
                    question = listFile.Path + " does not exist. Do you want to create it and reference it from " + parentListFile.Path + "?";

                if (!Dialogs2.AskYesNo(question))
                    throw new OperationCanceledException();
            }

            // A missing list is created empty before it is referenced.
            if (!exists)
                m_Project.CreateFile(directory, CMakeListsFileName, "", false, true);

            ParseContext2 parentContext = m_Project.QueryBuilder.GetParseContext(parentListFile.GetLocation(), false);
            // Path from the parent list's directory, e.g. a parent list at /p/CMakeLists.txt and a
            // directory /p/libs/foo give libs/foo.
            string relativePath = PathUtil2.MakeRelative(parentListFile.GetParent().Path, directory.Path, true);
            parentContext.AppendLines(new string[] { "", "add_subdirectory(" + relativePath + ")" });
        }

        // Source file names with the target name filled in, joined by spaces for
        // $$TARGETSOURCES$$; $$TARGETNAME$$.c and main.c for target foo give "foo.c main.c".
        string sourceList = string.Join(" ", sourceFiles.EnsureNotNull().ArraySelect(x => x.FileName.Replace(TargetNamePlaceholder, targetName)));
        TargetSourcesTemplate expander = new TargetSourcesTemplate(targetName, sourceList);
        string firstFile = null;
        // Names and contents of both source and extra files get both placeholders replaced, but
        // only source files appear in the source list.
        foreach (FileTemplate file in sourceFiles.EnsureNotNull().Concat(extraFiles.EnsureNotNull()))
        {
            string name = expander.ReplaceTargetSources(file.FileName);
            string createdFile = m_Project.CreateFile(directory, name, expander.ReplaceTargetSources(file.Contents), false, true);
            // The first created file, opened at the end when OpenFile is set.
            if (firstFile == null)
                firstFile = createdFile;
        }

        m_Project.QueryBuilder.GetParseContext(listFile.GetLocation(), false).AppendLines(new string[] { "", expander.ReplaceTargetSources(template) });
        m_Project.QueryBuilder.Filter(null);
        if (firstFile != null && (options & LinkOptions.OpenFile) != 0)
            m_Project.QueryBuilder.Append(new FileLocation(firstFile), true);
    }

    /// <summary>
    /// Deletes the target's declaring statement, the statements its definition marks as related,
    /// and every reference to it in other targets' reference lists, after confirmation when confirm
    /// is set. The record is flagged so that further edits of the target are refused.
    /// </summary>
    public void RemoveTarget(ProjectTarget target, bool confirm = true)
    {
        TargetRecord record = GetOrCreateTargetRecord(ref target, ResolveMode.EditDeclaration);
        PropertySet properties = record.Properties;
        // The declaring statement is looked for through target.decl, then target.name, then
        // target.remove_stmt, taking the first that is a statement set reference.
        VariableModel.IDisplayable nameProperty = properties.FindProperty("target.name", false) as VariableModel.IDisplayable;
        StatementSet declaration = (properties.FindProperty("target.decl", false) as StatementSet.Reference)?.Set;
        if (declaration == null)
            declaration = (nameProperty as StatementSet.Reference)?.Set;
        if (declaration == null)
            declaration = (properties.FindProperty("target.remove_stmt", false) as StatementSet.Reference)?.Set;

        // Exactly one declaring statement is required; none or several abort before anything is
        // changed.
        if (declaration == null || declaration.Statements?.Length != 1)
            throw new Exception("Unable to uniquely identify the primary statement belonging to " + target.RawModel?.name);

        string targetName = nameProperty?.Title;
        using (properties.BeginUpdate())
        {
            HashSet<StatementHandle> relatedStatements = new HashSet<StatementHandle>();
            List<KeyValuePair<IRegistry, INamed>> references = new List<KeyValuePair<IRegistry, INamed>>();
            // Without a name, no related statements or references are collected and no question is
            // asked; only the declaration is deleted.
            if (targetName != null)
            {
                // Related statements come from running each reference statement rule of the
                // definition through the router; a failing rule is logged and skipped.
                foreach (CommandOption.MultiValueOption statement in record.Definition?.Descriptor.ReferenceStatements ?? new CommandOption.MultiValueOption[0])
                {
                    try
                    {
                        if (record.Router.Execute(statement, m_FileContext, record.RewriteContext, this, null) is StatementSet result)
                        {
                            foreach (StatementHandle handle in result.Statements)
                                relatedStatements.Add(handle);
                        }
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.Log.Error(ex, "failed to update target references");
                    }
                }

                // Other targets are scanned for list entries equal to the name; ToArray copies
                // each list before it is walked, and a failing target is logged and skipped.
                foreach (ProjectTarget otherTarget in m_Project.TargetNodes.Select(x => x.Target).Where(x => !ReferenceEquals(x, target)))
                {
                    try
                    {
                        foreach (IRegistry property in GetReferencedProperties(otherTarget).Properties.EnsureNotNull())
                        {
                            foreach (INamed token in property.Entries.ToArray())
                            {
                                if (token.Label2 == targetName)
                                    references.Add(new KeyValuePair<IRegistry, INamed>(property, token));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Diagnostics2.Log.Error(ex, "failed to update target references for " + otherTarget.RawModel?.name);
                    }
                }

                // One is added for the declaration itself; 2 related statements and 3 references
                // are shown as 3 statements and 3 references.
                if (confirm && !Dialogs2.AskYesNo(string.Format("{0} will be removed from project.\n{1} statements related to this target and {2} references from other targets will be removed.\nContinue?", targetName, relatedStatements.Count + 1, references.Count)))
                    throw new OperationCanceledException();
            }

            // Flagged before anything is deleted, so the record stays blocked even if a deletion
            // throws.
            record.IsPendingDeletion = true;
            declaration.Statements[0].Delete();
            foreach (StatementHandle statement in relatedStatements)
                statement.Delete();

            foreach (KeyValuePair<IRegistry, INamed> reference in references)
                reference.Key.Contains(reference.Value);
        }

        m_Project.QueryBuilder.Filter(null);
    }

    /// <summary>
    /// The target's list properties named by its definition's ReferenceProperties that exist in its
    /// property set; the default value (null Properties) when the definition names none or the
    /// properties are not loaded.
    /// </summary>
    public BuildTargetInfo2 GetReferencedProperties(ProjectTarget target)
    {
        TargetRecord record = GetOrCreateTargetRecord(ref target, ResolveMode.EditReferences);
        string[] propertyNames = record.Definition?.Descriptor.ReferenceProperties;
        if (propertyNames == null || record.Properties == null)
            return default(BuildTargetInfo2);

        List<IRegistry> properties = new List<IRegistry>();
        foreach (string name in record.Definition.Descriptor.ReferenceProperties)
        {
            if (record.Properties.FindProperty(name, false) is IRegistry property)
                properties.Add(property);
        }

        return new BuildTargetInfo2 { Target = target, Properties = properties.ToArray() };
    }

    /// <summary>
    /// Changes the target's name in its declaration, in the statements its definition marks as
    /// referring to it, and in other targets' reference lists. The rename is then marked pending,
    /// blocking further edits of the target and letting the reloaded target be matched to the old
    /// one.
    /// </summary>
    public void RenameTarget(ProjectTarget target, string newName)
    {
        TargetRecord record = GetOrCreateTargetRecord(ref target, ResolveMode.EditDeclaration);
        PropertySet properties = record.Properties;
        VariableModel.IDisplayable nameProperty = properties.FindProperty("target.name", false) as VariableModel.IDisplayable;
        if (nameProperty == null)
            throw new Exception("Failed to locate the name declaration for " + target.RawModel?.name);

        string oldName = nameProperty.Title;
        using (properties.BeginUpdate())
        {
            foreach (CommandOption.MultiValueOption statement in record.Definition?.Descriptor.ReferenceStatements ?? new CommandOption.MultiValueOption[0])
            {
                try
                {
                    if (record.Router.Execute(statement, m_FileContext, record.RewriteContext, this, null) is StatementSet result)
                    {
                        foreach (StatementHandle handle in result.Statements)
                        {
                            StatementHandle.Argument argument = handle.GetNameArgument();
                            // Only name arguments whose text equals the old name are changed.
                            if (argument?.Text == oldName)
                                argument.Text = newName;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics2.Log.Error(ex, "failed to update target references");
                }
            }

            // A failure in one target is logged and does not stop the rest.
            foreach (ProjectTarget otherTarget in m_Project.CodeModelTargets.Where(x => !ReferenceEquals(x, target)))
            {
                try
                {
                    foreach (IRegistry property in GetReferencedProperties(otherTarget).Properties.EnsureNotNull())
                    {
                        foreach (INamed token in property.Entries)
                        {
                            if (token.Label2 == oldName)
                                token.Label2 = newName;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics2.Log.Error(ex, "failed to update target references for " + otherTarget.RawModel?.name);
                }
            }
        }

        nameProperty.Title = newName;
        record.PendingName = newName;
        // The declaring statement's backtrace location identifies the target after the reload,
        // when its UniqueID may differ; only one pending rename is kept, and a later rename
        // replaces it.
        m_PendingRename = new PendingRename { OriginalDefinition = new ProjectModel2.BacktraceLocation(record.RewriteContext.Statement.Backtrace), NewName = newName, Target = target };
        m_Project.QueryBuilder.Filter(null);
    }

    /// <summary>
    /// The name from target.name when the properties provide it, otherwise the model's raw name;
    /// calling this also creates the record and loads the properties.
    /// </summary>
    public string GetTargetName(ProjectTarget target)
    {
        return (GetOrCreateTargetRecord(ref target, ResolveMode.ReadName).Properties?.FindProperty("target.name", true) as VariableModel.IDisplayable)?.Title ?? target.RawModel.name;
    }

    /// <summary>
    /// Builds the references dialog list from three sources, each replacing earlier entries of the
    /// same name: all other targets (available), dependencies CMake reported (read-only), and
    /// entries of the target's own reference lists (editable). When the dialog is accepted, the
    /// changes are applied in one update and the project is reconfigured or reloaded.
    /// </summary>
    public void ManageTargetReferences(ProjectTarget target)
    {
        Dictionary<string, EditableTargetReference> references = new Dictionary<string, EditableTargetReference>();
        foreach (ProjectTarget otherTarget in m_Project.TargetNodes.Select(x => x.Target))
        {
            if (!ReferenceEquals(otherTarget, target))
                references[otherTarget.RawModel.name] = new EditableTargetReference(otherTarget, ReferenceSource.Available, false) { IsEditable = true };
        }

        foreach (ProjectModel2.ReferenceEntry entry in (target.Links?.Dependencies).EnsureNotNull())
        {
            if (entry.Target != null)
                references[entry.Target.RawModel.name] = new EditableTargetReference(entry.Target, ReferenceSource.CodeModel, true) { IsEditable = false };
        }

        TargetRecord record = GetOrCreateTargetRecord(ref target, ResolveMode.EditReferences);
        TargetState state = GetTargetState(target) ?? throw new Exception("Could not get editable settings object for target");
        BuildTargetInfo2 info = GetReferencedProperties(target);
        if (info.Properties.IsNullOrEmpty())
            throw new Exception(target.RawModel?.name + " does not define a list of properties containing references to other targets");

        foreach (IRegistry property in info.Properties)
        {
            foreach (INamed token in property.Entries)
                references[token.Label2] = new EditableTargetReference(property, token, references.GetOrDefault(token.Label2));
        }

        // Executables are offered only when they produce an import library, unnamed entries are
        // dropped, and the list is sorted by name.
        EditableReferenceSet referenceSet = new EditableReferenceSet
        {
            References = references.Values
                .Where(x => (x.TargetType != "EXECUTABLE" || x.ProducesImportLibrary) && x.Name != "")
                .OrderBy(x => x.Name)
                .ToArray()
        };

        PrepareReferences(target, ref referenceSet);
        // OnReferencesAccepted is handed to the dialog as its accept callback; nothing is applied
        // when the dialog returns false.
        if (ManageReferencesDialog.Run(AppHost.GUIService, referenceSet.References, x => OnReferencesAccepted(referenceSet)))
        {
            bool reloadRequired = false;
            using (record.Properties.BeginUpdate())
            {
                ApplyReferenceChanges(target, record, state, info, referenceSet, ref reloadRequired);
            }

            // ApplyReferenceChanges can ask for a full reconfigure; otherwise a reload is
            // scheduled.
            if (reloadRequired)
            {
                m_Project.Reconfigure();
                return;
            }

            m_Project.ScheduleReload(false);
        }
    }

    protected virtual void OnReferencesAccepted(EditableReferenceSet referenceSet)
    {
    }

    protected virtual void PrepareReferences(ProjectTarget target, ref EditableReferenceSet referenceSet)
    {
    }

    /// <summary>
    /// Applies each changed reference that does not use special syntax. An unticked reference that
    /// has a list entry is removed and remembered as removed. A ticked one without an entry is
    /// appended to the first reference list, and for a project target it is also recorded in the
    /// target state.
    /// </summary>
    protected virtual void ApplyReferenceChanges(ProjectTarget target, TargetRecord record, TargetState state, BuildTargetInfo2 info, EditableReferenceSet referenceSet, ref bool reloadRequired)
    {
        foreach (EditableTargetReference reference in referenceSet.References)
        {
            if (reference.HasChanged && !reference.UsesSpecialSyntax)
            {
                ProjectTarget referencedTarget = reference.Tag as ProjectTarget;
                if (reference.Token != null && !reference.IsSelected)
                {
                    if (referencedTarget != null)
                        state.RemovedReferencePaths.Add(referencedTarget.FullPath);
                    state.References.Remove(reference.Name);
                    // Setting the entry's text to null is how list entries are removed in this
                    // class (see also ExecuteSourceOperation).
                    reference.Token.Label2 = null;
                }
                else if (reference.Token == null && reference.IsSelected)
                {
                    if (referencedTarget != null)
                    {
                        // New references always go to the first reference property.
                        info.Properties[0].Find(null, InsertPosition.After, reference.Name);
                        state.References[reference.Name] = new ProjectModel2.ReferenceEntry { RawReference = referencedTarget.RawModel.nameOnDisk, Target = referencedTarget, Owner = target };
                    }
                    else if (reference.Tag is ReferenceKey key && key.Name != null)
                    {
                        info.Properties[0].Find(null, InsertPosition.After, key.Name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Counts records directly, while BeginRefresh uses the overridable HasLoadedTargets.
    /// </summary>
    public bool HasNoTargets => m_TargetRecords.Count == 0;

    protected virtual void ClearTargets()
    {
        m_TargetRecords.Clear();
    }

    /// <summary>
    /// Drops every record only when a refresh was running, so pending deletions and renames stop
    /// blocking edits.
    /// </summary>
    public void StopRefresh()
    {
        if (IsRefreshing)
        {
            IsRefreshing = false;
            ClearTargets();
        }
    }

    /// <summary>
    /// Runs on a freshly loaded model and first applies the target type definitions. For targets
    /// with records it then renames or drops files, applies exclusions and copies source group
    /// changes. A renamer is returned when the pending rename's original statement now declares a
    /// target with another UniqueID; state is always null here.
    /// </summary>
    public virtual ItemReferenceRenamer ApplyTargetOverrides(ProjectModel2 model, out ProjectStateData state)
    {
        state = null;
        ItemReferenceRenamer renamer = null;
        UpdateTargetDefinitions(model);
        // With no records and no pending rename, only the definitions are applied.
        if (!HasNoTargets || m_PendingRename != null)
        {
            foreach (ProjectTarget target in model.Targets)
            {
                if (m_PendingRename != null)
                {
                    BuildTools.BuildRuleInfo rule = target.BuildRule;
                    if (rule != null)
                    {
                        ProjectModel2.BacktraceLocation key = new ProjectModel2.BacktraceLocation(rule.Statement.Backtrace);
                        // Matched by the declaring statement's backtrace location; a target whose
                        // UniqueID did not change needs no renamer.
                        if (key.Equals(m_PendingRename.OriginalDefinition) && m_PendingRename.Target.UniqueID != target.UniqueID)
                            renamer = new ItemReferenceRenamer { OldTarget = m_PendingRename.Target, NewTarget = target };
                    }
                }

                // GetTargetState is null off the creating thread, so overrides are applied only on
                // that thread.
                TargetState targetState = GetTargetState(target);
                if (targetState != null)
                {
                    foreach (ProjectModel2.BuildConfig.CMakeSourceFile file in target.BuildData.Sources.EnsureNotNull())
                    {
                        if (file.File != null)
                        {
                            TargetOverride fileOverride = targetState.Overrides.GetOrDefault(file.File.Path);
                            if (fileOverride != null)
                            {
                                // A new name takes precedence over a deletion flag on the same
                                // override.
                                if (fileOverride.NewName != null)
                                    file.File = file.File.Root.CreateEntry(fileOverride.NewName);
                                else if (fileOverride.IsDeleted)
                                    file.File = null;

                                // IsExcluded is nullable, so an override that never set exclusion
                                // leaves the model's value as loaded.
                                if (fileOverride.IsExcluded.HasValue)
                                    file.IsExcluded = fileOverride.IsExcluded.Value;
                            }
                        }
                    }

                    // Component entries that have an override are kept only when renamed, under
                    // the new name; deleted or only excluded files leave the entries.
                    if (target.ComponentEntries != null && targetState.Overrides.Count > 0)
                    {
                        List<ComponentEntry> entries = new List<ComponentEntry>();
                        foreach (ComponentEntry entry in target.ComponentEntries)
                        {
                            if (targetState.Overrides.TryGetValue(entry.Path, out TargetOverride entryOverride))
                            {
                                if (entryOverride != null && entryOverride.NewName != null)
                                    entries.Add(new ComponentEntry(entry.Root, entryOverride.NewName));
                            }
                            else
                            {
                                entries.Add(entry);
                            }
                        }

                        target.ComponentEntries = entries.ToArray();
                    }

                    // The record's modification list replaces the target's, so source group
                    // changes show until the records are cleared.
                    target.Modifications = targetState.Modifications;
                }
            }
        }

        return renamer;
    }

    /// <summary>
    /// Builds the definition set when first needed or when the custom directory setting changed:
    /// the base definitions, layered under the custom directory when it exists. Otherwise the
    /// current set is reloaded if out of date; either way the set is then applied to the model.
    /// </summary>
    private void UpdateTargetDefinitions(ProjectModel2 model)
    {
        if (m_TargetDefinitions == null || m_CustomDefinitionDirectory != m_Project.ProjectModeSettings.CustomTargetDefinitionDirectory)
        {
            m_CustomDefinitionDirectory = m_Project.ProjectModeSettings.CustomTargetDefinitionDirectory;
            ComponentLocation definitions = GetBaseDefinitions();
            try
            {
                if (!string.IsNullOrEmpty(m_Project.ProjectModeSettings.CustomTargetDefinitionDirectory))
                {
                    // The setting is mapped with MapLocalPathToRemote and combined with the
                    // project file's directory, so a relative setting is taken from there.
                    string directory = Path.Combine(Path.GetDirectoryName(m_Project.ProjectFilePath), m_Project.MapLocalPathToRemote(m_Project.ProjectModeSettings.CustomTargetDefinitionDirectory));
                    if (Directory.Exists(directory))
                        definitions = new ComponentLocation(directory, Diagnostics2.Log, definitions);
                }
            }
            catch (Exception ex)
            {
                // A failure keeps the base definitions; the setting is already remembered, so the
                // directory is not tried again until the setting changes.
                Diagnostics2.Log.Error(ex, "failed to load target defnitions");
            }

            m_TargetDefinitions = definitions;
        }
        else if (m_TargetDefinitions?.IsUpToDate() == false)
        {
            m_TargetDefinitions.Reload();
        }

        BuildTools.ApplyDefinitions(model, m_TargetDefinitions);
    }

    /// <summary>
    /// Documents come from the shared file context, so statements edited through properties and
    /// here share one copy of each file.
    /// </summary>
    public CMakeDocument GetProjectFile(string path)
    {
        return m_FileContext.GetFileByPath(path);
    }

    /// <summary>
    /// Builds the context that properties are written through. It holds the declaring statement
    /// (the build rule's statement when valid, else the first backtrace entry), the target's name
    /// as used in scripts, the rule's dependency statements, and the definition's variables
    /// expanded through the CMake cache.
    /// </summary>
    private IRewriteLogger CreateRewriteContext(ProjectTarget target, out ComponentLocation.Definition definition)
    {
        BuildTools.BuildRuleInfo rule = target.BuildRule;
        string directory = GetTargetPath(target);
        definition = rule != null ? rule.Definition : null;

        StatementReference statement;
        if (target.BacktraceEntries == null)
            statement = default(StatementReference);
        else
            statement = target.BacktraceEntries.FirstOrDefault().ToStatementReference();

        if (rule != null && rule.Statement.IsValid)
            statement = rule.Statement;

        // The definition's NameOverride or the raw name, replaced by the first group of a
        // NameRegex match; a regex lib(.*) on libfoo would give foo.
        string name = definition?.Descriptor.NameOverride ?? target.RawModel.name;
        Match match = definition?.Descriptor.NameRegex?.Match(target.RawModel.name ?? "");
        if (match != null && match.Success)
            name = match.Groups[1].Value;

        var cache = m_Project.CMakeCache;
        StatementReference[] dependencies = rule?.Dependencies?.ArraySelect(x => x.Statement);

        Dictionary<string, string> variables = null;
        PropertyDictionary.KeyValue[] variableDefinitions = definition?.Descriptor.Variables;
        // {target} in each value becomes the raw target name before cache expansion; without a
        // cache the values are null.
        if (variableDefinitions != null)
            variables = DataExtensions.ToOverridingDictionary<string, string, PropertyDictionary.KeyValue>(variableDefinitions, x => x.Key, x => cache?.Expand(x.Value.Replace("{target}", target.RawModel.name)), null);

        return new IRewriteLogger(name, target.BacktraceEntries, statement, dependencies, m_Project.RemoteHost, directory, variables);
    }

    /// <summary>
    /// Loads the target's structured properties. A definition is required
    /// (TargetDefinitionException otherwise, which GetTargetInfo tolerates), and statement rules
    /// and property descriptors are picked by the target's type keywords. The record fields are set
    /// only after every step succeeded.
    /// </summary>
    private void LoadTargetProperties(TargetRecord record)
    {
        ProjectTarget target = record.Target;
        IRewriteLogger context = CreateRewriteContext(target, out ComponentLocation.Definition definition);
        if (definition == null)
            throw new TargetDefinitionException("Failed to locate target type definition for " + target.RawModel?.name);

        HashSet<string> keywords = GetTargetTypeKeywords(target);
        StatementRouter<CMakeStatement, BuildRequest> router = definition.GetStatementRouter(keywords, true) ?? throw new Exception("Failed to load statement descriptors for " + target.RawModel?.name);
        PropertyDescriptorSet parseResult = definition.GetParseResult(keywords, null) ?? throw new Exception("Failed to load property descriptors for " + target.RawModel?.name);
        PropertySet properties = parseResult.CreateProperties<CMakeStatement, BuildRequest>(context, m_FileContext, null, router, this)
            ?? throw new Exception("Failed to instantiate structured properties for " + target.RawModel?.name);

        Diagnostics2.Log.Info("Created property list for " + target.RawModel?.name + " using " + router.Plugins.FirstOrDefault().Name + " and " + parseResult.Sources.FirstOrDefault().Name);
        Context.AddSettings(properties.ParserSettings.EnsureNotNull().Concat(router.Exceptions));
        record.Definition = definition;
        record.Properties = properties;
        record.RewriteContext = context;
        record.Router = router;
    }

    /// <summary>
    /// Keywords that select the definition parts for the target: its type, with object libraries
    /// counted as static, plus GCC and CMAKE. An OBJECT_LIBRARY gives STATIC_LIBRARY, GCC, CMAKE;
    /// an unknown type gives only GCC and CMAKE.
    /// </summary>
    protected virtual HashSet<string> GetTargetTypeKeywords(ProjectTarget target)
    {
        HashSet<string> keywords = new HashSet<string>();
        switch (target.RawModel?.type)
        {
            case "EXECUTABLE":
                keywords.Add("EXECUTABLE");
                break;
            case "STATIC_LIBRARY":
            case "OBJECT_LIBRARY":
                keywords.Add("STATIC_LIBRARY");
                break;
            case "SHARED_LIBRARY":
                keywords.Add("SHARED_LIBRARY");
                break;
        }

        keywords.Add("GCC");
        keywords.Add("CMAKE");
        return keywords;
    }

    public void OnTargetSelected(ProjectTarget target)
    {
    }

    /// <summary>
    /// Releases the documents opened for editing.
    /// </summary>
    public void Dispose()
    {
        m_FileContext.Dispose();
    }

    /// <summary>
    /// The target's property set, or for a file entry a new property set built with the SINGLE_FILE
    /// keyword over the target's rewrite context and that file's reference path; null when the
    /// definition has no single-file template.
    /// </summary>
    protected override PropertySet CreateSession(ITargetHolder<ProjectTarget> holder, ComponentEntry entry)
    {
        ProjectTarget target = holder.Value2;
        TargetRecord record = GetOrCreateTargetRecord(ref target, ResolveMode.EditProperties);
        if (record == null)
            return null;

        if (entry != null)
        {
            if (record.Definition?.Descriptor.SingleFileTemplate == null)
                return null;

            ComponentLocation.Definition definition = record.Definition;
            HashSet<string> keywords = GetTargetTypeKeywords(target);
            keywords.Add("SINGLE_FILE");
            string path = GetSourceReference(target, entry, false);
            StatementRouter<CMakeStatement, BuildRequest> router = definition.GetStatementRouter(keywords, true) ?? throw new Exception("Failed to load statement descriptors for " + entry);
            PropertyDescriptorSet parseResult = definition.GetParseResult(keywords, entry) ?? throw new Exception("Failed to load property descriptors for " + entry);
            return parseResult.CreateProperties<CMakeStatement, BuildRequest>(record.RewriteContext, m_FileContext, path, router, this)
                ?? throw new Exception("Failed to instantiate structured properties for " + entry);
        }

        return record.Properties;
    }

    /// <summary>
    /// Property descriptors for the target or one of its files, without creating a record or
    /// loading properties; null when there is no target, rule or definition.
    /// </summary>
    protected override PropertyDescriptorSet Resolve(ITargetHolder<ProjectTarget> holder, ComponentEntry entry, out BuildTools.BuildRuleInfo rule)
    {
        ProjectTarget target = holder.Value2;
        if (target == null)
        {
            rule = null;
            return null;
        }

        PrepareTarget(ref target, ResolveMode.Resolve);
        rule = target.BuildRule;
        HashSet<string> keywords = GetTargetTypeKeywords(target);
        return rule?.Definition?.GetParseResult(keywords, entry);
    }

    /// <summary>
    /// Appends linker inputs, directories and libraries to the ld.* list properties and sets named
    /// properties from flags, all in one update; only bool and string values can be set, anything
    /// else throws.
    /// </summary>
    public virtual void ApplyLinkerSettings(ProjectTarget target, BuildFlagDefinition flags)
    {
        PropertySet properties = GetOrCreateTargetRecord(ref target, ResolveMode.EditProperties).Properties;
        using (properties.BeginUpdate())
        {
            // Sysroot expansion applies to inputs and directories, not to library names.
            AppendListProperty(properties, "ld.inputs", flags.Linker.Inputs, true);
            AppendListProperty(properties, "ld.dirs", flags.Linker.Directories, true);
            AppendListProperty(properties, "ld.libs", flags.Linker.Libraries, false);
            if (flags.Properties?.Items != null)
            {
                foreach (PropertyAssignment assignment in flags.Properties.Items)
                {
                    IPropertyContainer property = properties.FindProperty(assignment.Name, true);
                    if (assignment.Value is bool boolValue)
                        PropertyExtensions.SetBool(property, boolValue);
                    else if (assignment.Value is string stringValue)
                        PropertyExtensions.SetString(property, stringValue);
                    else
                        throw new Exception(string.Format("Don't know how to set {0} to {1}", assignment.Name, assignment.Value));
                }
            }
        }

        m_Project.QueryBuilder.Filter(x => true);
    }

    /// <summary>
    /// Rewrites the whole list as its existing entries followed by the new values, turning =/...
    /// into ${CMAKE_SYSROOT}/... when asked. Null or empty values leave the property untouched and
    /// do not require it to exist.
    /// </summary>
    private static void AppendListProperty(PropertySet properties, string name, string[] values, bool expandSysroot)
    {
        if (values.IsNullOrEmpty())
            return;

        IRegistry property = properties.FindProperty(name, false) as IRegistry ?? throw new Exception("The selected target does not provide a property called '" + name + "'");
        List<string> items = property.Entries.Select(x => x.Label2).ToList();
        foreach (string value in values)
        {
            string item = value;
            if (expandSysroot && item.StartsWith("=/"))
                item = "${CMAKE_SYSROOT}" + item.Substring(1);
            items.Add(item);
        }

        property.Load(items.ToArray());
    }

    /// <summary>
    /// Returns a default handle here; a project kind can return one that prepares the file before
    /// it is edited.
    /// </summary>
    public virtual BuildStatement CreateFileHandle(string path)
    {
        return default(BuildStatement);
    }

    /// <summary>
    /// Opens the source_group statements of the file defining the target, after preparing that
    /// file, and also hands back the target's record.
    /// </summary>
    private SourceGroupEditor OpenSourceGroups(ProjectTarget target, out TargetRecord record)
    {
        record = GetOrCreateTargetRecord(ref target, ResolveMode.EditSourceGroups);
        string file = target.BuildRule?.Location.RawFilePath;
        if (file == null)
            throw new Exception("Could not find the source file defining " + target.RawModel.name);

        CreateFileHandle(file).Prepare(file);
        return new SourceGroupEditor(GetProjectFile(file) ?? throw new Exception("Failed to start editing " + file));
    }

    /// <summary>
    /// Creates the group, nested under parent with a / separator and named New Source Group when
    /// name is null, records the creation and returns the full name; parent Src and name Util give
    /// Src/Util.
    /// </summary>
    public string CreateSourceGroup(ProjectTarget target, SourceGroupFolder parent, string name)
    {
        SourceGroupEditor editor = OpenSourceGroups(target, out TargetRecord record);
        if (name == null)
            name = "New Source Group";

        string fullName = name;
        if (parent != null)
            fullName = parent.FullName + "/" + name;

        editor.GetOrCreateGroup(fullName, true);
        if (record.Modifications == null)
            record.Modifications = new ProjectModel2.ModificationList();
        record.Modifications.Items.Add(new ProjectModel2.Modification(ProjectModel2.ModificationType.CreatedGroup, parent?.FullName) { NewName = name });
        m_Project.OnProjectLoaded();
        return fullName;
    }

    /// <summary>
    /// Renames a group and every group nested in it when newName is set, or deletes their
    /// statements when it is null, then records one modification for the group.
    /// </summary>
    public void RenameSourceGroup(ProjectTarget target, SourceGroupFolder group, string newName)
    {
        string groupName = group.FullName.Replace('\\', '/');
        string prefix = groupName + "/";
        SourceGroupEditor editor = OpenSourceGroups(target, out TargetRecord record);
        if (record.Modifications == null)
            record.Modifications = new ProjectModel2.ModificationList();

        foreach (SourceGroupEditor.SourceGroup sourceGroup in editor.Groups)
        {
            string name = sourceGroup.Name.Replace('\\', '/');
            // The / prefix keeps a sibling such as Src2 from being taken for a child of Src.
            if (name.StartsWith(prefix) || name == groupName)
            {
                if (newName != null)
                {
                    // Where the group's own name starts: after its parent's name and separator, or
                    // 0 at top level. Renaming Src/Util to Lib under parent Src gives start 4, and
                    // Src/Util/Deep becomes Src/Lib/Deep.
                    int start = (group.Parent?.FullName?.Length ?? -1) + 1;
                    string renamed = sourceGroup.Name.Substring(0, start) + newName + sourceGroup.Name.Substring(groupName.Length);
                    sourceGroup.Rename(renamed);
                    sourceGroup.Statement.SetValue(this);
                }
                else
                {
                    // A deleted statement is not written again (SetValue would refuse it).
                    sourceGroup.Statement.Delete();
                }
            }
        }

        record.Modifications.Items.Add(new ProjectModel2.Modification(ProjectModel2.ModificationType.RenamedGroup, groupName) { NewName = newName });
    }

    /// <summary>
    /// Adds the files to the named group's statement and removes them from every other group,
    /// recording each addition and removal; the destination group must already have a statement.
    /// </summary>
    public void MoveSourcesToGroup(ProjectTarget target, SourceGroupFolder group, ComponentEntry[] entries)
    {
        SourceGroupEditor editor = OpenSourceGroups(target, out TargetRecord record);
        if (record.Modifications == null)
            record.Modifications = new ProjectModel2.ModificationList();

        SourceFileLocation[] locations = entries.ArraySelect(x => new SourceFileLocation(x.Path, GetSourceReference(target, x, true)));
        SourceGroupEditor.SourceGroup destination = editor.Groups.FirstOrDefault(x => PathComparer.Instance.Equals(x.Name, group.FullName));
        // Exists is false when no statement names the group, and nothing has been changed yet at
        // this point.
        if (!destination.Exists)
            throw new Exception("Could not find any source_group statements for " + group.Name);

        destination.AddFiles(locations.Select(x => x.Query ?? x.ToString()), true);
        record.Modifications.Items.Add(new ProjectModel2.Modification(ProjectModel2.ModificationType.AddedFiles, destination.Name) { Files = locations.ArraySelect(x => x.ToString()) });

        foreach (SourceGroupEditor.SourceGroup sourceGroup in editor.Groups)
        {
            // The destination is skipped, and only groups that actually lost files are written
            // back.
            if (PathComparer.Instance.Equals(sourceGroup.Name, group.FullName))
                continue;

            bool changed = false;
            foreach (SourceFileLocation location in locations)
            {
                string path = location.Query ?? location.ToString();
                if (sourceGroup.Files?.Contains(path) ?? false)
                {
                    sourceGroup.RenameFile(path, null, false);
                    changed = true;
                    record.Modifications.Items.Add(new ProjectModel2.Modification(ProjectModel2.ModificationType.RemovedFiles, sourceGroup.Name) { Files = new string[] { location.ToString() } });
                }
            }

            if (changed)
                sourceGroup.Statement.SetValue(this);
        }

        m_Project.OnProjectLoaded();
    }

    /// <summary>
    /// Imports a local folder as a new static library. The import window picks the folder and
    /// options, and a fresh CMakeLists.txt there lists every file found, optionally with their
    /// directories as include paths. The folder is then added with add_subdirectory to the project
    /// directory's list and the project is reconfigured.
    /// </summary>
    public void ImportFolder(string targetName, string folder)
    {
        if (m_Project.RemoteFileSystem != null)
            throw new NotImplementedException("Recursive folder importing is not implemented for projects accessed via SSH. Please contact support.");

        var importResult = FolderImportWindow.Run(m_Project.RemoteHost, folder, targetName, new FolderImportWindow.CMakeContext { TargetName = targetName, CreateNewTarget = true });
        string listFile = NativePath.GetFullPathOrThrow(importResult.FinalPath + "/CMakeLists.txt");
        // An existing list is replaced only after confirmation, and it is emptied before the
        // library is written.
        if (File.Exists(listFile) && !Dialogs2.AskYesNo(listFile + " already exists. Replace?"))
            throw new OperationCanceledException();

        File.WriteAllText(listFile, "");
        IQueryBuilder builder = m_Project.QueryBuilder;
        BrowseSettings location = m_Project.GetBrowseSettings(listFile);
        ParseContext2 context = builder.GetParseContext(location.GetLocation(), true);
        string[] sources = importResult.Contents.AllFilesRecursively.ArraySelect(x => NativePath.GetRelativePath2(importResult.FinalPath, x, false).Replace('\\', '/'));
        // Include directories are the distinct parent folders of the sources.
        string[] includeDirs = sources.Select(x => PathUtil2.ParentDirectory(x)).Distinct().ToArray();
        if (sources.Length == 0)
            throw new Exception("No sources found in the imported folder");

        WriteLibraryDefinition(context, importResult.CMakeTargetName, sources, importResult.AutoAddIncludes ? includeDirs : null);
        // The null target sends add_subdirectory to the project directory's CMakeLists.txt.
        AppendSubdirectory(listFile, null);
        m_Project.Reconfigure();
    }

    /// <summary>
    /// Writes the declaration with one tab-indented source per line and the parenthesis closed on
    /// the last line, then a PRIVATE target_include_directories block in the same form. Target foo
    /// with a.c and b.c gives "add_library(foo STATIC", "\ta.c", "\tb.c)".
    /// </summary>
    protected virtual void WriteLibraryDefinition(ParseContext2 context, string targetName, string[] sources, string[] includeDirs)
    {
        List<string> lines = new List<string>();
        lines.Add(FormatLibraryDeclaration(targetName));
        foreach (string source in sources)
            lines.Add("\t" + source);

        // Closes the statement on the last source line; ImportFolder ensures at least one source
        // is present.
        lines[lines.Count - 1] = lines[lines.Count - 1] + ")";
        if (!includeDirs.IsNullOrEmpty())
        {
            lines.Add("");
            lines.Add("target_include_directories(" + targetName + " PRIVATE");
            foreach (string dir in includeDirs)
                lines.Add("\t" + dir);

            lines[lines.Count - 1] = lines[lines.Count - 1] + ")";
        }

        context.AppendLines(lines.ToArray());
    }

    /// <summary>
    /// The parenthesis is left open for the source lines; a project kind can declare the library
    /// differently.
    /// </summary>
    protected virtual string FormatLibraryDeclaration(string name)
    {
        return "add_library(" + name + " STATIC";
    }

    public PropertySet GetTargetProperties(ProjectTarget target)
    {
        return GetOrCreateTargetRecord(ref target, ResolveMode.EditProperties).Properties;
    }

    /// <summary>
    /// Moves files within a target or into another. Each file is checked first (no pending
    /// override, one list entry, present on disk), and only then does the file action run. Entries
    /// are then renamed in place within one target, or removed from the source list and appended to
    /// the destination's, with overrides recorded for the next loaded model.
    /// </summary>
    public void ExecuteSourceOperation(SourceOperation operation)
    {
        AddSource(operation.SourceTarget, SourceChangeKind.Default);
        AddSource(operation.DestinationTarget, SourceChangeKind.Default);
        SourceMapping[] mappings = operation.GetSourceMappings();
        // A move within one target reuses the source record and leaves destinationFiles null.
        bool differentTargets = !ReferenceEquals(operation.DestinationTarget, operation.SourceTarget);
        TargetRecord sourceRecord = GetSourcesProperty(ref operation.SourceTarget, out IRegistry sourceFiles);
        TargetRecord destinationRecord = sourceRecord;
        IRegistry destinationFiles = null;
        if (differentTargets)
            destinationRecord = GetSourcesProperty(ref operation.DestinationTarget, out destinationFiles);

        BrowseSettings sourceDirectory = m_Project.GetBrowseSettings(operation.SourceTarget.SourceDirectory);
        BrowseSettings destinationDirectory = m_Project.GetBrowseSettings(operation.DestinationTarget.SourceDirectory);
        CMakeTargetItem sourceItem = null;
        CMakeTargetItem destinationItem = null;
        // Both targets must appear among the project's target nodes.
        foreach (CMakeTargetItem item in m_Project.TargetNodes)
        {
            if (ReferenceEquals(item.Target, operation.SourceTarget))
                sourceItem = item;
            if (ReferenceEquals(item.Target, operation.DestinationTarget))
                destinationItem = item;
        }

        if (sourceItem == null)
            throw new Exception("Could not find target for " + operation.SourceTarget.FullPath);
        if (destinationItem == null)
            throw new Exception("Could not find target for " + operation.DestinationTarget.FullPath);

        // PrepareOperation checks the disk and returns the move to run later, so nothing moves
        // until every file has been resolved.
        Action fileAction = operation.PrepareOperation(sourceDirectory, destinationDirectory);
        List<ResolvedSource> resolvedSources = new List<ResolvedSource>();
        foreach (SourceMapping mapping in mappings)
        {
            string path = mapping.Source.File.Path;
            string referencePath = GetSourceReference(operation.SourceTarget, mapping.Source.File, true) ?? path;
            if (sourceRecord.Overrides.ContainsKey(path) || sourceRecord.RenamedFiles.Contains(path))
                throw new Exception(path + " was already renamed or deleted. Please save the project before modifying it further.");

            INamed token = FindSourceFileToken(operation.SourceTarget, path, referencePath, sourceFiles) ?? throw new Exception("Failed to locate token for " + path);
            string fullPath = Path.Combine(sourceDirectory.LocalPath, path);
            if (!File.Exists(fullPath))
                throw new Exception(fullPath + " does not exist");

            resolvedSources.Add(new ResolvedSource(mapping, token, fullPath));
        }

        // Files move before any list changes, so a failed move leaves the scripts as they were.
        fileAction();
        foreach (ResolvedSource source in resolvedSources)
        {
            if (!differentTargets)
            {
                source.Token.Label2 = source.Mapping.Destination;
                sourceRecord.Overrides.GetOrInsertNew(source.Mapping.Source.File.Path).NewName = source.Mapping.Destination;
            }
            else
            {
                source.Token.Label2 = null;
                destinationFiles.Find(null, InsertPosition.After, source.Mapping.Destination);
                sourceRecord.Overrides.GetOrInsertNew(source.Mapping.Source.File.Path).IsDeleted = true;
                destinationRecord.AddedSources.Add(source.Mapping.Destination);
            }
        }

        m_Project.OnProjectLoaded();
    }

    /// <summary>
    /// Records the entry as attached to the target and notifies the project; the scripts are not
    /// changed.
    /// </summary>
    public void Attach(ProjectTarget target, ComponentEntry entry)
    {
        GetOrCreateTargetRecord(ref target, ResolveMode.EditProperties).AttachedEntries.Add(entry);
        m_Project.OnProjectLoaded();
    }

    /// <summary>
    /// Opens the synchronisation dialog over the target's source list and directory.
    /// </summary>
    public void Detach(ProjectTarget target)
    {
        GetSourcesProperty(ref target, out IRegistry sources);
        AppHost.GUIService.ShowModelBasedWindow<bool>(new CMakeSourceSynchronizationDialog.ModelImpl(sources, target.SourceDirectory));
    }

    /// <summary>
    /// Pending change of one source file: deletion, a new path or an exclusion change;
    /// ApplyTargetOverrides checks NewName before IsDeleted.
    /// </summary>
    public class TargetOverride
    {
        public bool IsDeleted;
        public bool? IsExcluded;
        public string NewName;
    }

    public partial class StatementEditor
    {
        /// <summary>
        /// The lines of the statement in its file, the range it was read from, the files being
        /// edited, its text as read (so the writer keeps its layout) and whether it was deleted.
        /// </summary>
        readonly CommandOptions m_Options;
        readonly SourceRange m_Range;
        readonly CMakeFileContext m_Context;
        string m_OriginalText;
        bool m_IsDeleted;

        public CMakeArgument.CMakeCommand Statement
        {
            get;
            private set;
        }

        /// <summary>
        /// Parses at once, so a statement that cannot be parsed fails here.
        /// </summary>
        public StatementEditor(CommandOptions options, SourceRange range, CMakeFileContext context)
        {
            m_Range = range;
            m_Context = context;
            m_Options = options;
            Reparse();
        }

        /// <summary>
        /// Inserts an argument; a position past the end (the default) appends, and a negative one
        /// inserts at the start.
        /// </summary>
        public CMakeArgument.CMakeArgumentValue InsertStatement(string text, int position = int.MaxValue)
        {
            CMakeArgument.CMakeArgumentValue value = new CMakeArgument.CMakeArgumentValue(text, true);
            if (position > Statement.Arguments.Count)
                Statement.Arguments.Add(value);
            else
                Statement.Arguments.Insert(Math.Max(0, position), value);
            return value;
        }

        public IEnumerable<CMakeArgument> Elements => Statement.Arguments;

        /// <summary>
        /// Returns how many arguments with exactly this text were removed.
        /// </summary>
        public int RemoveMatching(string text)
        {
            return Statement.Arguments.RemoveAll(x => x.Text == text);
        }

        /// <summary>
        /// Writes the arguments back over the statement's lines, using the text first read so the
        /// layout is kept; refused after DeleteStatement.
        /// </summary>
        public void CommitStatement()
        {
            if (m_IsDeleted)
                throw new Exception("The CMake statement has been deleted");

            CMakeArgument.StatementWriter writer = new CMakeArgument.StatementWriter(m_OriginalText);
            Statement.WriteTo(writer);
            m_Options.ReplaceLines(writer.GetLines());
        }

        public void DeleteStatement()
        {
            m_IsDeleted = true;
            m_Options.Delete(true);
        }

        /// <summary>
        /// Parses the first command in the statement's current lines; the original text is taken
        /// from the first parse only.
        /// </summary>
        public void Reparse()
        {
            string[] lines = m_Options.GetLines();
            CMakeArgument.CMakeCommand command = CMakeArgument.ParseCommands(lines, m_Options.StartLine).FirstOrDefault();
            Statement = command ?? throw new Exception(string.Format("Failed to reparse statement at {0}:{1}", m_Options.Context, m_Options.StartLine));
            if (m_OriginalText == null)
                m_OriginalText = command.GetOriginalText();
        }
    }

    public partial class TargetState
    {
        /// <summary>
        /// The edits of a target that the reloaded model does not show yet: sources added, files
        /// renamed, deleted or excluded (by relative path), entries attached, references added
        /// (by name) and removed (by path), and its source group changes.
        /// </summary>
        public List<string> AddedSources;
        public Dictionary<string, TargetOverride> Overrides;
        public HashSet<string> RenamedFiles;
        public HashSet<ComponentEntry> AttachedEntries;
        public HashSet<string> RemovedReferencePaths;
        public Dictionary<string, ProjectModel2.ReferenceEntry> References;
        public ProjectModel2.ModificationList Modifications;

        /// <summary>
        /// Every collection starts empty.
        /// </summary>
        public TargetState()
        {
            AddedSources = new List<string>();
            Overrides = new Dictionary<string, TargetOverride>();
            RenamedFiles = new HashSet<string>();
            AttachedEntries = new HashSet<ComponentEntry>();
            RemovedReferencePaths = new HashSet<string>();
            References = new Dictionary<string, ProjectModel2.ReferenceEntry>();
            Modifications = new ProjectModel2.ModificationList();
        }
    }

    protected partial class TargetRecord : TargetState
    {
        /// <summary>
        /// The target, the directory of the script that defines it and the machine the scripts
        /// are on; once loaded, its definition with the statement rules and properties made from
        /// it and the statement that defines it; set when the target is deleted.
        /// </summary>
        public readonly ProjectTarget Target;
        public readonly string DefinitionPath;
        public readonly RemoteHostSettings Host;
        public ComponentLocation.Definition Definition;
        public StatementRouter<CMakeStatement, BuildRequest> Router;
        public PropertySet Properties;
        public IRewriteLogger RewriteContext;
        public bool IsPendingDeletion;

        /// <summary>
        /// The name the target was renamed to; edits wait until the rename is saved and reloaded.
        /// </summary>
        public string PendingName;

        public TargetRecord(ProjectTarget target, string definitionPath, RemoteHostSettings host)
        {
            DefinitionPath = definitionPath;
            Host = host;
            Target = target;
        }
    }

    public class UnsavedTargetException : Exception
    {
        /// <summary>
        /// Every message ends with the request to save the project.
        /// </summary>
        public UnsavedTargetException(string message)
            : base(message + " Please save your project first.")
        {
        }
    }

    private partial class SourceFileMatcher
    {
        /// <summary>
        /// The target's files (full paths), the directories its files are under mapped to the
        /// directories the list writes them under, and the list's entries by full path.
        /// </summary>
        readonly ProjectTarget m_Target;
        readonly HashSet<string> m_KnownFiles;
        readonly Dictionary<string, string> m_DirectoryMap;
        readonly ILookup<string, string> m_FilesByName;

        /// <summary>
        /// Collects the target's files and, for each file whose name has exactly one list entry,
        /// maps its real directory to the directory that entry uses; an exception while reading the
        /// target's files keeps what was collected so far.
        /// </summary>
        public SourceFileMatcher(ProjectTarget target, IRegistry sources)
        {
            m_KnownFiles = new HashSet<string>();
            m_DirectoryMap = new Dictionary<string, string>();
            m_FilesByName = sources.Entries.Select(x => x.Label2).WhereNotNull().ToLookup(x => PathUtil2.ToFullPath(x));
            m_Target = target;
            try
            {
                foreach (ComponentEntry entry in target.SourceFilePaths)
                {
                    m_KnownFiles.Add(entry.FullPath);
                    // The lookup is keyed by ToFullPath of each list entry and queried with the
                    // file's FileName.
                    string[] matches = m_FilesByName[entry.FileName].ToArray();
                    if (matches.Length == 1)
                    {
                        string actualDirectory = PathUtil2.ParentDirectory(entry.Path.Replace('\\', '/'));
                        string referencedDirectory = PathUtil2.ParentDirectory(matches[0].Replace('\\', '/'));
                        if (actualDirectory != referencedDirectory)
                            m_DirectoryMap[actualDirectory] = referencedDirectory;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Whether the path, joined to the target directory and normalised, is one of the target's
        /// files.
        /// </summary>
        public bool ContainsFile(string path)
        {
            return m_KnownFiles.Contains(PathUtil2.NormalizePath(m_Target.SourceDirectory + "/" + path));
        }

        /// <summary>
        /// Puts a new file under the directory the list already uses for its real directory. The
        /// location's directory is tried first, then its forward-slash form, until a mapping or an
        /// empty directory is reached; without a mapping the plain path is returned.
        /// </summary>
        public string MapSourcePath(SourceFileLocation location)
        {
            if (m_DirectoryMap.Count != 0)
            {
                SourceFileLocation current = location;
                while (true)
                {
                    if (m_DirectoryMap.TryGetValue(current.LocalPath ?? "", out string mappedDirectory))
                        return mappedDirectory + "/" + current.Name;

                    if (string.IsNullOrEmpty(current.LocalPath))
                        break;

                    current = current.ForwardSlashesPath();
                }
            }

            return location.ToString();
        }
    }

    private partial class TargetSourcesTemplate
    {
        readonly string m_TargetName;
        readonly string m_Sources;

        public TargetSourcesTemplate(string targetName, string sources)
        {
            m_TargetName = targetName;
            m_Sources = sources;
        }

        /// <summary>
        /// Fills both placeholders; null text stays null.
        /// </summary>
        public string ReplaceTargetSources(string text)
        {
            return text?.Replace(TargetNamePlaceholder, m_TargetName)?.Replace("$$TARGETSOURCES$$", m_Sources);
        }
    }

    /// <summary>
    /// The rename RenameTarget wrote: the declaring statement's location, the new name and the
    /// target as it was.
    /// </summary>
    private class PendingRename
    {
        public ProjectModel2.BacktraceLocation OriginalDefinition;
        public string NewName;
        public ProjectTarget Target;
    }

    public partial class ItemReferenceRenamer
    {
        /// <summary>
        /// The target as it was before the rename and as the reloaded model has it.
        /// </summary>
        public ProjectTarget OldTarget;
        public ProjectTarget NewTarget;

        /// <summary>
        /// Replaces the old UniqueID with the new one in each folder's contents (first occurrence
        /// per folder) and in all nested folders, returning whether anything changed.
        /// </summary>
        public bool RenameItems(IEnumerable<VirtualProjectItemFolder> folders)
        {
            bool changed = false;
            foreach (VirtualProjectItemFolder folder in folders)
            {
                int index = folder.Contents.IndexOf(OldTarget.UniqueID);
                if (index != -1)
                {
                    folder.Contents[index] = NewTarget.UniqueID;
                    changed = true;
                }

                changed |= RenameItems(folder.Subfolders);
            }

            return changed;
        }
    }

    /// <summary>
    /// Thrown when a target's type has no definition; GetTargetInfo recovers from it by building a
    /// context without properties.
    /// </summary>
    public class TargetDefinitionException : Exception
    {
        public TargetDefinitionException(string message)
            : base(message)
        {
        }
    }

    private partial class ResolvedSource
    {
        /// <summary>
        /// A moved source file, the list entry that names it and its full path.
        /// </summary>
        public readonly SourceMapping Mapping;
        public readonly INamed Token;
        public readonly string FullPath;

        public ResolvedSource(SourceMapping mapping, INamed token, string fullPath)
        {
            Mapping = mapping;
            Token = token;
            FullPath = fullPath;
        }

        public override string ToString()
        {
            return Mapping.ToString();
        }
    }

    public partial struct SourceMapping
    {
        /// <summary>
        /// The file and where it goes (relative to the destination target's directory).
        /// </summary>
        public readonly ProjectModel2.BuildConfig.CMakeSourceFile Source;
        public readonly string Destination;

        public SourceMapping(ProjectModel2.BuildConfig.CMakeSourceFile source, string destination)
        {
            Source = source;
            Destination = destination;
        }

        public override string ToString()
        {
            return string.Format("{0} => {1}", Source, Destination);
        }
    }
}

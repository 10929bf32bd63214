/*
 * Edits CMake targets through structured property lists: it adds sources, include directories,
 * defines, linker inputs, subdirectory references and target references, and renames or removes
 * targets and source files. Most public edits go through GetOrCreateEditState, which runs the
 * PrepareTarget hook, refuses to work while IsRefreshing is set, caches one EditableTarget per
 * target UniqueID in _EditableTargets, and reloads its PropertyList through CreateTargetInfo and
 * the target definitions when it is missing or stale. Changes are grouped inside
 * Properties.BeginUpdate blocks, then CMakeFiles is invalidated, the targets are marked modified
 * or a reload is scheduled. BeginRefresh and EndRefresh bracket a reload and discard the cache at
 * its end. UpdateTargetRenames then carries a pending target rename and the recorded per-target
 * source renames into the freshly loaded model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using GalleRio.CppEngine;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Core.CMakeClient;
using VisualGDB.WPF.CMake;
using static VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings;

internal partial class CMakeEditManager : ProjectSettingsBase<ModelTypes.LibraryEntry, BuildResolver.TargetState>, ITargetCollection<ModelTypes.LibraryEntry>, IDisposable
{
    /// <summary>
    /// Lets the user pick a CMakeLists.txt, either with the remote file selector when
    /// RemoteBuildSettings is set or with a local open-file dialog, and appends an add_subdirectory
    /// statement for that file's directory to the CMakeLists.txt of the target's directory.
    /// Cancelling either picker throws OperationCanceledException, so nothing is written.
    /// </summary>
    public void AddCMakeReference(ModelTypes.LibraryEntry mdl)
    {
        CMakeProject project = _Project;
        // A null model falls back to the project root, so the reference is then added to the
        // top-level CMakeLists.txt.
        string dir = mdl?.SourceDirectory ?? _Project.RootDirectory.Path;
        CMakeUri targetDir = project.GetUri(dir);
        string selectedPath;
        string chosenReference;
        if (_Project.RemoteBuildSettings != null)
        {
            // The connection session is only needed to browse the remote file system and is
            // disposed as soon as the relative path is known.
            using (HostSession session = CommandRunner.Instance.Connections.Open(_Project.RemoteHost, false))
            {
                selectedPath = CommandRunner.SelectRemoteFile(new ConnectionStream(session.Connection), null, targetDir.Path, _Project.RemoteHost.HostName, RemoteFileSelector.SelectionMode.OpenFile, false);
                if (selectedPath == null)
                    throw new OperationCanceledException();
                // Remote paths are already forward-slash paths, so the relative path from the
                // target directory to the chosen file's directory needs no separator conversion.
                chosenReference = PathHelper.GetRelativePath(targetDir.Path, PathHelper.GetDirectoryName(selectedPath), true);
            }
        }
        else
        {
            // The dialog works with Windows paths, so forward slashes in the start directory are
            // turned into backslashes, and the filter shows only CMakeLists.txt files.
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "CMake Project Files|CMakeLists.txt",
                InitialDirectory = targetDir.LocalPath.Replace('/', '\\'),
                Title = "Add a reference to a CMake directory"
            };
            if (ofd.ShowDialog() != true)
                throw new OperationCanceledException();

            // The local relative path is converted back to forward slashes because it is written
            // into a CMake script.
            chosenReference = RelativePathHelper.GetRelativePath(targetDir.LocalPath, Path.GetDirectoryName(ofd.FileName), false).Replace('\\', '/');
        }

        CMakeFileService files = _Project.CMakeFiles;
        CMakeUri listsFile = _Project.GetUri(targetDir.Path + "/CMakeLists.txt");
        CMakeFileWriter writer = files.OpenFile(listsFile.ToFileName(), true);
        // CMake requires an explicit binary directory when add_subdirectory points outside the
        // current source tree, so a path starting with ".." gets its last component as that second
        // argument; for example "../libs/foo" is written as "add_subdirectory(../libs/foo foo)".
        if (chosenReference.StartsWith(".."))
            writer.AppendLines(new[] { "add_subdirectory(" + chosenReference + " " + PathHelper.GetFileName(chosenReference) + ")" });
        else
            writer.AppendLines(new[] { "add_subdirectory(" + chosenReference + ")" });

        Dialogs2.ShowMessage("Successfully added a reference to " + chosenReference + " to " +
            targetDir.Path +
            ". Please save your project to update the Solution Explorer contents.");
    }

    /// <summary>
    /// Asks for a new resource directory through NewResourceFolderWindow and, if one is returned,
    /// adds it to the target's settings (keyed by target name, or empty when there is none), saves
    /// the settings and schedules a reload. A cancelled window leaves the settings unsaved.
    /// </summary>
    public void AddResourceDirectory(ModelTypes.LibraryEntry mdl)
    {
        CMakeTargetSpecificSettings tf = _Project.TargetSettings.GetOrDefault(CMakeTargetNode.GetTargetNameOrEmpty(mdl));
        // A missing list is created first so that Add below never works on null.
        if (tf.ResourceDirectories == null)
            tf.ResourceDirectories = new List<ResourceDirectoryReference>();
        var newRef = NewResourceFolderWindow.Run(_Project.RemoteHost, mdl.SourceDirectory);
        if (newRef != null)
        {
            tf.ResourceDirectories.Add(newRef);
            // The settings object is written back under the same key before saving, so the change
            // is stored even when the key had no entry yet.
            _Project.TargetSettings[CMakeTargetNode.GetTargetNameOrEmpty(mdl)] = tf;
            _Project.SaveSettings();
            _Project.ScheduleReload(true);
        }
    }

    /// <summary>
    /// Appends each define to the target's "cc.defines" list property inside one update batch; the
    /// edit state is created or refreshed first and throws if the target is being refreshed or has
    /// pending changes. A target definition without a "cc.defines" list property causes an
    /// exception before anything is changed.
    /// </summary>
    public void AddCompileDefines(ModelTypes.LibraryEntry mdl, params string[] defines)
    {
        var target = GetOrCreateEditState(ref mdl, TargetEditingOperations.CommandsGenerationContexts).Properties;
        var defs = target.GetProperty("cc.defines", false) as PropertyTypes.ListProperty;
        if (defs == null)
            throw new Exception(mdl.TargetPropertySheet?.name + " does not provide a property called 'cc.defines'");

        using (target.BeginUpdate())
        {
            foreach (var d in defines)
                defs.Insert(null, PropertyOperations.Append, d);
        }
    }

    /// <summary>
    /// Turns each discovered include directory into a form CMake can use and appends it to
    /// "cc.includedirs". Sysroot-relative paths become ${CMAKE_SYSROOT} paths, $(ToolchainDir)
    /// becomes the environment variable form, and every other path is resolved against baseDir and
    /// then made relative to the target's source directory. All CMake files are invalidated
    /// afterwards so generated text is refreshed.
    /// </summary>
    public void AddIncludeDirectories(ModelTypes.LibraryEntry mdl, string baseDir, IEnumerable<AutoDiscoveredDirectory> standardIncludeDirs)
    {
        var target = GetOrCreateEditState(ref mdl, TargetEditingOperations.CommandsGenerationContexts).Properties;
        var list = target.GetProperty("cc.includedirs", false) as PropertyTypes.ListProperty;
        if (list == null)
            throw new Exception(mdl.TargetPropertySheet?.name + " does not provide a property called 'cc.includedirs'");

        using (target.BeginUpdate())
        {
            foreach (var standardIncludeDir in standardIncludeDirs)
            {
                var path = standardIncludeDir.BuildPath;
                // Substring(1) drops only the "=", so "=/usr/include" becomes
                // "${CMAKE_SYSROOT}/usr/include".
                if (path.StartsWith("=/"))
                    path = "${CMAKE_SYSROOT}" + path.Substring(1);
                else if (path.StartsWith("$(ToolchainDir)"))
                {
                    path = path.Replace("$(ToolchainDir)", "$ENV{ToolchainDir}");
                }
                else
                {
                    string resolved;
                    bool isAbsolute;
                    if (PathHelper.IsRelative(path))
                    {
                        // A baseDir whose second character is ':' has a drive letter, so it is
                        // combined with System.IO and treated as an absolute Windows path; any
                        // other baseDir is combined and normalized by PathHelper as a
                        // forward-slash path.
                        if (baseDir.Length >= 2 && baseDir[1] == ':')
                        {
                            resolved = Path.GetFullPath(Path.Combine(baseDir, path));
                            isAbsolute = true;
                        }
                        else
                        {
                            resolved = PathHelper.NormalizePath(PathHelper.Combine(baseDir, path));
                            isAbsolute = false;
                        }
                    }
                    else
                    {
                        resolved = path;
                        // An already rooted path counts as a Windows absolute path only when it
                        // has a drive letter: "C:\inc" gives true, "/usr/include" gives false.
                        isAbsolute = resolved.Length >= 2 && resolved[1] == ':';
                    }

                    // Windows paths go through RelativePathHelper with backslash conversion,
                    // forward-slash paths through PathHelper, in both cases relative to the
                    // target's SourceDirectory.
                    if (isAbsolute)
                        path = RelativePathHelper.GetRelativePath(mdl.SourceDirectory, resolved, false).Replace('\\', '/');
                    else
                        path = PathHelper.GetRelativePath(mdl.SourceDirectory, resolved, true);
                }

                list.Insert(null, PropertyOperations.Append, path.Replace('\\', '/'));
            }
        }
        // The predicate accepts every file, so all cached CMake files are invalidated, not only
        // the one holding the target.
        _Project.CMakeFiles.Invalidate(h => true);
    }

    /// <summary>
    /// Supplies the base definitions that LoadTargetDefinitions layers a custom definition
    /// directory over; derived classes may return another set.
    /// </summary>
    protected virtual TargetDefinitions GetTargetDefinitions()
    {
        return _Project.DefinitionLoader.Definitions;
    }

    /// <summary>
    /// While this is true GetOrCreateEditState throws, so no edits can be made to targets that are
    /// about to be replaced.
    /// </summary>
    public bool IsRefreshing
    {
        get { return _IsRefreshing; }
        private set { _IsRefreshing = value; }
    }

    protected virtual bool HasCachedTargets
    {
        get { return _EditableTargets.Count > 0; }
    }

    /// <summary>
    /// With an empty cache there is nothing to discard, so refreshing is not entered, edits stay
    /// allowed and the matching EndRefresh does nothing.
    /// </summary>
    public void BeginRefresh()
    {
        if (!HasCachedTargets)
            return;
        IsRefreshing = true;
    }

    /// <summary>
    /// Only looks up an existing cached state and never creates one; it returns null off the GUI
    /// thread or when the target has no cached state yet.
    /// </summary>
    public EditableTargetState GetEditState(ModelTypes.LibraryEntry mdl)
    {
        if (Thread.CurrentThread != _GUIThread)
            return null;

        return _EditableTargets.GetOrDefault(mdl.UniqueID);
    }

    private void EnsureGUIThread()
    {
        if (Thread.CurrentThread != _GUIThread)
        {
            throw new Exception("CMake Edit Manager should only be used from the GUI thread");
        }
    }

    /// <summary>
    /// Forces the edit state to be loaded for a complete reparse and resets the source of its
    /// TargetInfo, so the target's source information is read again.
    /// </summary>
    public void InvalidateTargetSettings(ModelTypes.LibraryEntry mdl, ProgressReporter progress)
    {
        GetOrCreateEditState(ref mdl, TargetEditingOperations.CompleteReparse).Info.Source.Reset();
    }

    /// <summary>
    /// Returns the TargetInfo built for the target's edit state, or a default value when no state
    /// is returned.
    /// </summary>
    public TargetInfo GetTargetInfo(ModelTypes.LibraryEntry mdl)
    {
        return GetOrCreateEditState(ref mdl, TargetEditingOperations.GetLoadedBackendTarget)?.Info ?? default(TargetInfo);
    }

    /// <summary>
    /// The PrepareTarget hook runs first because it may replace the model through the ref
    /// parameter, and the directory must come from the replaced model.
    /// </summary>
    protected virtual string GetTargetDirectory(ModelTypes.LibraryEntry mdl)
    {
        PrepareTarget(ref mdl, TargetEditingOperations.NameRead);
        return mdl.SourceDirectory;
    }

    /// <summary>
    /// Central entry for editing a target. The order matters: PrepareTarget may swap the model
    /// (callers see the swapped model through ref), the refresh check stops edits during a reload,
    /// the cache lookup by UniqueID creates the state at most once, and the guards reject targets
    /// queued for deletion or with an unsaved rename. Properties are loaded when missing or no
    /// longer up to date.
    /// </summary>
    protected EditableTarget GetOrCreateEditState(ref ModelTypes.LibraryEntry mdl, TargetEditingOperations operation)
    {
        PrepareTarget(ref mdl, operation);

        if (IsRefreshing)
            throw new Exception("The CMake project is currently being refreshed and cannot be edited");

        // A ref parameter cannot be captured by a lambda, so the model is copied into a local
        // first.
        var model = mdl;
        var res = _EditableTargets.GetOrInsert(mdl.UniqueID, t => new EditableTarget(model, GetTargetDirectory(model), _Project.RemoteHost));

        if (res.IsQueuedForDeletion)
            throw new TargetModificationException("Cannot modify a target that is queued for deletion.");
        if (res.PendingName != null)
            throw new TargetModificationException("Cannot modify a target that has unsaved name changes.");
        // A target without source definitions only triggers a warning about the CMake version;
        // editing continues.
        if (mdl.SourceDefinitions.IsNullOrEmpty())
            CMakeProject.ShowCMakeVersionWarning();
        // The comparison with true covers both a null Properties list and one that is out of date.
        if (res.Properties?.IsUpToDate() != true)
            LoadProperties(res);

        return res;
    }

    /// <summary>
    /// The base class treats every target as writable; derived classes may override this.
    /// </summary>
    protected virtual bool IsReadOnlyTarget(ModelTypes.LibraryEntry mdl)
    {
        return false;
    }

    /// <summary>
    /// Loads the edit state for a source-list edit and returns the "target.sources" list property
    /// through the out parameter, throwing when the definition does not provide it as a list.
    /// </summary>
    protected EditableTarget GetSourcesProperty(ref ModelTypes.LibraryEntry mdl, out PropertyTypes.ListProperty sources)
    {
        var etgt = GetOrCreateEditState(ref mdl, TargetEditingOperations.SourceListEdit);
        sources = etgt.Properties?.GetProperty("target.sources", true) as PropertyTypes.ListProperty;
        if (sources == null)
            throw new Exception("Could not locate the 'target.sources' property for " + mdl.TargetPropertySheet.name + ". Please check the target definition.");
        return etgt;
    }

    /// <summary>
    /// Hook called before any target access with the kind of operation; the base does nothing,
    /// while overrides may adjust or replace the model through ref.
    /// </summary>
    public virtual void PrepareTarget(ref ModelTypes.LibraryEntry mdl, TargetEditingOperations operation)
    {
    }

    /// <summary>
    /// Adds files to the target's source list, skipping those already part of the target or already
    /// added earlier in this session. Header files are written into "target.sources" only when
    /// header discovery mode is None, but they are still recorded in ExistingSources and in the
    /// virtual folder.
    /// </summary>
    public virtual void AddSourceFiles(ModelTypes.LibraryEntry mdl, SourceFileItem2[] files, ProjectSet pset, VirtualSourceFolder targetFolder)
    {
        var etgt = GetSourcesProperty(ref mdl, out var sources);
        var newSources = new List<SourcePath>();

        // The selectors index the current source list so that new paths can be checked against
        // existing files and written with the same directory spelling as the existing entries.
        SourceNameSelectors trans = new SourceNameSelectors(mdl, sources);
        newSources.AddRange(files.Select(t => new SourcePath(t.RelativePath)));
        // RemoveAt(i--) keeps the index on the element that moved into the removed slot: with [a,
        // b] and a known, a is removed, i becomes -1 and the loop checks b at index 0.
        for (int i = 0; i < newSources.Count; i++)
        {
            if (!trans.ContainsSource(newSources[i].ToString()) && !etgt.ExistingSources.Contains(newSources[i].ToString()))
                continue;

            newSources.RemoveAt(i--);
        }

        // When every selected file is already present, only a message is shown and nothing is
        // marked modified.
        if (newSources.Count == 0)
        {
            Dialogs2.ShowMessage("All selected sources are already added to the target");
            return;
        }
        using (etgt.Properties.BeginUpdate())
            foreach (var ns in newSources)
            {
                if (!ProjectRoot.IsHeaderFile(ns.FileName) || _Project.ProjectModeSettings.DefaultHeaderDiscoveryMode == TargetHeaderDiscoveryMode.None)
                    sources.Insert(null, PropertyOperations.Append, trans.MapSourcePath(ns));
            }

        // Recording the added paths makes a repeated call before saving skip them.
        etgt.ExistingSources.AddRange(newSources.Select(n => n.ToString()));

        if (targetFolder != null)
            foreach (var file in files)
                targetFolder.Files.Add(file.RelativePath);
        _Project.MarkTargetsModified();
    }

    /// <summary>
    /// Renames a source file within its directory when newRelativePath is given, or deletes it when
    /// newRelativePath is null or empty, updating the file on disk (local projects only), the
    /// matching token in "target.sources", the virtual folders and the edit state's rename records.
    /// A file may be renamed or deleted only once before the project is saved.
    /// </summary>
    public ProjectItemResult RemoveOrRenameSourceFile(ModelTypes.LibraryEntry mdl, ProjectNodeBase<CMakeProject, IconCatalog.ImageIndex, ModelTypes.LibraryEntry>.FileNode file, string newRelativePath)
    {
        string path = file.RelativePath;
        var etgt = GetSourcesProperty(ref mdl, out var sources);

        // A path that is already the old side of a rename or the result of one is rejected until
        // the project is saved and reloaded.
        if (etgt.SourceRenames.ContainsKey(path) || etgt.RenamedSources.Contains(path))
            throw new Exception(path + " was already renamed or deleted. Please save the project before modifying it further.");

        // An exact token match on the relative path is tried first; two or more exact matches are
        // ambiguous and abort the operation.
        var matches = sources.Tokens.ArrayWhere(t => t.Value == path);
        if (matches.Length > 1)
            throw new Exception(string.Format("Found {0} files matching {1}. Automatic deletion/rename is not possible.", matches.Length, path));

        // If no token matches exactly, a token with the same file name under a different directory
        // spelling is accepted, but only when that file name is unique in the list.
        if (matches.Length == 0)
        {
            string fileName = PathHelper.GetFileName(path);
            matches = sources.Tokens.ArrayWhere(t => PathHelper.GetFileName(t.Value) == fileName);
        }

        if (matches.Length > 1)
            throw new Exception("Unable to uniquely identify " + path + " inside the source file list for " + mdl.TargetPropertySheet.name + ". Automatic deletion/rename is not possible.");
        // Zero matches are tolerated only for header files when header discovery is active, since
        // such headers can belong to the target without being listed.
        if (matches.Length == 0)
        {
            if (!ProjectRoot.IsHeaderFile(path) || _Project.ProjectModeSettings.DefaultHeaderDiscoveryMode == TargetHeaderDiscoveryMode.None)
                throw new Exception(path + " is not explicitly referenced in the CMakeLists.txt and cannot be removed");
        }

        if (_Project.TryGetVirtualFolder(mdl, out var folder, false) && folder != null)
            folder.RemoveOrRenameAllReferencesToFileRecursively(file.RelativePath, newRelativePath);

        if (!newRelativePath.IsNullOrEmpty())
        {
            // The new name keeps the directory part of the original path and only replaces the
            // file name, so "src/old.c" renamed to "new.c" becomes "src/new.c".
            var newFilenameOnly = new SourcePath(path)
            {
                FileName = newRelativePath
            };

            var result = new ProjectItemResult()
            {
                OldPath = _Project.GetUri(mdl.SourceDirectory + "/" + path),
                NewPath = _Project.GetUri(mdl.SourceDirectory + "/" + newFilenameOnly.ToString())
            };
            // On-disk renames happen only for local projects; for remote builds Success keeps its
            // default value.
            if (_Project.RemoteBuildSettings == null)
                result.Success = _Project.RenameFile(result.OldPath.LocalPath, result.NewPath.LocalPath);

            if (matches.Length != 0)
            {
                // The token keeps its own directory spelling and only its file name changes.
                var rel = new SourcePath(matches[0].Value) { FileName = newRelativePath };
                matches[0].Value = rel.ToString();
            }

            // SourceRenames lets UpdateTargetRenames map the old path to the new one after a
            // reload, and RenamedSources blocks a second edit of the new name.
            etgt.SourceRenames.GetOrInsertNew(path).NewPath = newFilenameOnly.ToString();
            file.SetRelativePath(newFilenameOnly.ToString());
            etgt.RenamedSources.Add(newFilenameOnly.ToString());
            return result;
        }
        else
        {
            var result = new ProjectItemResult()
            {
                OldPath = _Project.GetUri(mdl.SourceDirectory + "/" + path),
                NewPath = default(CMakeUri)
            };

            if (_Project.RemoteBuildSettings == null)
                result.Success = _Project.PerformFileOperation(FileOperationKind.Delete, new[] { result.OldPath.LocalPath });

            if (matches.Length != 0 && !sources.RemoveToken(matches[0]))
                throw new Exception("Failed to delete the matching source file reference");

            // A null NewPath marks the file as deleted, which makes UpdateTargetRenames drop it
            // from the reloaded source lists.
            etgt.SourceRenames.GetOrInsertNew(path).NewPath = null;
            _Project.MarkTargetsModified();
            return result;
        }
    }

    /// <summary>
    /// Creates a new target in a directory. If that directory's CMakeLists.txt is not yet read by
    /// CMake, it is created when missing and referenced with add_subdirectory from the nearest
    /// ancestor CMakeLists.txt that is read, asking first unless NoConfirmation is set. Source and
    /// extra files are then created from templates and the templated target statement is appended
    /// to the directory's CMakeLists.txt.
    /// </summary>
    public void AddTargetDependency(CMakeUri directory, string targetName, string statementTemplate, FileTemplate[] sources, FileTemplate[] extraFiles, TargetCreationFlags flags = TargetCreationFlags.None)
    {
        CMakeUri listsFile = directory.Combine(CMakeListsFileName);
        StringComparer comparer;
        // Path lookups use the same case rule as the file system of the CMakeLists.txt path, so
        // differently cased paths still match on case-insensitive systems.
        if (listsFile.Comparison == PathComparison.CaseInsensitive)
            comparer = StringComparer.InvariantCultureIgnoreCase;
        else
            comparer = StringComparer.InvariantCulture;

        // The project's current source items are keyed by normalized full path; a CMakeLists.txt
        // present here is one CMake actually reads.
        var sourceItems = _Project.CurrentSourceItems.ToOverridingDictionary(n => PathHelper.NormalizePath(n.FullPath), comparer);
        if (!sourceItems.ContainsKey(listsFile.Path))
        {
            bool exists = _Project.SourceFileExists(listsFile);
            CMakeUri parentLists = default(CMakeUri);
            CMakeUri root = _Project.RootDirectory;
            // The search walks upward from the parent directory while staying within the project
            // root; for root/a/b it checks root/a/CMakeLists.txt and then root/CMakeLists.txt.
            for (var dir = directory.GetParent(); dir.IsWithin(root); dir = dir.GetParent())
            {
                var candidate = dir.Combine(CMakeListsFileName);
                if (sourceItems.ContainsKey(candidate.Path))
                {
                    parentLists = candidate;
                    break;
                }
            }

            // Without any listed ancestor, the root CMakeLists.txt is used, and if even that is
            // not read by CMake the operation fails.
            if (!parentLists.IsValid)
                parentLists = root.Combine(CMakeListsFileName);

            if (!sourceItems.ContainsKey(parentLists.Path))
                throw new Exception(parentLists.Path + " is not read by CMake. Please check your settings.");

            if ((flags & TargetCreationFlags.NoConfirmation) == 0)
            {
                string question;
                if (exists)
                    question = listsFile.Path + " is not referenced from the current CMakeLists.txt files. Do you want to reference it from " + parentLists.Path + "?";
                else
                    question = listsFile.Path + " does not exist. Do you want to create it and reference it from " + parentLists.Path + "?";

                if (!Dialogs2.AskYesNo(question))
                    throw new OperationCanceledException();
            }

            // A missing CMakeLists.txt is created empty so the target statement can be appended to
            // it below.
            if (!exists)
                _Project.CreateFile(directory, CMakeListsFileName, "", false, true);

            CMakeFileWriter writer = _Project.CMakeFiles.OpenFile(parentLists.ToFileName(), false);
            // The subdirectory is written relative to the parent list's directory: parent root/a
            // and directory root/a/b/c give "add_subdirectory(b/c)".
            string relativeDir = PathHelper.GetRelativePath(parentLists.GetParent().Path, directory.Path, true);
            writer.AppendLines(new[] { "", "add_subdirectory(" + relativeDir + ")" });
        }

        // Source file names have the target-name placeholder replaced and are joined with spaces
        // for the $$TARGETSOURCES$$ placeholder; null arrays count as empty.
        string sourceNames = string.Join(" ", sources.EnsureNotNull().ArraySelect(s => s.FileName.Replace(TargetNamePlaceholder, targetName)));
        var template = new TargetSourcesTemplate(targetName, sourceNames);
        string firstFile = null;
        // Both the file names and contents are templated, and the first file created is remembered
        // so it can be opened when OpenFirstFile is set.
        foreach (var file in sources.EnsureNotNull().Concat(extraFiles.EnsureNotNull()))
        {
            string fileName = template.ApplyTemplate(file.FileName);
            string created = _Project.CreateFile(directory, fileName, template.ApplyTemplate(file.Contents), false, true);
            if (firstFile == null)
                firstFile = created;
        }

        // The statement is appended after an empty line, and all CMake files are invalidated so
        // the new target is picked up.
        _Project.CMakeFiles.OpenFile(listsFile.ToFileName(), false).AppendLines(new[] { "", template.ApplyTemplate(statementTemplate) });
        _Project.CMakeFiles.Invalidate(null);
        if (firstFile != null && (flags & TargetCreationFlags.OpenFirstFile) != 0)
            _Project.CMakeFiles.ShowFile(new CMakeFileName(firstFile), true);
    }

    /// <summary>
    /// Removes a target's primary declaration, the statements its definition lists as related, and
    /// every token naming it in other targets' reference lists. The primary declaration must be
    /// exactly one "target.decl" statement. Unless confirmation is skipped the user sees the counts
    /// first; declining throws OperationCanceledException before anything is removed.
    /// </summary>
    public void RemoveTarget(ModelTypes.LibraryEntry mdl, bool askConfirmation = true)
    {
        EditableTarget targetDefinition = GetOrCreateEditState(ref mdl, TargetEditingOperations.TargetRename);
        PropertyList properties = targetDefinition.Properties;
        var target_name = properties.GetProperty("target.name", false) as PropertyTypes.StringProperty;
        if (target_name == null)
            throw new Exception("Failed to locate the name declaration for " + mdl.TargetPropertySheet?.name);

        var import_targets = (properties.GetProperty("target.decl", false) as StatementList.Property)?.Statements;
        if (import_targets == null || import_targets.Items?.Length != 1)
            throw new Exception("Unable to uniquely identify the primary statement belonging to " + mdl.TargetPropertySheet?.name);

        var oldName = target_name.Value;

        using (properties.BeginUpdate())
        {
            var statementsToRemove = new HashSet<StatementReference>();
            var incomingReferencesToRemove = new List<KeyValuePair<PropertyTypes.ListProperty, PropertyTypes.PropertyToken>>();
            var relatedStatements = targetDefinition.Definitions?.Settings.RelatedStatements ?? new StatementDescriptors.Entry[0];
            foreach (var descriptor in relatedStatements)
            {
                // A failing related-statement descriptor is logged and skipped so the remaining
                // statements are still collected.
                try
                {
                    var list = targetDefinition.Statements.FindStatements(descriptor, _FileGenerators, targetDefinition.Info, null) as StatementList;
                    if (list != null)
                    {
                        foreach (var d in list.Items)
                            statementsToRemove.Add(d);
                    }
                }
                catch (Exception ex)
                {
                    LoggingHub.Default.LogException(ex, "failed to update target references");
                }
            }

            // Each other target's reference lists are scanned for the old name; loading another
            // target's edit state can throw, so failures are logged per target and the scan
            // continues.
            foreach (var tg in _Project.TargetNodes.Select(n => n.Model).Where(t => t != mdl))
            {
                try
                {
                    foreach (var lm in GetTargetReferenceProperties(tg).Properties.EnsureNotNull())
                    {
                        // Matches are only collected here; they are removed after the
                        // confirmation, so cancelling leaves every list untouched.
                        foreach (var cg in lm.Tokens.ToArray())
                        {
                            if (cg.Value == oldName)
                                incomingReferencesToRemove.Add(new KeyValuePair<PropertyTypes.ListProperty, PropertyTypes.PropertyToken>(lm, cg));
                        }
                    }
                }
                catch (Exception ex)
                {
                    LoggingHub.Default.LogException(ex, "failed to update target references for " + tg.TargetPropertySheet?.name);
                }
            }

            // The statement count adds one for the primary declaration, which is not part of
            // statementsToRemove.
            if (askConfirmation && !Dialogs2.AskYesNo(string.Format("{0} will be removed from project.\n{1} statements related to this target and {2} references from other targets will be removed.\nContinue?", oldName, statementsToRemove.Count + 1, incomingReferencesToRemove.Count)))
                throw new OperationCanceledException();

            // Marking the target as queued makes any later GetOrCreateEditState call for it throw
            // until the project is saved.
            targetDefinition.IsQueuedForDeletion = true;

            import_targets.Items[0].Remove();
            foreach (var kg in statementsToRemove)
                kg.Remove();
            foreach (var ul in incomingReferencesToRemove)
                ul.Key.RemoveToken(ul.Value);
        }

        _Project.CMakeFiles.Invalidate(null);
    }

    /// <summary>
    /// Collects the target's list properties named by the definition's ReferenceProperties setting.
    /// When the definition has no such setting or the target has no property list, a default value
    /// is returned; names that do not resolve to a list property are skipped.
    /// </summary>
    public TargetReferenceProperties GetTargetReferenceProperties(ModelTypes.LibraryEntry mdl)
    {
        var etgt = GetOrCreateEditState(ref mdl, TargetEditingOperations.ReferenceEdit);
        string[] propertyNames = etgt.Definitions?.Settings.ReferenceProperties;
        if (propertyNames == null || etgt.Properties == null)
            return default(TargetReferenceProperties);

        var props = new List<PropertyTypes.ListProperty>();
        foreach (var name in etgt.Definitions.Settings.ReferenceProperties)
        {
            var prop = etgt.Properties.GetProperty(name, false) as PropertyTypes.ListProperty;
            if (prop != null)
                props.Add(prop);
        }

        return new TargetReferenceProperties { Target = mdl, Properties = props.ToArray() };
    }

    /// <summary>
    /// Renames a target by rewriting the name argument of its related statements, every reference
    /// to the old name in other targets' reference lists, and finally its own "target.name". The
    /// rename is remembered in _PendingRename so UpdateTargetRenames can match the reloaded target
    /// to the old model.
    /// </summary>
    public void RenameTarget(ModelTypes.LibraryEntry mdl, string newName)
    {
        EditableTarget targetDefinition = GetOrCreateEditState(ref mdl, TargetEditingOperations.TargetRename);
        PropertyList properties = targetDefinition.Properties;
        var target_name = properties.GetProperty("target.name", false) as PropertyTypes.StringProperty;
        if (target_name == null)
            throw new Exception("Failed to locate the name declaration for " + mdl.TargetPropertySheet?.name);

        var oldName = target_name.Value;

        using (properties.BeginUpdate())
        {
            var relatedStatements = targetDefinition.Definitions?.Settings.RelatedStatements ?? new StatementDescriptors.Entry[0];
            foreach (var descriptor in relatedStatements)
            {
                try
                {
                    var list = targetDefinition.Statements.FindStatements(descriptor, _FileGenerators, targetDefinition.Info, null) as StatementList;
                    if (list != null)
                    {
                        foreach (var statement in list.Items)
                        {
                            // Only statements whose name argument still equals the old name are
                            // changed, so statements that use another name are left alone.
                            var nameArgument = statement.GetNameArgument();
                            if (nameArgument?.Value == oldName)
                                nameArgument.Value = newName;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LoggingHub.Default.LogException(ex, "failed to update target references");
                }
            }

            foreach (var tg in _Project.TargetNodes.Select(n => n.Model).Where(t => t != mdl))
            {
                try
                {
                    foreach (var lm in GetTargetReferenceProperties(tg).Properties.EnsureNotNull())
                    {
                        foreach (var cg in lm.Tokens)
                        {
                            if (cg.Value == oldName)
                                cg.Value = newName;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LoggingHub.Default.LogException(ex, "failed to update target references for " + tg.TargetPropertySheet?.name);
                }
            }
        }

        target_name.Value = newName;
        // The key comes from the target's source definition, which stays the same after a reload
        // even though the name, and possibly the UniqueID, change.
        _PendingRename = new PendingRename { Key = new ModelTypes.SourceKey(targetDefinition.Info.Source.Key), NewName = newName, Target = mdl };
        _Project.CMakeFiles.Invalidate(null);
    }

    /// <summary>
    /// Prefers the "target.name" property value and falls back to the name in the target's property
    /// sheet.
    /// </summary>
    public string GetTargetName(ModelTypes.LibraryEntry mdl)
    {
        return (GetOrCreateEditState(ref mdl, TargetEditingOperations.NameQuery).Properties?.GetProperty("target.name", true) as PropertyTypes.StringProperty)?.Value ?? mdl.TargetPropertySheet.name;
    }

    /// <summary>
    /// Shows a dialog for choosing which other targets this target references and applies the
    /// result. Entries are built by name in three passes: every other target (editable,
    /// unselected), resolved dependencies (selected, not editable), and then tokens in the
    /// reference properties, which overwrite earlier entries and take the target info from them.
    /// Unticked tokens are cleared and newly ticked targets are appended to the first reference
    /// property.
    /// </summary>
    public void EditTargetReferences(ModelTypes.LibraryEntry mdl)
    {
        var references = new Dictionary<string, EditableTargetReference>();
        foreach (var other in _Project.TargetNodes.Select(n => n.Model))
        {
            if (other != mdl)
                references[other.TargetPropertySheet.name] = new EditableTargetReference(other) { IsEditable = true };
        }

        foreach (var dependency in (mdl.ResolvedReferences?.Entries).EnsureNotNull())
        {
            if (dependency.Target != null)
                references[dependency.Target.TargetPropertySheet.name] = new EditableTargetReference(dependency.Target) { IsSelected = true, IsEditable = false };
        }

        EditableTarget etgt = GetOrCreateEditState(ref mdl, TargetEditingOperations.ReferenceEdit);
        // The state comes from the cache entry that GetOrCreateEditState has just ensured; it is
        // null off the GUI thread, which makes this throw.
        EditableTargetState state = GetEditState(mdl) ?? throw new Exception("Could not get editable settings object for target");
        TargetReferenceProperties referenceProperties = GetTargetReferenceProperties(mdl);
        if (referenceProperties.Properties.IsNullOrEmpty())
            throw new Exception(mdl.TargetPropertySheet?.name + " does not define a list of properties containing references to other targets");

        foreach (var prop in referenceProperties.Properties)
        {
            foreach (var tok in prop.Tokens)
                references[tok.Value] = new EditableTargetReference(prop, tok, references.GetOrDefault(tok.Value));
        }

        // Executables are hidden from the list; entries with a null TargetType, such as tokens
        // naming unknown targets, remain visible.
        var items = references.Values.Where(r => r.TargetType != "EXECUTABLE" && r.Name != "").OrderBy(r => r.Name).ToArray();

        if (CommandRunner.ShowModal(new ManageReferencesWindow { DataContext = items }) == true)
        {
            using (etgt.Properties.BeginUpdate())
            {
                foreach (var reference in items)
                {
                    // A listed reference that was unticked is cleared by setting its token to
                    // null, and the state records the removed reference key so the change survives
                    // until a reload.
                    if (reference.Token != null && !reference.IsSelected)
                    {
                        if (reference.Target != null)
                            state.RemovedReferences.Add(reference.Target.ReferenceKey);
                        state.References.Remove(reference.Name);
                        reference.Token.Value = null;
                    }
                    else if (reference.Token == null && reference.Target != null && reference.IsSelected)
                    {
                        // New references always go into the first reference property; the state's
                        // References entry lets the project show the reference before the reload.
                        referenceProperties.Properties[0].Insert(null, PropertyOperations.Append, reference.Name);
                        state.References[reference.Name] = new ModelTypes.TargetReference { NameOnDisk = reference.Target.TargetPropertySheet.nameOnDisk, Target = reference.Target, Owner = mdl };
                    }
                }
            }
            _Project.ScheduleReload(false);
        }
    }

    public bool IsCacheEmpty
    {
        get { return _EditableTargets.Count == 0; }
    }

    protected virtual void ClearCache()
    {
        _EditableTargets.Clear();
    }

    /// <summary>
    /// The cache is cleared only if BeginRefresh actually entered refreshing, which happens only
    /// when the cache was not empty.
    /// </summary>
    public void EndRefresh()
    {
        if (IsRefreshing)
        {
            IsRefreshing = false;
            ClearCache();
        }
    }

    /// <summary>
    /// Applies edits made before a reload to a freshly loaded model. It resolves the model's
    /// targets against the target definitions, then, if a cache or pending rename exists, finds the
    /// reloaded counterpart of a renamed target and replaces renamed source files and drops deleted
    /// ones in each target with a cached state. directoryRenames is always set to null here.
    /// </summary>
    public virtual ItemRenamer UpdateTargetRenames(ModelTypes model, out DirectoryRenames directoryRenames)
    {
        directoryRenames = null;
        ItemRenamer renamer = null;
        LoadTargetDefinitions(model);
        if (!IsCacheEmpty || _PendingRename != null)
        {
            foreach (var target in model.Targets)
            {
                if (_PendingRename != null)
                {
                    var resolved = target.ResolvedState;
                    if (resolved != null)
                    {
                        var key = new ModelTypes.SourceKey(resolved.Source.Key);
                        // The renamed target is recognised by an equal source key but a different
                        // UniqueID, meaning it appears as a new entry in the reloaded model.
                        if (key.Equals(_PendingRename.Key) && _PendingRename.Target.UniqueID != target.UniqueID)
                            renamer = new ItemRenamer { Old = _PendingRename.Target, New = target };
                    }
                }

                // Targets without a cached state (or calls off the GUI thread) have no recorded
                // source renames, so their files are left as loaded.
                var state = GetEditState(target);
                if (state != null)
                {
                    foreach (var entry in target.CodeModel.Files.EnsureNotNull())
                    {
                        if (entry.File != null)
                        {
                            var rename = state.SourceRenames.GetOrDefault(entry.File.RelativePath);
                            if (rename != null && rename.NewPath != null)
                                entry.File = entry.File.Root.CreateItem(rename.NewPath);
                        }
                    }

                    if (target.SourceFiles != null && state.SourceRenames.Count > 0)
                    {
                        var files = new List<SourceFileItem2>();
                        foreach (var file in target.SourceFiles)
                        {
                            // A file with a rename entry is replaced by its new path, or omitted
                            // when NewPath is null (deleted); files without an entry are kept
                            // unchanged.
                            if (state.SourceRenames.TryGetValue(file.RelativePath, out var rename))
                            {
                                if (rename != null && rename.NewPath != null)
                                    files.Add(new SourceFileItem2(file.Root, rename.NewPath));
                            }
                            else
                                files.Add(file);
                        }
                        target.SourceFiles = files.ToArray();
                    }
                }
            }
        }
        return renamer;
    }

    /// <summary>
    /// Keeps _TargetDefinitions current and resolves the model's targets against it. The
    /// definitions are rebuilt when none exist or the custom definition directory setting has
    /// changed, layering an existing custom directory (relative to the project file's folder) over
    /// the base set; otherwise a stale set is reloaded in place.
    /// </summary>
    private void LoadTargetDefinitions(ModelTypes model)
    {
        if (_TargetDefinitions == null || _DefinitionDirectory != _Project.ProjectModeSettings.CustomTargetDefinitionDirectory)
        {
            // The directory is recorded before loading, so a failed load falls back to the base
            // definitions and is not retried until the setting changes.
            _DefinitionDirectory = _Project.ProjectModeSettings.CustomTargetDefinitionDirectory;
            TargetDefinitions defFile = GetTargetDefinitions();
            try
            {
                if (!string.IsNullOrEmpty(_Project.ProjectModeSettings.CustomTargetDefinitionDirectory))
                {
                    var path = Path.Combine(Path.GetDirectoryName(_Project.ProjectFile), _Project.MapPath(_Project.ProjectModeSettings.CustomTargetDefinitionDirectory));
                    if (Directory.Exists(path))
                        defFile = new TargetDefinitions(path, defFile);
                }
            }
            catch (Exception ex)
            {
                LoggingHub.Default.LogException(ex, "failed to load target defnitions");
            }
            _TargetDefinitions = defFile;
        }
        else if (_TargetDefinitions?.IsUpToDate() == false)
            _TargetDefinitions.Reload();

        BuildResolver.ResolveTargets(model, _TargetDefinitions);
    }

    public FileGenerator GetCMakeFile(string path)
    {
        return _FileGenerators.Get(path);
    }

    /// <summary>
    /// Builds the TargetInfo used to create property lists. The source definition is the resolved
    /// one when valid, otherwise the first of the target's SourceDefinitions. The name is the
    /// definition's FixedName or the sheet name, replaced by the first capture group of NameRegex
    /// when it matches; for example a regex "^lib(.*)$" on "libfoo" gives "foo".
    /// </summary>
    private TargetInfo CreateTargetInfo(ModelTypes.LibraryEntry mdl, out TargetDefinitionSet definitions)
    {
        var resolved = mdl.ResolvedState;
        string dir = GetTargetDirectory(mdl);
        definitions = resolved?.Definitions;

        SourceDefinition source;
        if (mdl.SourceDefinitions == null)
            source = default(SourceDefinition);
        else
            source = mdl.SourceDefinitions.FirstOrDefault().GetDefinition();

        if (resolved != null && resolved.Source.IsValid)
            source = resolved.Source;

        string name = definitions?.Settings.FixedName ?? mdl.TargetPropertySheet.name;
        Match match = definitions?.Settings.NameRegex?.Match(mdl.TargetPropertySheet.name ?? "");
        if (match != null && match.Success)
            name = match.Groups[1].Value;

        SourceDefinition[] dependencies = resolved?.Dependencies?.ArraySelect(d => d.Source);
        return new TargetInfo(name, mdl.SourceDefinitions, source, dependencies, _Project.RemoteHost, dir);
    }

    /// <summary>
    /// Creates the editable property list for a target: type tags select the statement descriptors
    /// and property descriptors, which together with the TargetInfo and the shared file generators
    /// produce a PropertyList. Each missing step throws with the target name. The results are
    /// stored on the EditableTarget only after every step has succeeded, so a failure leaves
    /// Properties unchanged and the next GetOrCreateEditState call tries again.
    /// </summary>
    private void LoadProperties(EditableTarget etgt)
    {
        var mdl = etgt.Target;
        TargetInfo info = CreateTargetInfo(mdl, out var definitions);
        if (definitions == null)
            throw new Exception("Failed to locate target type definition for " + mdl.TargetPropertySheet?.name);

        HashSet<string> tags = GetTargetTypeFlags(mdl);
        var statements = definitions.GetStatementDescriptors(tags, true);
        if (statements == null)
            throw new Exception("Failed to load statement descriptors for " + mdl.TargetPropertySheet?.name);

        PropertyDescriptorSet propertyDescriptors = definitions.GetPropertyDescriptors(tags, null);
        if (propertyDescriptors == null)
            throw new Exception("Failed to load property descriptors for " + mdl.TargetPropertySheet?.name);

        PropertyList list = propertyDescriptors.CreatePropertyList<CMakeStatementType, CMakeStatementInstance>(info, _FileGenerators, null, statements, PropertyListMode.Editable);
        if (list == null)
            throw new Exception("Failed to instantiate structured properties for " + mdl.TargetPropertySheet?.name);

        LoggingHub.Default.LogMessage("Created property list for " + mdl.TargetPropertySheet?.name + " using " + statements.Sources.FirstOrDefault().FileName + " and " + propertyDescriptors.Sources.FirstOrDefault().FileName);
        ProjectSettingsBase<ModelTypes.LibraryEntry, BuildResolver.TargetState>.SetupValueChangeHandlers(list.Values.EnsureNotNull().Concat(statements.Definitions));

        etgt.Definitions = definitions;
        etgt.Properties = list;
        etgt.Info = info;
        etgt.Statements = statements;
    }

    /// <summary>
    /// Maps the target's type to a matching tag; any other type adds none, and "GCC" is always
    /// added, so a static library yields {STATIC_LIBRARY, GCC}.
    /// </summary>
    protected virtual HashSet<string> GetTargetTypeFlags(ModelTypes.LibraryEntry mdl)
    {
        var flags = new HashSet<string>();
        switch (mdl.TargetPropertySheet?.type)
        {
            case "EXECUTABLE":
                flags.Add("EXECUTABLE");
                break;
            case "STATIC_LIBRARY":
                flags.Add("STATIC_LIBRARY");
                break;
            case "SHARED_LIBRARY":
                flags.Add("SHARED_LIBRARY");
                break;
        }
        flags.Add("GCC");
        return flags;
    }

    public void OnTargetUpdated(ModelTypes.LibraryEntry mdl)
    {
    }

    /// <summary>
    /// Disposes the file generators shared by all property lists created by this manager.
    /// </summary>
    public void Dispose()
    {
        _FileGenerators.Dispose();
    }

    /// <summary>
    /// Returns the target's cached property list when no file is given. For a single file it builds
    /// a new, uncached list using the target's tags plus SINGLE_FILE, but only if the definition
    /// provides a SingleFileTemplate; otherwise it returns null.
    /// </summary>
    protected override PropertyList GetFilePropertyList(ISelectedDescriptor<ModelTypes.LibraryEntry> selection, SourceFileItem2 file)
    {
        var mdl = selection.Target;
        var etgt = GetOrCreateEditState(ref mdl, TargetEditingOperations.CommandsGenerationContexts);
        if (etgt == null)
            return null;

        if (file != null)
        {
            if (etgt.Definitions?.Settings.SingleFileTemplate == null)
                return null;

            var definitions = etgt.Definitions;
            HashSet<string> tags = GetTargetTypeFlags(mdl);
            tags.Add("SINGLE_FILE");
            var statements = definitions.GetStatementDescriptors(tags, true);
            if (statements == null)
                throw new Exception("Failed to load statement descriptors for " + file.ToString());

            PropertyDescriptorSet propertyDescriptors = definitions.GetPropertyDescriptors(tags, file);
            if (propertyDescriptors == null)
                throw new Exception("Failed to load property descriptors for " + file.ToString());

            PropertyList list = propertyDescriptors.CreatePropertyList<CMakeStatementType, CMakeStatementInstance>(etgt.Info, _FileGenerators, file, statements, PropertyListMode.Editable);
            if (list == null)
                throw new Exception("Failed to instantiate structured properties for " + file.ToString());

            return list;
        }

        return etgt.Properties;
    }

    /// <summary>
    /// Unlike the other accessors this does not create an edit state: it only runs PrepareTarget
    /// and reads descriptors from the resolved state, returning null when there is no target or no
    /// resolved definitions.
    /// </summary>
    protected override PropertyDescriptorSet GetFilePropertyDescriptors(ISelectedDescriptor<ModelTypes.LibraryEntry> selection, SourceFileItem2 file, out BuildResolver.TargetState state)
    {
        var mdl = selection.Target;
        if (mdl == null)
        {
            state = null;
            return null;
        }

        PrepareTarget(ref mdl, TargetEditingOperations.FilePropertyQuery);
        state = mdl.ResolvedState;
        HashSet<string> tags = GetTargetTypeFlags(mdl);
        return state?.Definitions?.GetPropertyDescriptors(tags, file);
    }

    /// <summary>
    /// Adds linker objects, directories and libraries to the matching list properties in one update
    /// batch and invalidates all CMake files afterwards. Library names are added without sysroot
    /// mapping.
    /// </summary>
    public void SetLinkerInputs(ModelTypes.LibraryEntry mdl, LinkerSettings settings)
    {
        PropertyList properties = GetOrCreateEditState(ref mdl, TargetEditingOperations.CommandsGenerationContexts).Properties;
        using (properties.BeginUpdate())
        {
            AppendListValues(properties, "ld.inputs", settings.Inputs.Objects, true);
            AppendListValues(properties, "ld.dirs", settings.Inputs.Directories, true);
            AppendListValues(properties, "ld.libs", settings.Inputs.Libraries, false);
        }
        _Project.CMakeFiles.Invalidate(h => true);
    }

    /// <summary>
    /// Replaces the list with its existing token values followed by the new ones. Null or empty
    /// input returns before the property is looked up, so a missing property only fails when there
    /// is something to add; "=/usr/lib" is stored as "${CMAKE_SYSROOT}/usr/lib" when mapping is on.
    /// </summary>
    private static void AppendListValues(PropertyList properties, string propertyName, string[] values, bool mapSysroot)
    {
        if (values.IsNullOrEmpty())
            return;

        var list = properties.GetProperty(propertyName, false) as PropertyTypes.ListProperty ?? throw new Exception("The selected target does not provide a property called '" + propertyName + "'");
        List<string> newValues = list.Tokens.Select(t => t.Value).ToList();
        foreach (var v in values)
        {
            string value = v;
            if (mapSysroot && value.StartsWith("=/"))
                value = "${CMAKE_SYSROOT}" + value.Substring(1);
            newValues.Add(value);
        }
        list.SetValues(newValues.ToArray());
    }

    public partial class RenameEntry
    {
    }

    public partial class StatementEditor
    {
        /// <summary>
        /// The parsed statement being edited; Reparse replaces it with a fresh parse of the text at
        /// the location.
        /// </summary>
        public CMakeStatement.Invocation Statement { get; private set; }

        /// <summary>
        /// Parsing happens in the constructor, so a location that does not hold a parseable
        /// statement fails here.
        /// </summary>
        public StatementEditor(StatementLocation location, StatementOwner owner)
        {
            _Owner = owner;
            _Location = location;
            Reparse();
        }

        /// <summary>
        /// Positions beyond the child count append (the default int.MaxValue always does), and
        /// negative positions are clamped to 0: with 3 children, position 5 appends and -2 inserts
        /// at the front.
        /// </summary>
        public CMakeStatement.Argument AddArgument(string text, int position = int.MaxValue)
        {
            var argument = new CMakeStatement.Argument(text, true);
            if (position > Statement.Children.Count)
                Statement.Children.Add(argument);
            else
                Statement.Children.Insert(Math.Max(0, position), argument);
            return argument;
        }

        public IEnumerable<CMakeStatement> Children
        {
            get { return Statement.Children; }
        }

        /// <summary>
        /// Returns how many children with exactly this text were removed, 0 if none.
        /// </summary>
        public int RemoveArgument(string text)
        {
            return Statement.Children.RemoveAll(c => c.Text == text);
        }

        /// <summary>
        /// Rewrites the statement text at its location with the layout captured by the first
        /// Reparse; it throws once MarkDeleted has been called.
        /// </summary>
        public void Commit()
        {
            if (_IsDeleted)
                throw new Exception("The CMake statement has been deleted");

            var formatter = new CMakeStatement.Formatter(_Formatting);
            Statement.WriteTo(formatter);
            _Location.Replace(formatter.GetText());
        }

        /// <summary>
        /// Marks the editor deleted so later Commit calls throw, and deletes the statement text at
        /// its location.
        /// </summary>
        public void MarkDeleted()
        {
            _IsDeleted = true;
            _Location.Delete(true);
        }

        /// <summary>
        /// Reads the lines at the location and parses the first statement starting at its line. The
        /// layout is measured only on the first successful parse, so later reparses keep the
        /// original formatting. A statement with a single token gets default formatting; otherwise
        /// FirstLineArguments counts children on the opening line and ArgumentsPerLine is the
        /// largest count of visible children on any other line: a b on the first line, c d e on the
        /// next and f after that give 2 and 3.
        /// </summary>
        public void Reparse()
        {
            string[] lines = _Location.ReadLines();
            var parsed = StatementParser.Parse(_Location.FileName, lines, _Location.Line).GetStatement(0);
            Statement = parsed ?? throw new Exception(string.Format("Failed to reparse statement at {0}:{1}", _Location.FileName, _Location.Line));
            if (_Formatting == null)
            {
                // Measuring failures are swallowed; if one happens before _Formatting is assigned
                // it stays null and the next Reparse measures again.
                try
                {
                    if (Statement.Start.Token == Statement.End.Token)
                        _Formatting = new CMakeStatement.Formatting();
                    else
                    {
                        // Hidden children are left out of the per-line groups, so they do not
                        // count towards ArgumentsPerLine.
                        var lineGroups = Statement.Children.Where(c => !c.IsHidden).GroupBy(c => c.Start.Line);
                        _Formatting = new CMakeStatement.Formatting
                        {
                            FirstLineArguments = Statement.Children.Where(c => c.Start.Line == Statement.Start.Line).Count(),
                            Indent = IndentHelper.Measure(Statement.Start.Token.Source.Parts[1].Whitespace)
                        };
                        var otherLines = lineGroups.Where(g => g.Key != Statement.Start.Line).ToArray();
                        if (otherLines.Length != 0)
                            _Formatting.ArgumentsPerLine = otherLines.Max(g => g.Count());
                    }
                }
                catch
                {
                }
            }
        }
    }

    public partial class EditableTargetState
    {
        /// <summary>
        /// All collections start empty rather than null, so callers can add to them without checks.
        /// </summary>
        public EditableTargetState()
        {
            ExistingSources = new List<string>();
            SourceRenames = new Dictionary<string, RenameEntry>();
            RenamedSources = new HashSet<string>();
            RemovedReferences = new HashSet<string>();
            References = new Dictionary<string, ModelTypes.TargetReference>();
        }
    }

    protected partial class EditableTarget : EditableTargetState
    {
        /// <summary>
        /// The target directory and host are fixed when the state is created; the property list is
        /// filled later by LoadProperties.
        /// </summary>
        public EditableTarget(ModelTypes.LibraryEntry mdl, string targetDirectory, RemoteHostSettings host)
        {
            TargetDirectory = targetDirectory;
            Host = host;
            Target = mdl;
        }
    }

    /// <summary>
    /// Thrown by GetOrCreateEditState for targets queued for deletion or with an unsaved rename.
    /// </summary>
    public class TargetModificationException : Exception
    {
        /// <summary>
        /// The message is followed by a space. For example
        /// "...deletion." becomes "...deletion. Please save your project first."
        /// </summary>
        public TargetModificationException(string s) : base(s + " Please save your project first.")
        {
        }
    }

    private partial class SourceNameSelectors
    {
        /// <summary>
        /// Indexes the target's existing files by full path and builds a directory map: for each
        /// file whose name appears exactly once in the source list, a listed directory that differs
        /// from the file's actual relative directory is mapped, for example actual "src" to listed
        /// "source". Any failure is swallowed, leaving whatever was collected so far.
        /// </summary>
        public SourceNameSelectors(ModelTypes.LibraryEntry mdl, PropertyTypes.ListProperty sources)
        {
            _FullPaths = new HashSet<string>();
            _DirectoryMap = new Dictionary<string, string>();
            _SourcesByName = sources.Tokens.Select(t => t.Value).WhereNotNull().ToLookup(t => PathHelper.GetFileName(t));
            _Target = mdl;

            try
            {
                foreach (var file in mdl.AllFiles)
                {
                    _FullPaths.Add(file.FullPath);
                    // File names listed more than once, or not at all, are ambiguous and add no
                    // mapping.
                    var matches = _SourcesByName[file.FileName].ToArray();
                    if (matches.Length == 1)
                    {
                        var actualDir = PathHelper.GetDirectoryName(file.RelativePath.Replace('\\', '/'));
                        var listedDir = PathHelper.GetDirectoryName(matches[0].Replace('\\', '/'));
                        if (actualDir != listedDir)
                            _DirectoryMap[actualDir] = listedDir;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Checks whether the path, taken relative to the target's source directory, is already one
        /// of the target's files.
        /// </summary>
        public bool ContainsSource(string path)
        {
            return _FullPaths.Contains(PathHelper.NormalizePath(_Target.SourceDirectory + "/" + path));
        }

        /// <summary>
        /// Tries the file's directory and then each ancestor down to the empty directory; the first
        /// one present in the map gives the rewritten path. With an empty map or no hit the path is
        /// returned unchanged.
        /// </summary>
        public string MapSourcePath(SourcePath file)
        {
            if (_DirectoryMap.Count != 0)
            {
                SourcePath path = file;

                while (true)
                {
                    if (_DirectoryMap.TryGetValue(path.Directory ?? "", out var val))
                        return val + "/" + path.FileName;

                    if (path.Directory.IsNullOrEmpty())
                        break;

                    path = path.GetParent();
                }
            }

            return file.ToString();
        }
    }

    private partial class TargetSourcesTemplate
    {
        public TargetSourcesTemplate(string targetName, string sources)
        {
            _TargetName = targetName;
            _Sources = sources;
        }

        /// <summary>
        /// Null text returns null; otherwise the target-name placeholder and $$TARGETSOURCES$$ are
        /// replaced with the values given to the constructor.
        /// </summary>
        public string ApplyTemplate(string text)
        {
            return text?.Replace(TargetNamePlaceholder, _TargetName)?.Replace("$$TARGETSOURCES$$", _Sources);
        }
    }

    public partial class EditableTargetReference : INotifyPropertyChanged
    {
        /// <summary>
        /// Entry for a known target; the on-disk name, when present, is shown in parentheses as a
        /// hint.
        /// </summary>
        public EditableTargetReference(ModelTypes.LibraryEntry target)
        {
            Name = target.TargetPropertySheet.name;
            Target = target;
            TargetType = target.TargetPropertySheet.type;
            if (target.TargetPropertySheet.nameOnDisk != null)
                PathHint = "(" + target.TargetPropertySheet.nameOnDisk + ")";
        }

        /// <summary>
        /// Entry for a token already present in a reference list, so it starts selected; type, hint
        /// and target come from the entry previously built for the same name, and stay null when
        /// there was none.
        /// </summary>
        public EditableTargetReference(PropertyTypes.ListProperty prop, PropertyTypes.PropertyToken tok, EditableTargetReference linkedReference)
        {
            IsEditable = true;
            IsSelected = true;
            Name = tok.Value;
            Property = prop;
            Token = tok;
            TargetType = linkedReference?.TargetType;
            PathHint = linkedReference?.PathHint;
            Target = linkedReference?.Target;
        }

        public bool IsSelected
        {
            get
            {
                return _IsSelected;
            }

            // PropertyChanged is raised on every assignment, even when the value does not change.
            set
            {
                _IsSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public override string ToString()
        {
            return Name;
        }
    }

    private partial class PendingRename
    {
    }

    public partial class ItemRenamer
    {
        /// <summary>
        /// Walks the folders recursively and replaces the first occurrence of the old target's key
        /// in each folder's contents with the new target's key, returning true if any folder at any
        /// depth was changed.
        /// </summary>
        public bool RenameInFolders(IEnumerable<VirtualProjectItemFolder> folders)
        {
            bool res = false;

            foreach (var f in folders)
            {
                int i = f.Contents.IndexOf(Old.VirtualFolderKey);
                if (i != -1)
                {
                    f.Contents[i] = New.VirtualFolderKey;
                    res = true;
                }

                res |= RenameInFolders(f.Subfolders);
            }
            return res;
        }
    }
}

/*
 * Edits an ESP-IDF project's component layout by rewriting make variables. Creating or picking a
 * component may append its folder to SRCDIRS in the primary Makefile, and removing one takes it
 * out of SRCDIRS. Deleting, renaming or adding source files adjusts COMPONENT_SRCDIRS in the
 * component's component.mk. All makefile edits go through one EditableFileCache, so later calls on
 * the same file work on the same loaded copy. After a structural change the handler asks the
 * project to update its settings or reload its code model. Folders added since the last cache
 * reset wait in m_KnownProjectItems until ProcessItems copies them onto the ESP-IDF groups.
 */
using GardaTec.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.CodeModel;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDB.Backend.AdvancedProjectHelpers;
using Dravidor.PropertyEngine;
using AddNewProjectItemWindow = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow;

internal partial class EspIdfComponentHandler : ComponentModelBase
{
    readonly EspIdfProject _Project;

    /// <summary>
    /// The project's makefiles (its Makefile and the components' component.mk files) as the tree
    /// edits them.
    /// </summary>
    readonly EditableFileCache<SourceTokenProvider, SettingNode, BuildEnvironment4> m_Project;

    /// <summary>
    /// The statement rules that put a component's properties into its component.mk.
    /// </summary>
    readonly ComponentEditors m_COI = new ComponentEditors();

    /// <summary>
    /// The folders of the components added since the last load (ProcessItems hands them to the
    /// loaded groups).
    /// </summary>
    readonly List<string> m_KnownProjectItems = new List<string>();

    /// <summary>
    /// The property rules of a component (component.prop), read on first use.
    /// </summary>
    PropertyDescriptorSet m_CompilerOptionsProvider;

    /// <summary>
    /// What the editor keeps with one target until the next query (see ComponentModelBase's
    /// TargetEdits): whether the target's nodes are to be bound again once the project has
    /// loaded, the folders shown under it though none of its sources is there, and its property
    /// session.
    /// </summary>
    class ComponentEdits : CodeModel2.Annotation
    {
        public bool RebindDescriptorsAfterProjectLoad;
        public readonly List<ComponentEntry> ExtraEntries = new List<ComponentEntry>();
        public object StructuredProperties;
    }

    ComponentEdits FindContainer(string targetPath) => GetModelEntry(targetPath).GetOrCreate<ComponentEdits>();

    public EspIdfComponentHandler(EspIdfProject project)
        : base(project)
    {
        _Project = project;
        // The cache builds a SourceTokenProvider for each makefile location it is asked for.
        // LoadMakefile reads through it, and CreateSession hands the same cache to the property
        // session, so both edit the same file objects.
        m_Project = new EditableFileCache<SourceTokenProvider, SettingNode, BuildEnvironment4>(project, (builder, location) => new SourceTokenProvider(builder, location));
    }

    /// <summary>
    /// Adds a component to the main target. With createNew, it makes a folder holding a stub .cpp
    /// and a component.mk through the new-item dialog; otherwise the user picks an existing
    /// component.mk. Throws if the target is not the group's primary target, and
    /// OperationCanceledException if nothing is picked.
    /// </summary>
    public void AddComponent(ElfBuildTarget target, bool createNew)
    {
        var primeMakefile = target.Record?.MakefileDir;
        if (primeMakefile == null)
            throw new Exception("Failed to locate the primary makefile for the current target");

        var espGroup = target.Context as EspIdfGroup ?? throw new Exception("Not an ESP-IDF target group");
        // Only the primary target owns the Makefile edited below. ReferenceEquals compares record
        // instances, so a group with no PrimaryTarget also fails here.
        if (!ReferenceEquals(target.Record, espGroup.PrimaryTarget?.Source))
            throw new Exception("Can only add new components to the main target");
        var makefile = LoadMakefile(_Project.GetBrowseSettings(primeMakefile.Combine("Makefile").FullPath));
        // EXTRA_COMPONENT_DIRS lists folders the build already searches. It decides both the
        // dialog's default location and whether SRCDIRS has to be extended later.
        var extraDirs = makefile.GetItemValue("EXTRA_COMPONENT_DIRS");
        var extraDirValues = extraDirs.GetValues();
        ComponentEntry b;

        if (createNew)
        {
            // Takes the first EXTRA_COMPONENT_DIRS entry that has no make variable reference and
            // exists on disk, resolved against the Makefile folder. With entries "$(HOME)/x" and
            // "extra", this gives <project>/extra if that folder exists, else
            // <project>/components.
            var defaultExtraDir = extraDirValues.Where(x => !x.Contains("$")).Select(x => _Project.GetBrowseSettings(primeMakefile.Combine(x).FullPath).LocalPath).FirstOrDefault(DirectoryExists) ??
                _Project.GetBrowseSettings(primeMakefile.Combine("components").FullPath).LocalPath;

            var r = AddNewProjectItemWindow.Run(AppHost.GUIService, new[] {new AddNewProjectItemWindow.Item()
                {
                    Name = "ESP-IDF Component",
                    Type = AddNewProjectItemWindow.ItemType.StaticLibrary,
                    FileNameBase ="Component"} }, defaultExtraDir,
                new ServiceProvider<EspIdfProject>(_Project), null);

            var fullDirName = Path.Combine(r.Location, r.FinalName);
            Directory.CreateDirectory(fullDirName);
            var fn = Path.Combine(fullDirName, "component.mk");
            // Refuses to overwrite an existing component.mk.
            if (File.Exists(fn))
                throw new Exception(fn + " already exists");
            var cpp = Path.Combine(fullDirName, r.FinalName + ".cpp");
            File.WriteAllText(cpp, "//TODO: add code for your component here");
            _Project.QueryBuilder.Append(new FileLocation(cpp), true);
            File.WriteAllText(fn, "#Created by VisualGDB. Right-click on the component in Solution Explorer to edit properties using convenient GUI.\n\n");
            // The entry is created relative to the primary Makefile folder, so both branches leave
            // b pointing at a component.mk.
            b = primeMakefile.CreateEntry(MakeRelativePath(_Project.GetBrowseSettings(primeMakefile.Path).LocalPath, fn));
        }
        else
        {
            var x = _Project.BrowseForFiles(_Project.GetBrowseSettings(primeMakefile.Combine("components").FullPath), "ESP-IDF Component Makefiles|component.mk", _Project.GetBrowseSettings(primeMakefile.Path), out string[] allDirs);
            var first = x?.FirstOrDefault();
            if (first == null)
                throw new OperationCanceledException();
            b = first;
        }
        // baseDir is the component folder (the parent of component.mk), and dirName is that
        // folder's parent relative to the project. For <project>/components/foo/component.mk,
        // baseDir is <project>/components/foo and dirName is "components", which the build already
        // scans.
        var baseDir = PathUtil2.ParentDirectory(b.AbsolutePath);
        var dirName = MakeRelativePath(_Project.GetBrowseSettings(primeMakefile.Path).LocalPath, PathUtil2.ParentDirectory(baseDir));
        // Components outside the scanned folders have to be listed explicitly, so their folder is
        // appended to SRCDIRS.
        if (dirName != "components" && !extraDirValues.Contains(dirName))
        {
            var varDef = makefile.FindOrCreateItem("SRCDIRS", Makefile.AssignmentOperator.Append, true, null, InsertPosition.After);
            varDef.Variables = ItemValue.Append(varDef.Variables, new[] { baseDir });
        }
        // Kept in full-path form until ProcessItems passes it to the loaded groups; ResetCaches
        // drops it.
        m_KnownProjectItems.Add(PathUtil2.ToFullPath(baseDir));
        _Project.UpdateProjectSettings(true);
    }

    /// <summary>
    /// Wraps Directory.Exists and treats any exception as "missing", so one unusable candidate path
    /// is skipped instead of aborting the add.
    /// </summary>
    private static bool DirectoryExists(string dir)
    {
        try
        {
            return Directory.Exists(dir);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Detaches a project component from the main target by removing its path from SRCDIRS,
    /// optionally deleting its folder first. Components that lie inside the ESP-IDF checkout are
    /// refused.
    /// </summary>
    public void RemoveComponent(ComponentTarget node, bool deletePhysically)
    {
        if (IsIdfComponent(node))
            throw new Exception("Cannot delete internal ESP-IDF components.");

        var primeMakefile = ((node?.Context as EspIdfGroup)?.PrimaryTarget?.Source as ElfRecord)?.MakefileDir;
        if (primeMakefile == null)
            throw new Exception("Failed to locate the primary makefile for the current target");
        var parsed = LoadMakefile(_Project.GetBrowseSettings(primeMakefile.Combine("Makefile").FullPath));

        // The component's folder as a local path, then the same folder relative to the project
        // folder, which is the form SRCDIRS entries are compared in.
        var targetMakefile = _Project.GetBrowseSettings((node.Node?.Model as ComponentRecord)?.ImportingProject?.Path).LocalPath;
        var relativeTargetMakefile = MakeRelativePath(_Project.GetBrowseSettings(primeMakefile.Path).LocalPath, targetMakefile);
        var extraDirs = parsed.GetItemValue("SRCDIRS");

        // Without physical deletion, removing the SRCDIRS entry is the only change, so the entry
        // must already be listed.
        if (!deletePhysically && !extraDirs.GetValues().Contains(relativeTargetMakefile))
            throw new Exception($"SRCDIRS does not contain {relativeTargetMakefile}. Please try removing the component manually or delete it physically.");

        if (deletePhysically)
            PackageInstaller.CleanupPackageFolder(targetMakefile);

        {
            var varDef = parsed.FindOrCreateItem("SRCDIRS", Makefile.AssignmentOperator.Append, true, null, InsertPosition.After);
            varDef.Variables = ItemValue.Remove(varDef.Variables, relativeTargetMakefile);
        }

        // Marks the removed component's entry so its nodes are rebound after the project update
        // requested next.
        FindContainer(GetProjectItemPath(node)).RebindDescriptorsAfterProjectLoad = true;
        _Project.UpdateProjectSettings(true);
    }

    /// <summary>
    /// A component of the ESP-IDF checkout itself (under the IDF_PATH that the project was built
    /// with) rather than one of the project's.
    /// </summary>
    static bool IsIdfComponent(ComponentTarget node)
    {
        // Returns false when the group has no IdfRoot; otherwise tests whether the component
        // folder lies within that root.
        string idfRoot = (node?.Context as EspIdfGroup)?.IdfRoot?.Path;
        string dir = (node?.Node?.Model as ComponentRecord)?.ImportingProject?.Path;
        return idfRoot != null && new BrowseSettings(dir).IsWithin(new BrowseSettings(idfRoot));
    }

    /// <summary>
    /// Finds the named variable's assignment in a makefile, or creates one with the given operator,
    /// value and position. Callers change the result through its Variables property.
    /// </summary>
    public SettingNode GetMakefileVariable(BrowseSettings makefile, string name, string value = null, Makefile.AssignmentOperator op = Makefile.AssignmentOperator.Append, InsertPosition position = InsertPosition.After)
    {
        return LoadMakefile(makefile).FindOrCreateItem(name, op, true, value, position);
    }

    public SourceTokenProvider LoadMakefile(BrowseSettings makefile)
    {
        return m_Project.GetFile(makefile);
    }

    /// <summary>
    /// Uses the model node path for ELF targets and falls back to the target's own path.
    /// RemoveComponent and CreateSession call FindContainer with this value.
    /// </summary>
    protected override string GetProjectItemPath(BuildTarget2 target)
    {
        return (target as ElfBuildTarget)?.ModelInfo?.Node?.FullPath ?? target?.FullPath;
    }

    /// <summary>
    /// Resolves the model tree node for either kind of target; returns null for any other target
    /// type.
    /// </summary>
    private static CodeModel2.ItemTreeNode FindGroup(BuildTarget2 target)
    {
        return (target as ElfBuildTarget)?.ModelInfo?.Node ?? (target as ComponentTarget)?.Node;
    }

    internal class ComponentInfo
    {
        public CodeModel2.ItemTreeNode Target;
        /// <summary>Component-specific properties file</summary>
        public BrowseSettings PropertiesFile;
        public ComponentRecord Record;
        public string MainDir;
    }

    public ComponentInfo GetComponentInfo(BuildTarget2 node)
    {
        var group = FindGroup(node);
        if (group == null)
            throw new Exception("Failed to locate the component containing " + node?.FullPath);
        return CreateComponentInfo(group);
    }

    /// <summary>
    /// Takes the record, the folder (ImportingProject.Path) and the component.mk in that folder
    /// from a component node. Throws if the node's model is not a ComponentRecord.
    /// </summary>
    public ComponentInfo CreateComponentInfo(CodeModel2.ItemTreeNode node)
    {
        var itemModel = node.Model as ComponentRecord ?? throw new Exception("Could not locate an IDF component record");
        var mainDir = itemModel.ImportingProject.Path;
        var propsFile = _Project.GetBrowseSettings(PathUtil2.Combine(mainDir, "component.mk"));
        return new ComponentInfo() { Target = node, Record = itemModel, MainDir = mainDir, PropertiesFile = propsFile };
    }

    /// <summary>
    /// Deletes a source file from a component. With a physical location, the segment is applied and
    /// the call is marked handled. Otherwise the user confirms the deletion. If the file was the
    /// last source in its folder and component.mk exists, the folder can be dropped from
    /// COMPONENT_SRCDIRS, or kept as an extra entry so it still shows.
    /// </summary>
    protected override void RenameProjectFile(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode context, string physicalLocation, bool deletePhysically, out bool handled)
    {
        if (physicalLocation != null)
        {
            context.ApplySegment(physicalLocation, false);
            handled = true;
            return;
        }

        handled = false;
        var idfContext = GetComponentInfo(context.Owner as BuildTarget2);
        var descriptorDir = PathUtil2.ParentDirectory(context.DisplayName);
        // Collects the component's other sources in the deleted file's folder, compared
        // case-insensitively. Deleting src/a.c while src/b.c remains gives [src/b.c], so no
        // cleanup is offered.
        var orphaningSources = idfContext.Target.GetInputs(CodeModel2.ItemScope.Recursive)
            .Select(x => x.Source.Entry)
            .Where(f => StringComparer.InvariantCultureIgnoreCase.Compare(PathUtil2.ParentDirectory(f.FullPath), descriptorDir) == 0)
            .Select(f => f.FullPath)
            .Except(new[] { context.DisplayName }, StringComparer.InvariantCultureIgnoreCase).ToArray();

        string suggestedPropertiesCleanup = null;
        string relativeDescriptorDir = null;
        string mainDir = idfContext.MainDir;

        if (orphaningSources.Length == 0 && File.Exists(idfContext.PropertiesFile.Path))
        {
            relativeDescriptorDir = MakeRelativePath(_Project.GetBrowseSettings(mainDir).LocalPath, _Project.GetBrowseSettings(descriptorDir).LocalPath);

            // "." is the component folder itself, which is never offered for removal.
            if (relativeDescriptorDir != ".")
                suggestedPropertiesCleanup = "Remove '" + relativeDescriptorDir + "' from source directory list in component.mk";
        }

        // The cleanup text is passed to the dialog along with OK and Cancel, and its
        // CheckBoxIsChecked is read after the file is deleted.
        var d = new AdvancedMessageBox(AppHost.GUIService, $"'{context.DisplayName}' will be deleted permanently.", "VisualGDB", Dravidor.GUI.Portable.Dialogs.CommonMessageBoxImageType.Question, suggestedPropertiesCleanup,
            Dravidor.GUI.Portable.Dialogs.CommonDialogResult.OK,
            Dravidor.GUI.Portable.Dialogs.CommonDialogResult.Cancel);
        AppHost.ShowDialog(d);
        if (!(d.PressedButtonResult is Dravidor.GUI.Portable.Dialogs.CommonDialogResult r && r == Dravidor.GUI.Portable.Dialogs.CommonDialogResult.OK))
            throw new OperationCanceledException();

        // The file is deleted only after OK; a cancel throws before anything changes.
        File.Delete(_Project.GetBrowseSettings(context.DisplayName).LocalPath);
        if (suggestedPropertiesCleanup != null)
        {
            if (d.CheckBoxIsChecked)
            {
                var varDef = GetMakefileVariable(idfContext.PropertiesFile, "COMPONENT_SRCDIRS", null, Makefile.AssignmentOperator.Append, InsertPosition.After);
                varDef.Variables = ItemValue.Remove(varDef.Variables, relativeDescriptorDir);
                return;
            }
            // If the folder stays listed in COMPONENT_SRCDIRS, it is recorded as an extra entry of
            // the target so the now-empty folder is still shown.
            FindContainer(idfContext.Target.FullPath).ExtraEntries.Add(new FolderInfo(mainDir, PathKind.Auto).CreateEntry(relativeDescriptorDir));
        }
    }

    /// <summary>
    /// Builds the relative path from a to b with forward slashes. If GetRelativePath2 returns a
    /// rooted path, that path is converted with ToGdbPath instead.
    /// </summary>
    private string MakeRelativePath(string a, string b)
    {
        var rel = NativePath.GetRelativePath2(a, b, false);
        if (Path.IsPathRooted(rel))
            return _Project.ToGdbPath(rel);
        return rel.Replace('\\', '/');
    }

    /// <summary>
    /// Renames a component's folder on disk, or removes it when the new name is null, and rewrites
    /// the COMPONENT_SRCDIRS entries equal to it or under it. Folders reached through ".." are
    /// refused.
    /// </summary>
    protected override void RenameProjectFolder(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.GroupNode oldDirectoryDescriptor, string oldDirectoryRelative, string newDirectoryDescriptorRelative, ComponentEntry[] items, bool deletePhysically)
    {
        if (oldDirectoryDescriptor.LastSegment == "..")
            throw new Exception("Cannot remove directories outside the project directory. Please remove individual files instead.");

        var idfContext = GetComponentInfo(oldDirectoryDescriptor.Target);
        var varDef = GetMakefileVariable(idfContext.PropertiesFile, "COMPONENT_SRCDIRS", null, Makefile.AssignmentOperator.Append, InsertPosition.After);
        var fullPath = _Project.GetBrowseSettings(oldDirectoryDescriptor.FilePath).LocalPath;
        // UpdateFolder passes the folder's full path and its new name; COMPONENT_SRCDIRS holds
        // paths relative to the component folder.
        oldDirectoryRelative = MakeRelativePath(_Project.GetBrowseSettings(idfContext.MainDir).LocalPath, fullPath);
        if (newDirectoryDescriptorRelative != null)
            newDirectoryDescriptorRelative = PathUtil2.ReplaceFileName(oldDirectoryRelative, PathUtil2.ToFullPath(newDirectoryDescriptorRelative));

        if (newDirectoryDescriptorRelative == null)
            PackageInstaller.CleanupPackageFolder(fullPath);
        else
            Directory.Move(fullPath, PathUtil2.ReplaceFileName(fullPath, PathUtil2.ToFullPath(newDirectoryDescriptorRelative)));

        // Entries equal to the old folder become the new path, and entries under it keep their
        // tail: renaming "src" to "lib" maps "src/x" to "lib/x". On removal both kinds become
        // null. "src2" does not match, because the prefix test includes the slash.
        var s = varDef.Variables.GetValues();
        bool modified = false;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == oldDirectoryRelative)
                s[i] = newDirectoryDescriptorRelative;
            else if (s[i].StartsWith(oldDirectoryRelative + "/"))
                s[i] = newDirectoryDescriptorRelative == null ? null : newDirectoryDescriptorRelative + s[i].Substring(oldDirectoryRelative.Length);
            else
                continue;

            modified = true;
        }

        // The variable is rewritten only when some entry changed.
        if (modified)
            varDef.Variables = ItemValue.FromValues(s);
    }

    /// <summary>
    /// Lets the base class process the results and copies the array if the base returned the same
    /// one. Then sets each ESP-IDF group in the input to the folders added since the last cache
    /// reset. Null input is returned as is.
    /// </summary>
    public override ProjectAnalysisResult[] ProcessItems(ProjectAnalysisResult[] result)
    {
        if (result == null)
            return result;
        var r = base.ProcessItems(result);
        if (r == result)
            r = (ProjectAnalysisResult[])result.Clone();

        foreach (var sc in result.OfType<EspIdfGroup>())
            sc.KnownSourceFiles = m_KnownProjectItems.ToArray();
        return r;
    }

    /// <summary>
    /// Also forgets the folders recorded by AddComponent.
    /// </summary>
    protected override void ResetCaches()
    {
        base.ResetCaches();
        m_KnownProjectItems.Clear();
    }

    /// <summary>
    /// Adds files to a component. A file in a folder where the target has no source yet needs that
    /// folder listed in COMPONENT_SRCDIRS, which brings every other source file in the folder into
    /// the build too. The user therefore confirms those extra files first. Afterwards the model is
    /// updated, followed by a settings update, or by a code model reload when COMPONENT_SRCDIRS
    /// changed.
    /// </summary>
    public override void AddSourceFolders(BuildTarget2 targetNode, ComponentEntry[] files, ChangeBatch context, VirtualSourceFolder root, SourceAdditionOptions options = SourceAdditionOptions.None)
    {
        if (IsRefreshInProgress)
            throw new Exception("The code model project is currently being refreshed and cannot be edited");

        var rootDir = targetNode.Folder ?? throw new Exception("Unknown root source directory for target: " + targetNode.FullPath);
        // Folders, as local paths, that already hold a source of the target, compared
        // case-insensitively.
        HashSet<string> existingDirs = targetNode.SourceFiles.EnsureNotNull().Select(x => _Project.GetBrowseSettings(x.Entry.FullPath).LocalPath).Select(x => Path.GetDirectoryName(x)).ToHashSet(StringComparer.InvariantCultureIgnoreCase);

        var orphanedSources = files.Where(x => existingDirs.Contains(Path.GetDirectoryName(x.FullPath)) == false).Select(x => x.FullPath).ToArray();
        IEnumerable<string> filesToUse;

        if (orphanedSources.Length > 0)
        {
            var dirsWithOrphanedSources = orphanedSources.Select(s => Path.GetDirectoryName(s)).Distinct().ToArray();
            var knownFiles = files.Select(f => f.FullPath).ToHashSet(null);
            var newFiles = dirsWithOrphanedSources.SelectMany(d => Directory.GetFiles(d).Where(f => CMakeProjectModel.IsSourceFile(f))).ToArray().Except(knownFiles, StringComparer.InvariantCultureIgnoreCase).ToArray();
            if (newFiles.Length > 0)
            {
                if (AppHost.ShowDialog(new AddSideEffectsWindow() { DataContext = newFiles }) != true)
                    throw new OperationCanceledException();
            }

            // The extra files go into the model as well, since the build will compile them.
            filesToUse = files.Select(f => f.FullPath).Concat(newFiles);

            var x = GetComponentInfo(targetNode);
            AppHost.ActionRunner.ActiveSession?.QueryEditFile(x.PropertiesFile.LocalPath, null);

            string componentDir = Path.GetDirectoryName(x.PropertiesFile.Path);
            // COMPONENT_SRCDIRS paths are relative to the folder that holds component.mk.
            var srcSubdirs = dirsWithOrphanedSources.Select(d => MakeRelativePath(componentDir, d)).ToArray();

            var varDef = GetMakefileVariable(x.PropertiesFile, "COMPONENT_SRCDIRS", null, Makefile.AssignmentOperator.Append, InsertPosition.After);
            varDef.Variables = ItemValue.Combine(varDef.Variables, srcSubdirs);
        }
        else
            filesToUse = files.Select(f => f.FullPath);

        var rootDirRelative = GetProjectItemPath(targetNode);
        base.AddSourcesToModel(rootDirRelative, filesToUse.Select(f => rootDir.CreateEntry(_Project.ToGdbPath(f))));

        // Only a new COMPONENT_SRCDIRS entry changes which folders the build compiles, so only
        // that case reloads the code model.
        if (orphanedSources.Length == 0)
            _Project.UpdateProjectSettings(true);
        else
            _Project.ReloadCodeModel(true);
    }

    public override bool TryGetItemState(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode node, out DeleteFlags reason)
    {
        if (!base.TryGetItemState(node, out reason))
            return false;
        // ToFullPath of the display name is lower-cased, so "Makefile", "makefile" and "sub.MK"
        // all match below.
        var lastPartLwr = PathUtil2.ToFullPath(node.DisplayName).ToLower();

        //Makefiles are folder descriptors and should not be shown in the Solution Explorer
        if (lastPartLwr == "makefile" || lastPartLwr.EndsWith(".mk"))
            return false;

        return true;
    }

    public override void OnItemsChanged(BuildTarget2 container)
    {
    }

    /// <summary>
    /// Only target-level properties exist, so folder-level requests get null. The component.prop
    /// rules are parsed once and parsed again only when the cached set reports itself invalid.
    /// </summary>
    protected override PropertyDescriptorSet Resolve(ITargetHolder<BuildTarget2> request, ComponentEntry folder, out NodeHelper warning)
    {
        warning = null;
        if (folder != null)
            return null;

        if (m_CompilerOptionsProvider?.IsValid != true)
        {
            var internalAssignments = new HashSet<string> { "ESPIDF", "STATIC_LIBRARY", "GCC" };
            m_CompilerOptionsProvider = new PropertyTreeParser(internalAssignments, new PassThroughVariableResolver(), false)
                .ParseText(AppHost.LoadRules("Rules\\PropertyEngine\\ESPIDF\\component.prop"));
        }

        return m_CompilerOptionsProvider;
    }

    /// <summary>
    /// Builds the property session that edits the component's component.mk, or reuses the one in
    /// the target's ComponentEdits while it is still valid. Folder-level requests get null.
    /// </summary>
    protected override PropertySet CreateSession(ITargetHolder<BuildTarget2> request, ComponentEntry folder)
    {
        if (folder != null)
            return null;
        var node = request.Value2;
        var context = FindContainer(GetProjectItemPath(node));
        if ((context.StructuredProperties as PropertySet)?.IsValid() != true)
        {
            var context2 = GetComponentInfo(node);
            if (!context2.PropertiesFile.Exists)
                throw new Exception("Could not locate component path for " + node.FullPath);

            PropertyDescriptorSet settings = Resolve(request, folder, out NodeHelper warning);
            // The session's statements are anchored at the start of component.mk, and relative
            // paths resolve against the component folder.
            var entry = new TargetBacktraceEntry { RawFilePath = context2.PropertiesFile.Path, LineNumber = 0 };
            var state = new IRewriteLogger
            {
                Backtrace = new TargetBacktraceEntry[] { entry },
                Statement = new StatementReference { Backtrace = entry, IsPrimary = true },
                BaseDirectory = _Project.GetBrowseSettings(context2.MainDir).LocalPath
            };

            // The session gets the shared makefile cache and the component.mk editing rules, so
            // its edits land in the same loaded files as the handler's own changes.
            context.StructuredProperties = settings.CreateProperties(
                state, m_Project, null, m_COI, null) ?? throw new Exception("Failed to instantiate structured properties for " + node.FullPath);
        }

        return context.StructuredProperties as PropertySet;
    }

    /// <summary>
    /// Releases the makefile cache before the base class is disposed.
    /// </summary>
    public override void Dispose()
    {
        m_Project.Dispose();
        base.Dispose();
    }
}

/*
 * Connects a makefile-based embedded project to the IDE's source tree, build settings and code
 * model. WicedProject makes sure the project settings hold a GUID and at least one configuration,
 * then builds the configuration list and a ComponentSourceBuilder. ComponentSourceBuilder edits a
 * component's `$(NAME)_SOURCES` makefile variable when sources are added, renamed or removed. The
 * nested WicedCodeModelProvider snapshots .mk and opts files in the build directory, runs make,
 * restores those files when the command finishes, and parses the built files into a code model
 * with a primary ELF target, bootloader and DCT images. CreateNodeFor and BrowseItemNode turn the
 * results into tree nodes, and the root node's browse object writes grouping and header-scan
 * settings back, then reloads sources or the code model.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using VisualGDB.Backend.AdvancedProjectHelpers;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems;
using VisualGDB;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.WICED;

/// <summary>
/// Maps project-tree edits onto component makefiles: each target is resolved to its component node,
/// the component's .mk file is located, and its sources variable is rewritten.
/// </summary>
class ComponentSourceBuilder : ComponentModelBase
{
    private readonly WicedProject _Host;
    private readonly EditableFileCache<SourceTokenProvider, SettingNode, BuildEnvironment4> _MakefileCache;

    public ComponentSourceBuilder(WicedProject host) : base(host)
    {
        _Host = host;
        _MakefileCache = new EditableFileCache<SourceTokenProvider, SettingNode, BuildEnvironment4>(host, (builder, location) => new SourceTokenProvider(builder, location));
    }

    public SourceTokenProvider GetComponent(BrowseSettings context)
    {
        return _MakefileCache.GetFile(context);
    }

    /// <summary>
    /// Finds the named assignment in the makefile at context, or creates it with the given operator
    /// and position. Both callers in this class ask for `$(NAME)_SOURCES` with a simple assignment.
    /// </summary>
    public SettingNode GetSourceVariables(BrowseSettings context, string variableName, string visibleLinkName = null, Makefile.AssignmentOperator assignment = Makefile.AssignmentOperator.Append, InsertPosition position = InsertPosition.After)
    {
        return GetComponent(context).FindOrCreateItem(variableName, assignment, true, visibleLinkName, position);
    }

    /// <summary>
    /// Uses the model node of an ELF target first and falls back to the node of a ComponentTarget.
    /// It returns null for any other target type, and also for an ELF target that has no model
    /// info.
    /// </summary>
    static CodeModel2.ItemTreeNode GetComponentNode(BuildTarget2 target)
    {
        CodeModel2.ItemTreeNode node = (target as ElfBuildTarget)?.ModelInfo?.Node;
        if (node == null)
        {
            ComponentTarget component = target as ComponentTarget;
            if (component == null)
                return null;
            node = component.Node;
        }
        return node;
    }

    public ComponentInfo GetComponentInfo(BuildTarget2 target)
    {
        CodeModel2.ItemTreeNode node = GetComponentNode(target);
        if (node == null)
        {
            // The null-conditional keeps the message valid when target itself is null.
            throw new Exception("Failed to locate the component containing " + target?.FullPath);
        }
        return CreateComponentInfo(node);
    }

    /// <summary>
    /// The node's source must be a ComponentFolderItem, or this throws. The makefile is taken to
    /// sit inside the component folder and to be named after the canonicalized folder path plus
    /// ".mk". For example, if PathUtil2.Canonicalize gives "app" for folder F, Settings points at
    /// F/app.mk.
    /// </summary>
    public ComponentInfo CreateComponentInfo(CodeModel2.ItemTreeNode node)
    {
        ComponentFolderItem folderItem = node.Source as ComponentFolderItem ?? throw new Exception("Could not locate an WICED component record");
        string directory = folderItem.Folder.Path;
        BrowseSettings settings = _Host.GetBrowseSettings(PathUtil2.Combine(directory, PathUtil2.Canonicalize(directory) + ".mk"));
        return new ComponentInfo { Node = node, FolderItem = folderItem, Directory = directory, Settings = settings };
    }

    /// <summary>
    /// Adds only entries that the sources variable does not already list and that count as source
    /// files. It writes the extended list back, adds the same filtered entries to the model, and
    /// reloads sources. For example, with "a.c" already listed and entries a.c, b.c and b.h, only
    /// b.c is appended, provided b.h is not a source file per CMakeProjectModel.IsSourceFile.
    /// </summary>
    public override void AddSourceFolders(BuildTarget2 target, ComponentEntry[] entries, ChangeBatch context, VirtualSourceFolder folder, SourceAdditionOptions mode = SourceAdditionOptions.Default)
    {
        BeginSourceUpdate();
        ComponentInfo info = GetComponentInfo(target);
        SettingNode setting = GetSourceVariables(info.Settings, "$(NAME)_SOURCES", null, Makefile.AssignmentOperator.Simple, InsertPosition.After);
        string fullPath = GetProjectItemPath(target);
        // The set holds the relative paths exactly as they are written in the makefile, so new
        // entries are compared by their RelativePath strings.
        HashSet<string> existingSources = setting.Variables.GetValues().ToHashSet(null);
        ComponentEntry[] newEntries = entries.Where(e => !existingSources.Contains(e.RelativePath) && CMakeProjectModel.IsSourceFile(e.RelativePath)).ToArray();
        setting.Variables = ItemValue.Append(setting.Variables, newEntries.Select(e => e.RelativePath).ToArray());
        // Writes the edited assignment back into the makefile document. Until this call, the
        // variable change exists only on the SettingNode.
        setting.SetValue(this);
        // The model receives the same filtered entries as the makefile, so the tree and the
        // sources variable stay in step.
        AddSourcesToModel(fullPath, newEntries);
        _Host.ReloadSources();
    }

    protected override void RenameProjectFolder(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.GroupNode group, string oldPath, string newPath, ComponentEntry[] entries, bool recursive)
    {
    }

    /// <summary>
    /// For ELF targets this prefers the path of the code-model node, then falls back to the
    /// target's own path. A null target gives null.
    /// </summary>
    protected override string GetProjectItemPath(BuildTarget2 target)
    {
        return (target as ElfBuildTarget)?.ModelInfo?.Node?.FullPath ?? target?.FullPath;
    }

    /// <summary>
    /// Returns false whenever the base returns false. Otherwise it keeps the base flags and only
    /// widens them.
    /// </summary>
    public override bool TryGetItemState(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode file, out DeleteFlags options)
    {
        if (!base.TryGetItemState(file, out options))
            return false;

        // Files that can be removed from the project can also be deleted from the disk.
        if ((options & DeleteFlags.RemoveFromProject) != 0)
            options |= DeleteFlags.DeleteFromStorage;

        return true;
    }

    /// <summary>
    /// A null realTextFileName means the file is removed from the sources variable; otherwise it is
    /// renamed. In both cases an override for the old full path is recorded in the model entry,
    /// with the new entry or null, and the makefile is written once at the end.
    /// </summary>
    protected override void RenameProjectFile(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode file, string realTextFileName, bool allConfigurations, out bool isComplete)
    {
        // Set before any work, so the out value is already assigned if a later step throws.
        isComplete = false;
        BeginSourceUpdate();
        BuildTarget2 target = file.Owner as BuildTarget2 ?? throw new Exception("Failed to locate the target");
        ComponentInfo info = GetComponentInfo(target);
        SettingNode setting = GetSourceVariables(info.Settings, "$(NAME)_SOURCES", null, Makefile.AssignmentOperator.Simple, InsertPosition.After);
        string fullPath = GetProjectItemPath(target);
        TargetEdits modelEntry = GetModelEntry(fullPath);
        ComponentEntry entry = target.Folder.GetEntry(file.FileExtension);

        if (realTextFileName != null)
        {
            string[] values = setting.Variables.GetValues();
            ComponentEntry newEntry = entry.WithPath(realTextFileName);
            // Every matching value is replaced, not just the first. For example, with values a.c,
            // b.c, a.c and a new relative path of c.c, the list becomes c.c, b.c, c.c.
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] == entry.RelativePath)
                    values[i] = newEntry.RelativePath;
            }
            setting.Variables = new ItemValue(values);
            // The override lets the model show the renamed entry before the code model is rebuilt.
            modelEntry.Overrides.GetOrInsertNew(entry.FullPath).Replacement = newEntry;
        }
        else
        {
            setting.Variables = ItemValue.Remove(setting.Variables, file.FileExtension);
            modelEntry.Overrides.GetOrInsertNew(entry.FullPath).Replacement = null;
        }
        setting.SetValue(this);
    }

    /// <summary>
    /// Bundles what CreateComponentInfo resolves for one component: its tree node, its folder
    /// record, the folder path, and the location of its makefile.
    /// </summary>
    public class ComponentInfo
    {
        public CodeModel2.ItemTreeNode Node;
        public ComponentFolderItem FolderItem;
        public string Directory;
        public BrowseSettings Settings;
    }
}

/// <summary>
/// The build-system front end for these projects. It checks and prepares settings in the
/// constructor, supplies configurations and the code-model builder, and maps targets to tree nodes
/// and commands.
/// </summary>
class WicedProject : BuildSystemBase
{
    private readonly WICEDProjectSubsystemSettings projectSettings;
    private readonly ConfigurationCollection2 configurationList;

    /// <summary>
    /// The items of the project's drop-down menu.
    /// </summary>
    public WICEDDropdownMenuItemsHost DropdownMenuItems { get; }

    protected override string QueryingStatusText => "Querying WICED code model...";

    /// <summary>
    /// The directory of the project file, where the WICED project's sources are.
    /// </summary>
    public override BrowseSettings ProjectLocation
    {
        get
        {
            string dir = Path.GetDirectoryName(ProjectFilePath);
            return new BrowseSettings(dir, dir, false);
        }
    }

    public WicedProject(ExternalProjectImages images, VisualGDBProjectSettings2 settings) : base(images, settings)
    {
        // Only WICED subsystem settings are accepted. Anything else stops construction.
        projectSettings = ProjectSettings.Project as WICEDProjectSubsystemSettings;
        if (projectSettings == null)
            throw new Exception(ProjectSettings.SavedFileName + " is not an WICED-based project");

        DropdownMenuItems = new WICEDDropdownMenuItemsHost(this);

        // A missing mode-settings object and an empty GUID are handled the same way. Settings are
        // created if needed, a fresh GUID is assigned, and the file is saved so the same GUID is
        // read on later loads.
        if ((projectSettings.ProjectModeSettings?.ProjectGUID ?? default(Guid)) == default(Guid))
        {
            if (projectSettings.ProjectModeSettings == null)
                projectSettings.ProjectModeSettings = new WICEDProjectModeSettings();
            projectSettings.ProjectModeSettings.ProjectGUID = Guid.NewGuid();
            ProjectSettings.SaveOrThrow();
        }

        // A project with no configurations gets a default set for a fixed board name, saved at
        // once.
        if ((settings.Configurations?.Count ?? 0) == 0)
        {
            settings.Configurations = WicedBuildSubsystem.CreateConfigurations("CY8CKIT_062");
            ProjectSettings.SaveOrThrow();
        }

        // This must run after the configuration check above, because the ConfigurationCollection2
        // constructor reads ProjectSettings.Configurations.
        configurationList = new ConfigurationCollection2(this);
        configurationSource = configurationList;
        codeModel = new ComponentSourceBuilder(this);
    }

    /// <summary>
    /// Reads the linker script and library folders from the primary target of the first LinkerInfo
    /// result. It accepts "-T x", "-Wl,-T x", "-Tx" and "-L dir". Relative values are resolved
    /// through the target's makefile entry. For example, the arguments -L, lib, -Tlink.ld give the
    /// folder resolved from "lib" and the script resolved from "link.ld".
    /// </summary>
    protected override void ApplyBuildInfo(DeviceInfo configuration, IDELevelProjectInfoForBuilding projectInfoForBuilding)
    {
        base.ApplyBuildInfo(configuration, projectInfoForBuilding);
        var target = AnalysisResults?.OfType<LinkerInfo>()?.FirstOrDefault();
        if (target != null)
        {
            if (target.PrimaryTarget?.LinkerArguments != null)
            {
                string linkerScript = null;
                bool nextIsScript = false, nextIsFolder = false;
                List<string> folders = new List<string>();
                foreach(var entry in target.PrimaryTarget.LinkerArguments)
                {
                    if (nextIsScript)
                    {
                        linkerScript = entry;
                        nextIsScript = false;
                    }
                    else if (nextIsFolder)
                    {
                        string value = entry;
                        if (value != null && !Path.IsPathRooted(value) && target.MakefileFile != null)
                            value = target.MakefileFile.GetEntry(value).FullPath;
                        folders.Add(value);
                        nextIsFolder = false;
                    }
                    // The exact matches must be tested before StartsWith("-T"). Otherwise a bare
                    // "-T" would be taken as a script with an empty name.
                    if (entry == "-T" || entry == "-Wl,-T")
                        nextIsScript = true;
                    else if (entry.StartsWith("-T"))
                        linkerScript = entry.Substring(2).Trim();
                    else if (entry == "-L")
                        nextIsFolder = true;
                }
                // Only a script path that is present and relative is resolved, and only when the
                // makefile entry is known. A null script stays null in LinkerScriptInfo.
                if (linkerScript != null && !Path.IsPathRooted(linkerScript) && target.MakefileFile != null)
                    linkerScript = target.MakefileFile.GetEntry(linkerScript).FullPath;

                projectInfoForBuilding.KnownLinkerScript = new LinkerScriptInfo(linkerScript, folders.ToArray());
            }
        }
    }

    /// <summary>
    /// Makefiles in the tree count as component files.
    /// </summary>
    protected override bool IsComponentFile(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode file)
    {
        return IsMakefile(file?.DisplayName);
    }

    public override AdvancedProjectModeSettingsBase AdvancedModeSettings => ProjectModeSettings;
    public WICEDProjectModeSettings ProjectModeSettings => projectSettings.ProjectModeSettings;

    /// <summary>
    /// Converts a local path through the current source-directory mapping. The header scan in
    /// WicedCodeModelProvider uses it to turn found files into entries.
    /// </summary>
    public string ToGdbSourcePath(string path)
    {
        return ProjectContext.CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(path, ProjectContext.BuildEnv, false);
    }

    protected override ProjectBuildBase CreateCodeModelBuilder(DeviceInfo configuration, BuildEnvironment2 environment, BuildSystemBase.BuildRequest context)
    {
        return new WicedCodeModelProvider(this, environment);
    }

    /// <summary>
    /// Takes the first analysis result that has a primary target, and throws when none has one.
    /// </summary>
    protected override BuildTarget2 CreateCodeModelTarget(ProjectAnalysisResult[] results)
    {
        ProjectAnalysisResult result = results.FirstOrDefault(r => r.PrimaryTarget != null);
        if (result == null)
            throw new Exception("WICED code model did not report any ELF targets");

        return ElfBuildTarget.Create(result, result.PrimaryTarget);
    }

    /// <summary>
    /// ELF targets created here become root nodes (isProjectRoot true), unlike the ELF nodes from
    /// CreateNodeFor.
    /// </summary>
    protected override SourceItemNode CreateTargetNode(BuildTarget2 target)
    {
        ElfBuildTarget elfTarget = target as ElfBuildTarget;
        if (elfTarget != null)
            return new BrowseItemNode(this, elfTarget, true);
        else
            return base.CreateTargetNode(target);
    }

    /// <summary>
    /// Type checks run in order, and the first match builds the node. Anything unmatched goes to
    /// the base factory.
    /// </summary>
    public override AnalysisResult CreateNodeFor(IIdentifiable item, NullSettingsSerializer serializer)
    {
        FolderNodeSource folderSource = item as FolderNodeSource;
        if (folderSource != null)
            return new ComponentsNode(this, folderSource);

        SpecialTargetsSource specialTargets = item as SpecialTargetsSource;
        if (specialTargets != null)
            return new SpecialTargetsNode(this, specialTargets);

        ElfBuildTarget elfTarget = item as ElfBuildTarget;
        if (elfTarget != null)
            return new BrowseItemNode(this, elfTarget, false);

        ComponentTarget component = item as ComponentTarget;
        if (component != null)
            return new ComponentNode(this, component);

        return base.CreateNodeFor(item, serializer);
    }

    /// <summary>
    /// Without a project context, or when the quick check throws, the base check decides. An
    /// exception is logged, not rethrown.
    /// </summary>
    public override bool IsUpToDate(bool isDebug, DeviceInfo configuration)
    {
        try
        {
            if (ProjectContext != null)
                return new QuickUpToDateChecker(ProjectContext).IsUpToDate();
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to perform a quick up-to-date check");
        }

        return base.IsUpToDate(isDebug, configuration);
    }

    /// <summary>
    /// Places the new file in the target folder by default. When the file must be writable and
    /// every source file of the target sits in one directory, that directory is used instead. For
    /// example, with sources src/a.c and src/b.c the result is src/fileName.
    /// </summary>
    public override string MatchesTarget(BuildTarget2 target, string fileName, bool mustBeWritable)
    {
        string original = target.Folder.Path;
        if (mustBeWritable)
        {
            string [] folders = target.SourceFiles.Select(o => PathUtil2.ParentDirectory(o.Entry.FullPath)).Distinct().ToArray();
            if (folders.Length == 1)
                original = folders[0];
        }
        return PathUtil2.Combine(original, fileName);
    }

    public static bool IsMakefile(string file)
    {
        if (file == null)
            return false;
        if (PathUtil2.ToFullPath(file).ToLower() == "makefile")
            return true;
        if (PathUtil2.GetFullPathOrNull(file).ToLower() == ".mk")
            return true;
        return false;
    }

    /// <summary>
    /// Download (ConfigureFile) and included-project processing are offered only for ELF targets.
    /// Other commands use the base answer.
    /// </summary>
    public override bool? GetCapability(ProjectTreeCommand command, BuildTarget2 target, string externalSourcePath)
    {
        if (command == ProjectTreeCommand.ConfigureFile || command == ProjectTreeCommand.ProcessIncludedProjects)
            return target is ElfBuildTarget;
        return base.GetCapability(command, target, externalSourcePath);
    }

    public override void ExecuteCommand(ProjectTreeCommand command, BuildTarget2 target, string externalSourcePath)
    {
        // The environment is resolved before the switch. Any command, including the ones passed to
        // the base, therefore throws when there is no WicedBuildSubsystem or no project context.
        WicedBuildSubsystem subsystem = ProjectContext?.GetSubsystem<WicedBuildSubsystem>(false);
        if (subsystem == null)
            throw new Exception("Failed to determine build environment");
        WicedEnvironment environment = subsystem.GetEnvironment(ProjectContext ?? throw new Exception("No valid project context"));

        switch (command)
        {
            case ProjectTreeCommand.ConfigureFile:
                RunDownload();
                break;
            case ProjectTreeCommand.ProcessIncludedProjects:
                // Queues the location of the environment's main makefile for processing.
                QueryBuilder.Append(GetBrowseSettings(environment.MakefilePath).GetLocation(), false);
                break;
            default:
                base.ExecuteCommand(command, target, externalSourcePath);
                break;
        }
    }

    /// <summary>
    /// These projects hold back no change notifications of their files (for edits or renames), so
    /// callers get null.
    /// </summary>
    public override IDisposable SuppressChangeNotifications(Priority3 priority, params string[] arguments)
    {
        return null;
    }

    public override IDisposable RenameLocalFile(string arguments, string workingDir)
    {
        return null;
    }

    /// <summary>
    /// Starts a rebuild tagged with a DownloadAction. GetBuildInfo then turns its Args into extra
    /// make arguments.
    /// </summary>
    void RunDownload()
    {
        RebuildProjectAsync(new DownloadAction { Args = "download" });
    }

    /// <summary>
    /// The download arguments are attached only when the base leaves ProjectSpecificInfo null. An
    /// existing object is kept unchanged, without "download".
    /// </summary>
    protected override IDELevelProjectInfoForBuilding GetBuildInfo(DeviceInfo configuration, EntryBase action)
    {
        IDELevelProjectInfoForBuilding info = base.GetBuildInfo(configuration, action);
        if (action is DownloadAction && info.ProjectSpecificInfo == null)
        {
            info.ProjectSpecificInfo = new WICEDProjectIDEInfo() { ExtraMakeArgs = ((DownloadAction)action).Args };
        }

        return info;
    }

    /// <summary>
    /// RunCheck compares the files in the build directory against the root Makefile, classifying
    /// each with WicedFileClassifier.
    /// </summary>
    public class QuickUpToDateChecker : BuildSystemBase.QuickCheckBase
    {
        public QuickUpToDateChecker(PathSegments buildSystem) : base(buildSystem)
        {
        }

        public void RunCheck(WicedEnvironment environment)
        {
            CheckFiles(new WicedFileClassifier(), environment.BuildDirectory, new string[] { Path.Combine(environment.RootDirectory, "Makefile") });
        }
    }

    /// <summary>
    /// Creates a Debug and a Release configuration for each distinct non-null platform name. A
    /// repeated platform keeps its first configuration. For example, platforms A, A and B give four
    /// entries: A-Debug, A-Release, B-Debug and B-Release.
    /// </summary>
    public class ConfigurationCollection2 : IStatusNotifier, ConfigurationSet
    {
        private readonly List<BuildConfiguration> configurations;
        private readonly WicedProject project;

        public ConfigurationCollection2(WicedProject project)
        {
            configurations = new List<BuildConfiguration>();
            this.project = project;
            HashSet<string> platforms = new HashSet<string>();
            foreach (VisualGDBConfiguration configuration in this.project.ProjectSettings.Configurations)
            {
                if (configuration.PlatformName != null && !platforms.Contains(configuration.PlatformName))
                {
                    platforms.Add(configuration.PlatformName);
                    configurations.Add(new BuildConfiguration(configuration, true));
                    configurations.Add(new BuildConfiguration(configuration, false));
                }
            }
        }

        public DeviceInfo[] Configurations => configurations.ToArray();

        public event EventHandler<SourceEventArgs> StatusChanged;
    }

    public class BuildConfiguration : DeviceInfo
    {
        private readonly VisualGDBConfiguration rawConfiguration;
        private readonly string name;

        public BuildConfiguration(VisualGDBConfiguration rawConfiguration, bool isDebug)
        {
            this.rawConfiguration = rawConfiguration;
            name = isDebug ? "Debug" : "Release";
        }

        public string ImplicitConfigurationName => name;
        public string ImplicitPlatformName => rawConfiguration.PlatformName;

        /// <summary>
        /// Since the name is always "Debug" or "Release", this yields true or false and never null.
        /// </summary>
        public bool? IsDebug => ImplicitConfigurationName?.ToLower()?.Contains("debug") ?? false;
    }

    /// <summary>
    /// Checks for source files first, then makefiles. Everything else is Other.
    /// </summary>
    public class WicedFileClassifier : BuildSystemBase.FileClassifier
    {
        public BuildSystemBase.FileType Classify(string file)
        {
            if (CMakeProjectModel.IsSourceFile(file))
                return BuildSystemBase.FileType.Source;
            if (IsMakefile(file))
                return BuildSystemBase.FileType.Makefile;
            return BuildSystemBase.FileType.Other;
        }
    }

    /// <summary>
    /// Runs the make-based code-model query and turns its output into one LinkerInfo for the
    /// project.
    /// </summary>
    private class WicedCodeModelProvider : ProjectBuildBase
    {
        private readonly WicedProject project;
        private readonly WicedBuildSubsystem subsystem;

        public WicedCodeModelProvider(WicedProject project, BuildEnvironment2 environment) : base(project.ProjectContext, environment)
        {
            this.project = project;
            // Construction fails unless the project context carries a WicedBuildSubsystem.
            subsystem = project.ProjectContext.GetSubsystem<WicedBuildSubsystem>(false) ?? throw new Exception("Unexpected build subsystem for the advanced WICED project");
        }

        /// <summary>
        /// Parses the built files into a model, attaches header lists to component targets, splits
        /// executables from DCT images, and picks the bootloader and primary target. It then fills
        /// the ELF record's main component and inputs.
        /// </summary>
        protected override ProjectAnalysisResult[] ParseCodeModel(IEnumerable<string> builtFiles)
        {
            WicedEnvironment environment = subsystem.GetEnvironment(Context);
            LinkerInfo result = new WicedLogParser(environment.RootDirectory).Parse(builtFiles);
            CodeModel2 model = result.CodeModel;
            result.Toolchain = environment.GetToolchain();

            foreach (CodeModel2.ItemTreeNode target in model.Targets.Values)
            {
                ComponentFolderItem component = target.Source as ComponentFolderItem;
                // Headers are collected only for component-backed targets, and only when the
                // header scan mode is not the default value.
                if (component != null && component.Folder != null && project.projectSettings.ProjectModeSettings.HeaderScanMode != default(VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.HeaderScanMode))
                {
                    try
                    {
                        SearchOption searchOption;
                        string componentDir = project.GetBrowseSettings(component.Folder.Path).LocalPath;
                        string[] directories;
                        // RootComponentDir scans the whole tree under the component directory. The
                        // other mode scans only the top level of each input's directory plus the
                        // component directory, with duplicates removed ignoring case.
                        if (project.projectSettings.ProjectModeSettings.HeaderScanMode == VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.HeaderScanMode.RootComponentDir)
                        {
                            directories = new string[] { componentDir };
                            searchOption = SearchOption.AllDirectories;
                        }
                        else
                        {
                            directories = target.Inputs.Select(i => Path.GetDirectoryName(project.GetBrowseSettings(i.Source.Entry.FullPath).LocalPath)).Concat(new string[] { componentDir }).Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();
                            Diagnostics2.Log.Info(string.Format("Will search for headers for {0} in {1} directories: ", PathUtil2.ToFullPath(target.FullPath), directories.Length) + string.Join("; ", directories));
                            searchOption = SearchOption.TopDirectoryOnly;
                        }

                        // Files that are not source files are kept as headers, mapped to GDB
                        // paths, and then to entries of the component folder.
                        component.Components = directories.SelectMany(dir => BuildSystemBase.EnumerateFiles(dir, "*", searchOption)).Where(f => !CMakeProjectModel.IsSourceFile(f)).Select(f => project.ToGdbSourcePath(f)).Select(f => component.Folder.GetEntry(f)).ToArray();
                        Diagnostics2.Log.Info(string.Format("Found {0} header files for {1}:  ", component.Components.Length, PathUtil2.ToFullPath(target.FullPath)) + string.Join("; ", component.Components.Select(h => h.FullPath).ToArray()));
                    }
                    catch (Exception ex)
                    {
                        // A failure stops the scan for this target only. The loop goes on with the
                        // next target.
                        Diagnostics2.Log.Error(ex, "failed to fetch header files for " + target?.FullPath);
                    }
                }
            }

            Diagnostics2.Log.Info(string.Format("WICED code model: found {0} targets: ", model.Targets.Count));
            foreach (KeyValuePair<ComponentEntry, CodeModel2.ItemTreeNode> t in model.Targets)
            {
                Diagnostics2.Log.Info(string.Format("    {0}: {1} inputs, IsStaticLibrary={2}", t.Value.Entry, t.Value.Inputs?.Count, t.Value.IsStaticLibrary));
            }

            // Non-library targets are split by canonical name. Those named "DCT", in any letter
            // case, become DCT images, and the rest are executables.
            var executables = model.Targets.Values.Where(m => !m.IsStaticLibrary && PathUtil2.Canonicalize(m.FullPath).ToUpper() != "DCT").ToArray();
            var dctImages = model.Targets.Values.Where(m => !m.IsStaticLibrary && PathUtil2.Canonicalize(m.FullPath).ToUpper() == "DCT").ToArray();

            // The bootloader may be null. Except then removes nothing, because executables holds
            // no null.
            CodeModel2.ItemTreeNode bootloader = executables.FirstOrDefault(k => PathUtil2.ToFullPath(k.FullPath).Contains(".bootloader-"));

            var others = executables.Except(new[] { bootloader }).ToArray();
            if (others.Length == 0)
                throw new Exception("WICED build log did not report any built executables. Try building the project and reloading it via context menu in Solution Explorer.");
            // With several candidates, the one whose canonical name matches the environment's
            // TargetName, ignoring case, wins; otherwise the first. For example, with app1 and
            // app2 and a TargetName of app2, app2 is picked.
            if (others.Length == 1)
            {
                result.PrimaryTarget = others[0];
            }
            else
            {
                result.PrimaryTarget = others.FirstOrDefault(p => StringComparer.InvariantCultureIgnoreCase.Compare(PathUtil2.Canonicalize(p.Entry.FullPath), environment.TargetName) == 0);
                if (result.PrimaryTarget == null)
                    result.PrimaryTarget = others[0];
            }

            Diagnostics2.Log.Info(string.Format("Found {0} potential primary targets. Picked {1}.", others.Length, result.PrimaryTarget.FullPath));

            ElfRecord elf = result.PrimaryTarget.Source as ElfRecord;
            if (elf != null)
            {
                try
                {
                    // The main component is the one named by the first word of NAME in the app
                    // makefile, compared ignoring case. A parse error is only logged.
                    Makefile makefile = new Makefile(environment.MakefilePath, null);
                    string[] words = makefile.GetWords("NAME", " ", 0, -1);
                    string appName = words?.FirstOrDefault();
                    elf.MainComponent = elf.Components.EnsureNotNull().FirstOrDefault(m => StringComparer.InvariantCultureIgnoreCase.Compare(PathUtil2.Canonicalize(m.Entry.FullPath), appName) == 0);
                }
                catch(Exception ex)
                {
                    Diagnostics2.Log.Error(ex, "failed to parse WICED app Makefile");
                }

                // Falls back to the first component whose canonical name is not "resources".
                if (elf.MainComponent == null)
                    elf.MainComponent = elf.Components.EnsureNotNull().FirstOrDefault(m => PathUtil2.Canonicalize(m.Entry.FullPath) != "resources");
                elf.Bootloader = bootloader;
                elf.DctImages = dctImages;
                // With components present, the primary target's own inputs are dropped. Without
                // them, a target with fewer than five inputs gets every model source added as an
                // input.
                if (!elf.Components.IsNullOrEmpty())
                {
                    result.PrimaryTarget.Inputs = null;
                }
                else if (result.PrimaryTarget.Inputs.Count < 5)
                {
                    foreach (CodeModel2.SourceFileInfo source in model.Sources.EnsureNotNull())
                    {
                        result.PrimaryTarget.Inputs.Add(new CodeModel2.InputInfo() { Entry = source.Entry, Source = source });
                    }
                }
            }
            else
            {
                throw new Exception(string.Format("{0} is not an ELF file", result.PrimaryTarget));
            }

            return new LinkerInfo[] { result };
        }

        /// <summary>
        /// Creates the binary and libraries folders, then snapshots every .mk file and every file
        /// ending in "opts" under the build directory. The snapshots are taken before make starts,
        /// so OnFinished can restore these files to their pre-query state.
        /// </summary>
        protected override ProjectBuildBase.BuildSession StartCodeModelQuery(ILineListener listener)
        {
            if (project.ProjectContext == null)
                throw new Exception("Missing project context");

            WicedEnvironment environment = subsystem.GetEnvironment(Context);
            foreach (string mandatoryFolder in new[] { "binary", "libraries" })
                Directory.CreateDirectory(Path.Combine(environment.BuildDirectory, mandatoryFolder));

            var snapshots = Directory.GetFiles(environment.BuildDirectory, "*", SearchOption.AllDirectories).Where(f => f.EndsWith(".mk", StringComparison.InvariantCultureIgnoreCase) || f.EndsWith("opts", StringComparison.InvariantCultureIgnoreCase)).Select(f => new BuildSystemBase.FileSnapshot(f)).ToArray();
            CodeModelQueryOperation operation = new CodeModelQueryOperation(listener, snapshots);
            operation.AddCommand(environment.GetMakeCommand(1, subsystem.Settings.ExtraMakeArgs, null, true, true), "Querying code model");
            operation.Start();
            return operation;
        }

        private class CodeModelQueryOperation : ProjectBuildBase.CommandSession
        {
            private readonly BuildSystemBase.FileSnapshot[] snapshots;

            public CodeModelQueryOperation(ILineListener listener, BuildSystemBase.FileSnapshot[] snapshots) : base(listener)
            {
                this.snapshots = snapshots;
            }

            /// <summary>
            /// Restores the snapshots after the base handling, whatever the exit code.
            /// </summary>
            protected override void OnFinished(CommandChannel channel, int? exitCode)
            {
                base.OnFinished(channel, exitCode);
                foreach (BuildSystemBase.FileSnapshot snapshot in snapshots)
                {
                    snapshot.Restore();
                }
            }
        }
    }

    /// <summary>
    /// Carries the extra make arguments from RunDownload to GetBuildInfo.
    /// </summary>
    private class DownloadAction : EntryBase
    {
        public string Args;
    }
}

/// <summary>
/// A root node gets a single group, the standard commands, extra nodes for components and special
/// targets, and its own browse object. A non-root node gets a property-editor command.
/// </summary>
class BrowseItemNode : SourceItemNode
{
    private readonly WicedProject project;
    private readonly bool isProjectRoot;

    public ElfBuildTarget Component => (ElfBuildTarget)SourceItem;
    public bool IsProjectRoot => isProjectRoot;

    public BrowseItemNode(WicedProject project, ElfBuildTarget target, bool isProjectRoot = false) : base(project, target, true, true)
    {
        this.project = project;
        this.isProjectRoot = isProjectRoot;
        UpdateFilter(target);
        IsSingleGroup = isProjectRoot;
        if (IsProjectRoot)
        {
            Commands = new SourceItemNode.SourceItemCommands(project, target, null);
            return;
        }
        Commands = new ValueEditorNode(project, target, null, ProjectTreeCommand.Properties);
    }

    protected override IIdentifiable[] GetExtraNodes()
    {
        if (IsProjectRoot)
            return new IIdentifiable[] { new FolderNodeSource(Component), new SpecialTargetsSource(Component) }.WhereNotNull().ToArray();
        return new IIdentifiable[0];
    }

    protected override object CreateBrowseObject()
    {
        if (IsProjectRoot)
            return new BrowseObjectImpl(project, this);
        return base.CreateBrowseObject();
    }

    /// <summary>
    /// Each setter returns early when the value is unchanged, so there is no save or reload.
    /// Grouping changes reload sources. A header scan mode change saves settings and reloads the
    /// code model, because header lists are built in ParseCodeModel.
    /// </summary>
    private class BrowseObjectImpl : SourceItemNode.BrowseObject
    {
        private readonly WicedProject _ESP32Project;

        public BrowseObjectImpl(WicedProject project, SourceItemNode item) : base(project, item)
        {
            _ESP32Project = project;
        }

        /// <summary>
        /// Every step is null-conditional, so a target without a folder yields null.
        /// </summary>
        public string SourceDirectory => ((BuildTarget2)((BrowseItemNode)owner).Component)?.Folder?.Path;
        public bool GroupModulesByPaths
        {
            get => _Project.AdvancedModeSettings.GroupSourcesByPaths;
            set
            {
                if (_Project.AdvancedModeSettings.GroupSourcesByPaths == value)
                    return;
                _Project.AdvancedModeSettings.GroupSourcesByPaths = value;
                _Project.SaveSettingsAndReloadSources();
            }
        }
        public bool GroupSourcesByTypes
        {
            get => _Project.AdvancedModeSettings.GroupSourcesByTypes;
            set
            {
                if (_Project.AdvancedModeSettings.GroupSourcesByTypes == value)
                    return;
                _Project.AdvancedModeSettings.GroupSourcesByTypes = value;
                _Project.SaveSettingsAndReloadSources();
            }
        }

        public VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.HeaderScanMode HeaderScanMode
        {
            get => _ESP32Project.ProjectModeSettings.HeaderScanMode;
            set
            {
                if (_ESP32Project.ProjectModeSettings.HeaderScanMode == value)
                    return;
                _ESP32Project.ProjectModeSettings.HeaderScanMode = value;
                _Project.SaveSettings();
                _Project.ReloadCodeModel(false, null);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BSPEngine;
using MeldeTia.Tools;
using FenteRel;
using ZalmeZa.Commands;
using GalleRio.CppEngine;
using GalleRio.IntelliSense;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Core.CMakeClient;
using VisualGDB.CMakeClient;
using VisualGDB.GUI.WPF;
using VisualGDB.ProjectEngine;
using VisualGDB.Wizard.Toolchains;
using VisualGDBProjectHelpers;
using IHighLevelHeaderDiscoveryTip = CppProjectEngine.Interfaces.IHighLevelHeaderDiscoveryTip;
using ExistingFileReattachingMode = CppProjectEngine.Interfaces.ExistingFileReattachingMode;
using ColoredTextBlock = LanguageServiceInterfaces.ColoredTextBlock;
using CodeModelEntry = Dravidor.ProjectSystems.CodeModel.Reconstructed.CodeModelEntry;
using DocumentPath = ZalmeZa.Documents.DocumentPath;
using CFLAGSFilters = CppProjectEngine.Settings.CFLAGSFilters;
using ITopSourceBarModel = CppProjectEngine.Interfaces.ITopSourceBarModel;
using RawGCCSpecs = CppProjectEngine.Reconstructed.RawGCCSpecs;

internal partial class CMakeProject : CMakeProjectModel, my1, ICMakeProjectInstance, IDisposable, IProjectSettingsSaver, ut, z9, ITargetMatcher<ProjectModel2.ProjectTarget>, IAdvancedProjectWithHeaderDiscoverySupport, CppProjectEngine.Interfaces.IBuildSettingsAccesor, b2, ma2, yu, BuildableDocument, DebugLaunchProvider
{

    // The project's state: its CMake context and client, the code model last received and the
    // tree built from it.
    PathSegments m_Context;
    /// <summary>
    /// The CMake mode settings object taken from the loaded project file; the constructor creates
    /// it when absent, and SaveSettingsTo copies the tree and per-target settings into it before
    /// the file is written, so the project's persistent choices live here.
    /// </summary>
    CMakeBuildSubsystemSettings.CMakeProjectModeSettings m_ModeSettings;
    /// <summary>
    /// The set of configurations the IDE sees; the constructor also assigns it to
    /// configurationSource, and UpdateConfigurations refills it in place so its listeners receive
    /// the added and removed names.
    /// </summary>
    ConfigurationSet m_Configurations;
    /// <summary>
    /// Null until the IDE chooses a configuration through SetActiveConfiguration; Reconfigure
    /// returns without doing anything while it is null, so nothing is loaded before that call.
    /// </summary>
    BuildConfigurationBase m_ActiveConfiguration;
    /// <summary>
    /// The tree node currently marked as the startup target; whoever replaces it clears SetModified
    /// on the old node and sets it on the new one, which is how the tree shows the mark.
    /// </summary>
    CMakeTargetItem m_StartupTarget;
    /// <summary>
    /// The CMake client of the current load. Reconfigure disposes it before making a new one, Stop
    /// disposes it, and OnCodeModelReceived accepts replies only from the client stored here.
    /// </summary>
    ClientBase m_Client;
    /// <summary>
    /// The error of the most recent failed load; UpdateState writes it to the log each time it runs
    /// in the Failed state, and CompleteLoad shows it in a dialog.
    /// </summary>
    Exception m_LastError;
    /// <summary>
    /// The code model last received or loaded from the cache; a reconfigure that finds no cached
    /// model keeps the previous one, so the tree stays filled while CMake runs.
    /// </summary>
    CodeModelResult m_CodeModel;
    /// <summary>
    /// The source and build directories and other settings of the last reconfigure, made by the
    /// environment service and passed to the state hook and the tree update.
    /// </summary>
    CMakeConfiguration m_CMakeConfiguration;
    /// <summary>
    /// The intermediate directory of the current context; it holds the checklist file read by
    /// IsUpToDate and the marker file that records a file-API failure.
    /// </summary>
    string m_WorkDirectory;
    /// <summary>
    /// The CMake source directory of the last reconfigure, made absolute for local non-Cygwin
    /// builds; it backs ProjectLocation and is passed along when include directories are added.
    /// </summary>
    string m_SourceDirectory;
    /// <summary>
    /// Kept as an int so that Interlocked.Exchange can read and clear it in one step.
    /// </summary>
    int m_ReloadPending;
    bool m_OldCMakeWarningShown;
    bool m_ClosingCMakeDocuments;
    /// <summary>
    /// The root of the tree: a CMakeGroupNode while there is no code model, a ProjectItem2 once one
    /// has been applied; each replacement is announced with OnRootNodeReplaced.
    /// </summary>
    AnalysisResult m_RootNode;
    /// <summary>
    /// Exposed as SourceFileSettings; a derived project kind may replace it through that property's
    /// protected setter.
    /// </summary>
    ProjectItemFactory m_ItemFactory;
    StartupTargetProvider m_StartupTargetProvider;
    /// <summary>
    /// The build host and CMake command for which the file API gave no reply. While it matches the
    /// current pair and the API setting is Default, StartCMake uses server mode; it is read once
    /// from the marker file and written when the file API fails.
    /// </summary>
    CMakeFileAPIFallbackKey? m_ServerModeFallbackKey;

    /// <summary>
    /// Created by CreateTargetTracker in the constructor, before the CMake settings are checked; it
    /// applies target overrides and renames, edits target sources and include directories, and
    /// tracks whether a refresh is in progress.
    /// </summary>
    public CMakeEditManager EditManager { get; private set; }

    /// <summary>
    /// What the IDE package handed to the project: its property pages, tree images and source-file
    /// categories.
    /// </summary>
    public readonly CMakeProjectService Service;

    /// <summary>
    /// The IDE's output pane for the project's load and reload messages.
    /// </summary>
    ILineSink m_Watcher;

    /// <summary>
    /// The build log of the configure step while the project loads its structure (null once the
    /// load has settled).
    /// </summary>
    BuildEnvironment2 m_ConfigureLog;

    /// <summary>
    /// The per-target settings stored in the project file, by target name ("" for a target
    /// without one).
    /// </summary>
    public Dictionary<string, CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings> TargetSettings;

    /// <summary>
    /// Chooses the project class from the CMake mode settings: the first extension that is set,
    /// tested in the order shown, picks its derived class, and a project with none of them (or with
    /// no CMake mode settings at all) gets the plain class, whose constructor then rejects settings
    /// that are not CMake-based.
    /// </summary>
    internal static ICMakeProjectInstance CreateProjectInstance(CMakeProjectService service, VisualGDB.VisualGDBProjectSettings2 settings)
    {
        var cmake = (settings.Build as CMakeBuildSubsystemSettings)?.ProjectModeSettings;
        var android = cmake?.AndroidExtension;
        if (android != null)
            return new AndroidNdkProject(service, settings, android);

        var esp = cmake?.ESPIDFExtension;
        if (esp != null)
            return new EspIdfCMakeProjectModel(service, settings, esp);

        var nrf = cmake?.NRFConnectExtension;
        if (nrf != null)
            return new NRFConnectCMakeProject(service, settings, nrf);

        // This kind is found through EffectiveExtension and a type test rather than through a
        // property of its own, so any other object there falls through to the plain project.
        var pico = cmake?.EffectiveExtension as VisualGDB.Integration.RaspberryPi.Subsystems.PicoSDKSettingsExtension;
        if (pico != null)
            return new PicoSDKProjectSubsystem(service, settings, pico);

        return new CMakeProject(service, settings);
    }

    /// <summary>
    /// The new targets that Add->New Item offers on the project (a project kind puts its own
    /// before the plain CMake ones).
    /// </summary>
    public virtual AddNewProjectItemWindow.Item[] GetAddNewItemTemplates() => CreateBuiltInItems();

    /// <summary>
    /// The plain CMake targets: an executable and a static and a shared library, each defined by
    /// its add_executable/add_library statement with its first source file.
    /// </summary>
    protected AddNewProjectItemWindow.Item[] CreateBuiltInItems() => new[]
    {
        new AddNewProjectItemWindow.Item { Name = "Executable", FileNameBase = "Executable", Type = AddNewProjectItemWindow.ItemType.Executable,
            Tag = new SimpleTargetTemplate { CMakeStatement = "add_executable($$TARGETNAME$$ $$TARGETSOURCES$$)", SourceText = "#include <stdio.h>\n\nint main()\n{\n\tprintf(\"Hello, World!\\n\");\n\treturn 0;\n}\n" } },
        new AddNewProjectItemWindow.Item { Name = "Static Library", FileNameBase = "StaticLibrary", Type = AddNewProjectItemWindow.ItemType.StaticLibrary,
            Tag = new SimpleTargetTemplate { CMakeStatement = "add_library($$TARGETNAME$$ STATIC $$TARGETSOURCES$$)", SourceText = "int $$TARGETNAME$$Function()\n{\n\treturn 123;\n}\n" } },
        new AddNewProjectItemWindow.Item { Name = "Shared Library", FileNameBase = "SharedLibrary", Type = AddNewProjectItemWindow.ItemType.SharedLibrary,
            Tag = new SimpleTargetTemplate { CMakeStatement = "add_library($$TARGETNAME$$ SHARED $$TARGETSOURCES$$)", SourceText = "int $$TARGETNAME$$Function()\n{\n\treturn 123;\n}\n" } },
    };

    public System.Windows.Forms.ImageList IconImageList => Service.Pages.Images;
    public Guid ProjectGuid { get; private set; }
    public override Type[] ExportedTypes { get; } = new Type[] { typeof(CommandId), typeof(ProjectTreeCommand) };
    public override Type IconIndexType => typeof(CMakeImageIndex);

    /// <summary>
    /// Starts CMake's own debugger: the active configuration's info is filled, the project is
    /// reconfigured with the debugger port from the global CMake settings (clean deletes the build
    /// directory first), and a debug session is then opened against that port on the build host.
    /// The optional initial breakpoint is passed on as the endpoint's target breakpoint.
    /// </summary>
    public void StartDebugSession(bool clean, string initialBreakpoint = null)
    {
        var configuration = m_ActiveConfiguration;
        var info = new IDELevelProjectInfoForDebugging();
        FillProjectInfo(info, configuration);
        int port = AppHost.ActionRunner.Settings.CMake.CMakeDebuggerPort;
        // A nonzero port makes Reconfigure skip cached-model reuse and, in file-API mode, add
        // --debug-server-port to the configure command.
        Reconfigure(clean ? ReloadMode.ReloadModeClean : ReloadMode.ReloadModeDefault, port);
        // Without a context or build host the debugger endpoint is on the local machine.
        string hostName = m_Context?.BuildHost?.HostName ?? "localhost";
        var flo = new GDBSessionLaunchOptions
        {
            MainSettingsFile = new ProjectSettingsFileInfo(ProjectSettings.SavedFileName),
            ProjectInfo = info,
            CMakeEndpoint = new GDBSessionLaunchOptions.CMakeDebuggerEndpoint { Hostname = hostName, Port = port, InitialTargetBreakpoint = initialBreakpoint }
        };
        AppHost.ActionRunner.ActiveSession.OpenGDBSession(flo, false);
    }

    /// <summary>
    /// Builds one source file: the editor's path is first turned into the path the build machine
    /// uses, then a request that names only the file (no target) goes through the normal
    /// asynchronous build. A null path does nothing.
    /// </summary>
    public virtual void BuildSourceFile(string path, SingleFileBuildMode mode)
    {
        if (path == null)
            return;

        if (RemoteFileSystem != null)
        {
            // With a direct remote file system, editor paths are local mirrors of remote ones; a
            // path outside the mirror cannot be mapped and only an error is shown.
            if (!path.StartsWith(RemoteFileSystem.LocalMirrorPrefix))
            {
                Dialogs2.ShowError("Not a valid remote path: " + path);
                return;
            }
            // The mirror prefix is swapped for the remote root: with a prefix of "M:/host/",
            // "M:/host/src/a.c" becomes "/src/a.c".
            path = "/" + path.Substring(RemoteFileSystem.LocalMirrorPrefix.Length);
        }
        else if (m_Context?.IsRemote ?? false)
            path = m_Context.CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(path, m_Context.BuildEnv, false);

        // GetBuildInfo copies SourceFile and SingleFileMode into the CMake info; with Target null
        // the target-specific fields stay unset.
        var request = new CMakeBuildRequest();
        request.m_Type = ZalmeZa.Building.VirtualProjectBuildType.Build;
        request.SourceFile = path;
        request.SingleFileMode = mode;
        request.OnlyNeedImportedPaths = true;
        RebuildProjectAsync(request);
    }

    /// <summary>
    /// The base accepts any file and mode; a derived project kind may narrow this.
    /// </summary>
    public virtual bool CanBuildSourceFile(string path, SingleFileBuildMode mode)
        => true;

    /// <summary>
    /// Reads the CMake settings through the current context's configuration, so it throws before
    /// the first Reconfigure has made a context, and for settings that are not CMake-based.
    /// </summary>
    private CMakeBuildSubsystemSettings CMakeSettings
        => (m_Context ?? throw new Exception("Missing project context")).Configuration.Build as CMakeBuildSubsystemSettings ?? throw new Exception("Failed to locate CMake settings");

    /// <summary>
    /// Lets the user pick a directory and appends it to the CMake prefix directories (for
    /// AddPrefixDirectory) or the module directories (any other command), then saves and
    /// reconfigures. Cancelling either dialog throws OperationCanceledException, so nothing is
    /// changed.
    /// </summary>
    public void AddReferenceDirectory(CommandId command)
    {
        string dir;
        // A remote build browses the build host's file system; locally a .cmake file is chosen and
        // the directory it sits in is taken.
        if (m_Context?.IsRemote ?? false)
        {
            using (var runner = AppHost.ActionRunner.Connections.Connect(this.RemoteHost, ConnectionMode.Default, null))
            {
                var dlg = new RemoteBrowseDialog(runner, "Add a CMake directory", null, null, null, true);
                if (AppHost.ShowDialog(dlg) != true)
                    throw new OperationCanceledException();
                dir = dlg.SelectedPath;
            }
        }
        else
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "CMake Files|*.cmake", Title = "Add a CMake directory" };
            if (dlg.ShowDialog() != true)
                throw new OperationCanceledException();
            // The directory is stored with forward slashes, as the remote branch gives it.
            dir = Path.GetDirectoryName(dlg.FileName).Replace('\\', '/');
        }

        // A null list is treated as empty by EnsureNotNull before the directory is appended.
        if (command == CommandId.AddPrefixDirectory)
            CMakeSettings.ExtraPrefixDirectories = CMakeSettings.ExtraPrefixDirectories.EnsureNotNull().AppendSlow(dir).ToArray();
        else
            CMakeSettings.ExtraModuleDirectories = CMakeSettings.ExtraModuleDirectories.EnsureNotNull().AppendSlow(dir).ToArray();

        SaveSettings();
        Reconfigure(ReloadMode.ReloadModeDefault, 0);
        Dialogs2.ShowMessage("Successfully added a reference to " + dir + " to project settings.");
    }

    /// <summary>
    /// Adds an executable that CMake does not build as a target to debug: the user picks its file
    /// on the machine the program runs on, it is stored as a debug-only target, and the tree is
    /// refreshed so UpdateState injects it as a synthetic executable before the settings are saved.
    /// </summary>
    internal void SelectDebugExecutable()
    {
        if (m_Context == null)
            throw new Exception("No project context");

        // A project that deploys runs the program on the target host, otherwise on the build host;
        // the dialog browses that machine from "/" when its settings are valid, and the local disk
        // otherwise.
        var host = m_Context.NeedsDeployment ? m_Context.TargetHost : m_Context.BuildHost;
        string path = null;
        if (RemoteHostSettings.IsValid(host))
            using (var runner = AppHost.ActionRunner.Connections.Connect(host, ConnectionMode.Default, null))
                path = AppHost.ShowRemoteFileDialog(runner, null, "/", null, Dravidor.GUI.Portable.Services.FileDialogType.Open);
        else
        {
            var dlg = new System.Windows.Forms.OpenFileDialog { Title = "Locate an executable to debug ", Filter = "All files|*.*" };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                path = dlg.FileName.Replace('\\', '/');
        }

        // A cancelled dialog leaves path null and aborts with OperationCanceledException, so no
        // empty target is stored.
        if (path == null)
            throw new OperationCanceledException();

        var target = new DebugOnlyTarget { Path = path };
        ProjectModeSettings.DebugOnlyTargets = ProjectModeSettings.DebugOnlyTargets.EnsureNotNull().AppendSlow(target).ToArray();
        // OnProjectLoaded reaches UpdateState through ScheduleReload, which re-injects all
        // debug-only targets including this one.
        OnProjectLoaded();
        SaveSettings();
    }

    /// <summary>
    /// Refreshes the tree from the current code model. With discoverHeaders the header scan runs on
    /// a new thread first, and OnHeadersDiscovered calls back here without it once the scan ends;
    /// without a code model the call does nothing.
    /// </summary>
    public void ScheduleReload(bool discoverHeaders = false)
    {
        if (discoverHeaders)
        {
            new Thread(DiscoverHeadersInBackground).Start();
            return;
        }

        if (CurrentCodeModel == null)
            return;

        UpdateState();
    }

    /// <summary>
    /// Finishes a load the IDE asks for: an already loaded project with a live client and no clean
    /// request only refreshes its context and asks the existing client again; anything else goes
    /// through a full Reconfigure. If the project is in the Failed state afterwards, the error
    /// recorded for it is shown.
    /// </summary>
    public void CompleteLoad(bool clean)
    {
        // Cleared first so that an error from an earlier load is not shown again by the check
        // below.
        this.m_LastError = null;
        if (LoadState.Mode == NodeMode.Loaded && m_Client != null && !clean)
        {
            RefreshProjectContext(m_ActiveConfiguration);
            m_Client.BeginQuery(null, false, null);
        }
        else
            Reconfigure(clean ? ReloadMode.ReloadModeClean : ReloadMode.ReloadModeDefault, 0);

        if (LoadState.Mode == NodeMode.Failed)
        {
            var ex = this.m_LastError;
            if (ex != null)
                Dialogs2.ShowException(ex);
        }
    }

    #region Project loading / unloading

    /// <summary>
    /// Prepares the project without loading it: it needs CMake build settings (otherwise it
    /// throws), gives the project a GUID and saves it if it has none, takes the startup target from
    /// the main target when none is stored, builds the per-target settings and configurations, and
    /// enters the Loading state. The constructor itself never starts CMake.
    /// </summary>
    public CMakeProject(CMakeProjectService service, VisualGDB.VisualGDBProjectSettings2 settings) : base(settings)
    {
        this.m_ItemFactory = new ProjectItemFactory();
        this.Service = service;
        this.m_StartupTargetProvider = new StartupTargetProvider(this);

        EditManager = CreateTargetTracker();
        var cmake = ProjectSettings.Build as CMakeBuildSubsystemSettings ?? throw new Exception($"{ProjectSettings.SavedFileName} is not a CMake-based project");

        // The output pane is null when there is no active session; every use of m_Watcher allows
        // for that.
        this.m_Watcher = AppHost.ActionRunner.ActiveSession?.CreateOutputSink(NodeExpansionMode.Collapsed, true);
        m_RootNode = new CMakeGroupNode(this);

        // A missing GUID is written to the file at once, so the project keeps the same GUID across
        // loads.
        if ((cmake.ProjectModeSettings?.ProjectGUID ?? Guid.Empty) == Guid.Empty)
        {
            if (cmake.ProjectModeSettings == null)
                cmake.ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings();

            cmake.ProjectModeSettings.ProjectGUID = Guid.NewGuid();
            ProjectSettings.SaveOrThrow();
        }

        this.m_ModeSettings = cmake.ProjectModeSettings;
        this.ProjectGuid = m_ModeSettings.ProjectGUID;

        // A file that stores only the main CMake target gets it copied into the mode settings;
        // SaveSettingsAs copies the startup target back on every save.
        if (m_ModeSettings.StartupTarget == null)
            m_ModeSettings.StartupTarget = cmake.MainCMakeTarget;

        // Per-target settings are keyed by TargetID, with "" for entries that have none.
        this.TargetSettings = m_ModeSettings.TargetSpecificSettings.ToOverridingDictionary(s => s.TargetID ?? "", null);
        // configurationSource (of the base class) and m_Configurations are the same set object.
        configurationSource = m_Configurations = new ConfigurationSet(this.CreateConfigurations());

        this.m_Watcher?.WriteMessage($"Loaded {ProjectSettings.SavedFileName}. Waiting for VS to set the active configuration...");

        // The tree shows a loading state until the first code model arrives.
        UpdateState(ProjectLoadState.Create(NodeMode.Loading));
    }

    /// <summary>
    /// Builds the configuration list from the settings. With none stored, each default name becomes
    /// a configuration without a platform. Otherwise every distinct platform is paired with every
    /// distinct configuration name: Debug|A and Release|B give four configurations, A and B each
    /// with Debug and Release. A side with no names falls back to the default names, or to the
    /// single platform DefaultConfigurationName.
    /// </summary>
    protected virtual DeviceInfo[] CreateConfigurations()
    {
        if (ProjectSettings.Configurations.IsNullOrEmpty())
            return DefaultConfigurations.ArraySelect(CreateDefaultConfiguration);

        var cfgs = new HashSet<string>();
        var platforms = new HashSet<string>();
        foreach (var cfg in ProjectSettings.Configurations)
        {
            if (!string.IsNullOrEmpty(cfg.Name))
                cfgs.Add(cfg.Name);
            if (!string.IsNullOrEmpty(cfg.PlatformName))
                platforms.Add(cfg.PlatformName);
        }

        var result = new List<BuildConfigurationBase>();
        if (cfgs.Count == 0)
            foreach (var baseCfg in DefaultConfigurations)
                cfgs.Add(baseCfg);
        if (platforms.Count == 0)
            platforms.Add(CMakeProject.DefaultConfigurationName);
        foreach (var platform in platforms)
        foreach (var config in cfgs)
            result.Add(new BuildConfigurationBase(this, config, platform));
        return result.ToArray();
    }

    /// <summary>
    /// Replaces the stored extra-file list with the folder's current files and saves the project at
    /// once.
    /// </summary>
    internal void SetExtraFiles(SettingsFileSource source)
    {
        m_ModeSettings.ExtraFiles = source.Files.ToArray();
        SaveSettings();
    }

    /// <summary>
    /// Adds an integration test set file (the Record Integration Test command's new .vgdbtests
    /// file) to the extra files kept in the project's settings, where GetFilesWithExtension finds it.
    /// </summary>
    internal void SetTestSettingsFile(string fullPath)
    {
        // A fresh folder over the saved list is used; AddFiles keeps the path relative to the
        // project's directory and skips one already listed, and SetExtraFiles writes the result
        // back because this folder has no Changed handler of its own.
        var extraFiles = new SettingsFileSource(Path.GetDirectoryName(ProjectSettings.SavedFileName), m_ModeSettings.ExtraFiles);
        extraFiles.AddFiles(new[] { fullPath });
        SetExtraFiles(extraFiles);
    }

    /// <summary>
    /// The project-wide sections shown after the targets: the CMake files and the extra files
    /// kept in the project's settings (a project kind adds its own).
    /// </summary>
    public virtual IEnumerable<IIdentifiable> GetExtraProjectSections()
    {
        // Each call makes a new folder over the saved list.
        var extraFiles = new SettingsFileSource(Path.GetDirectoryName(ProjectSettings.SavedFileName), m_ModeSettings.ExtraFiles);
        // Edits made through the tree raise Changed, and this handler writes the folder's list
        // back and saves.
        extraFiles.Changed += (sender, e) => SetExtraFiles(extraFiles);
        return new IIdentifiable[] { CurrentCodeModel.Files, extraFiles };
    }

    /// <summary>
    /// Always ends in OperationCanceledException, whatever the answer, so the operation that needed
    /// target source locations is abandoned.
    /// </summary>
    public static void ShowCMakeVersionWarning()
    {
        if (Dialogs2.AskYesNo("Your CMake version does not report source locations for target-related statements. Many editing and navigation functions will not work. Do you want to see instructions on fixing this?"))
            HelpTopics.OpenHelpTopic(HelpTopics.HelpTopic.OldCMake);
        throw new OperationCanceledException();
    }

    /// <summary>
    /// Marks a new startup target: the old node's mark is cleared, the target's name is stored in
    /// the mode settings (and, on save, as the main CMake target), and the project is saved.
    /// </summary>
    public void SetStartupTarget(CMakeTargetItem target)
    {
        if (m_StartupTarget != null)
            m_StartupTarget.SetModified(false);

        m_StartupTarget = target;
        m_ModeSettings.StartupTarget = CMakeTargetItem.GetTargetName(target?.Target);
        target.SetModified(true);

        SaveSettings();
    }
    /// <summary>
    /// Property pages for the project node: the tree-display page is always there, and the
    /// deployment page is added only when the build needs deployment.
    /// </summary>
    public PropertyPageEntry[] GetSolutionExplorerItems()
    {
        var result = new[] { new PropertyPageEntry { Page = new SolutionExplorerPropertyWrapper(this), PageType = Service.Pages.ItemsPageType } };
        if (IsRemoteBuild)
            result = result.AppendSlow(new PropertyPageEntry { Page = new DeploymentSettingsWrapper(this), PageType = Service.Pages.DeploymentPageType }).ToArray();
        return result;

    }
    #endregion
    #region Launch

    /// <summary>
    /// Adds the CMake-specific part to the base build info: the callback that re-runs CMake when
    /// the Makefile is missing and, for requests made by this class, the target, source file,
    /// single-file mode and install flag. A configuration not made by this project throws.
    /// </summary>
    protected override IDELevelProjectInfoForBuilding GetBuildInfo(DeviceInfo configuration, EntryBase entry)
    {
        if (!(configuration is BuildConfigurationBase buildConfiguration))
            throw new Exception($"Invalid CMake configuration object");

        var result = new IDELevelProjectInfoForBuilding();
        FillProjectInfo(result, buildConfiguration);
        result.CMakeInfo.ReconfigureProjectCallback = ReconfigureForMissingMakefile;
        if (entry is CMakeBuildRequest request)
        {
            if (request.Target != null)
            {
                // The target's own build directory is used with every generator except Ninja.
                if (CMakeSettings.CMakeMakefileType != "Ninja")
                    result.CMakeInfo.BuildDirectoryOverride = request.Target.BuildDirectory;
                // When BuildAllTargetsInSubdir is set, no target name is passed here.
                if (!ProjectItemSettings.BuildAllTargetsInSubdir)
                    result.CMakeInfo.SpecificTargetName = request.Target.RawModel.name;
                // An alternate build name in the target's settings replaces the name and applies
                // even when BuildAllTargetsInSubdir left it unset: a target with alternate name
                // "app_all" is built as "app_all" either way.
                if (TargetSettings.TryGetValue(CMakeTargetItem.GetTargetNameOrEmpty(request.Target), out var settings) && !string.IsNullOrEmpty(settings.AlternateNameForBuilding))
                    result.CMakeInfo.SpecificTargetName = settings.AlternateNameForBuilding;
                result.CMakeInfo.DisconnectRawTerminal = request.DisconnectRawTerminal;
            }

            // These are copied for every request of this class, so a single-file build (Target
            // null) still carries its file and mode.
            result.CMakeInfo.SpecificSourceFile = request.SourceFile;
            result.CMakeInfo.SingleFileBuildMode = request.SingleFileMode;
            result.CMakeInfo.Install = request.Install;

        }

        return result;
    }

    #endregion
    /// <summary>
    /// Only a failed project is reloaded, and the reload is posted to the UI thread rather than run
    /// in the caller.
    /// </summary>
    protected virtual void ScheduleDeferredReload()
    {
        if (LoadState.Mode == NodeMode.Failed)
            AppHost.BeginInvoke(ReloadDeferred);
    }

    #region Utility section

    /// <summary>
    /// Quick up-to-date test from the checklist file in the work directory: false without a work
    /// directory, when the settings force it, or when the file is missing or invalid; otherwise
    /// false as soon as any recorded file's write time differs from the recorded one (older or
    /// newer), and true only when all match.
    /// </summary>
    public override bool IsUpToDate(bool quickCheck, DeviceInfo configuration)
    {
        if (m_WorkDirectory == null)
            return false;

        if (ProjectItemSettings.AlwaysConsiderOutdated)
            return false;

        var markerFile = Path.Combine(m_WorkDirectory, CMakeProjectModel.ChecklistFileName);
        if (!File.Exists(markerFile))
            return false;

        var fdd = new FastDependencyDatabase(markerFile);
        if (!fdd.IsValid)
            return false;

        // Each entry maps a file CMake read to the write time recorded for it; the first mismatch
        // is logged with its path.
        foreach (var kv in fdd.AllData)
            if (File.GetLastWriteTime(kv.Key) != kv.Value)
            {
                Diagnostics2.Log.Info($"CMake project is outdated due to {kv.Key}");
                return false;
            }
        return true;
    }

    /// <summary>
    /// Switches the active configuration. Configurations of other kinds and the configuration
    /// already active are ignored, so repeated notifications do not reload. The reload uses
    /// ReloadModeConfigurationChanged, the only mode in which Reconfigure may accept a cached code
    /// model.
    /// </summary>
    public override void SetActiveConfiguration(DeviceInfo configuration)
    {
        if (!(configuration is BuildConfigurationBase buildConfiguration))
            return;

        if (m_ActiveConfiguration == configuration)
            return;

        m_Watcher?.WriteMessage($"{ProjectSettings?.SavedFileName}: active configuration changed to {buildConfiguration.ConfigurationName}");

        m_ActiveConfiguration = buildConfiguration;
        Reconfigure(ReloadMode.ReloadModeConfigurationChanged, 0);
    }

    #endregion

    #region CMake Server interface

    /// <summary>
    /// Puts the configuration's names, its CMake build type (cased per the settings), the CMake
    /// input files, the install and staging prefixes from the cache, and the startup target's
    /// output path into the info. A null configuration leaves the info unchanged.
    /// </summary>
    protected virtual void FillProjectInfo(IDELevelProjectInfoForDebugging info, BuildConfigurationBase configuration)
    {
        if (configuration == null)
            return;

        info.ConfigurationNameOverride = configuration.ConfigurationName;
        info.ExplicitPlatformName = configuration.PlatformName;
        var ce = new CMakeSpecificIDEInfo { CurrentConfiguration = configuration.GetCMakeBuildType(m_ModeSettings.ConfigurationNameCase), AllCMakeFiles = CMakeInputFiles };
        info.ProjectSpecificInfo = ce;

        // Cache keys are compared in upper case, so "cmake_install_prefix" also matches; if a key
        // appears twice the later value wins, and no cache means no prefixes.
        foreach (var v in CacheEntries.EnsureNotNull())
        {
            if (v.Key.ToUpper() == "CMAKE_INSTALL_PREFIX")
                ce.InstallPrefix = v.Value;
            else if (v.Key.ToUpper() == "CMAKE_STAGING_PREFIX")
                ce.StagingPrefix = v.Value;
        }

        // Only the target path variable is set here; FillDebugInfo replaces the dictionary with
        // path, arguments and working directory.
        if (m_StartupTarget != null)
            info.ExtraProjectVariables = PropertyDictionary.MakePropertyDictionary(new Dictionary<string, string> { [ConfigurationVariable] = m_StartupTarget?.Path2.Path });
    }

    /// <summary>
    /// Walks the whole tree on every access; EnumerateTargets decides which nodes count.
    /// </summary>
    public virtual CMakeTargetItem[] TargetNodes
        => EnumerateTargets(m_RootNode).ToArray();

    public CMakeBuildSubsystemSettings.CMakeProjectModeSettings ProjectModeSettings => m_ModeSettings;

    /// <summary>
    /// The files of the first CMake-files folder under the root, or an empty array when the tree
    /// has none.
    /// </summary>
    public SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode[] CurrentSourceItems
        => m_RootNode.Children2.OfType<CMakeFilesFolderItem>().FirstOrDefault()?.GetChildItems() ?? new SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode[0];

    /// <summary>
    /// Null while there is no model, file list or input list; FillProjectInfo passes it on as
    /// AllCMakeFiles.
    /// </summary>
    string[] CMakeInputFiles => m_CodeModel?.Files?.Inputs?.ArraySelect(x => x.path);

    /// <summary>
    /// The targets of the code model last received (none before the first one).
    /// </summary>
    public IEnumerable<ProjectModel2.ProjectTarget> CodeModelTargets => m_CodeModel?.Model?.Targets ?? new ProjectModel2.ProjectTarget[0];

    /// <summary>
    /// Created on first use by TargetDefinitions and shared by every project instance.
    /// </summary>
    static ComponentLocation s_TargetDefinitions;

    /// <summary>
    /// The CMake target definitions that come with the program (CMake\TargetDefinitions under its
    /// directory); a project's custom definition directory is layered over them.
    /// </summary>
    public ComponentLocation TargetDefinitions
    {
        get
        {
            if (s_TargetDefinitions == null)
                s_TargetDefinitions = new ComponentLocation(Path.Combine(AppHost.InstallDirectory, "CMake", "TargetDefinitions"), Diagnostics2.Log, null);
            return s_TargetDefinitions;
        }
    }

    /// <summary>
    /// How a target's build script names one of its sources: relative to the target's source
    /// directory, with forward slashes. With nullIfSame, null when that is the entry's own path.
    /// </summary>
    public virtual string GetSourceDisplayPath(ProjectModel2.ProjectTarget target, ComponentEntry source, bool nullIfSame = false)
    {
        // Example: with source directory "C:/p/app" and full path "C:/p/app/src/main.c", the
        // result is "src/main.c" when MakeRelative yields that; with nullIfSame and an entry path
        // of "src\main.c", both sides are compared with forward slashes and null is returned.
        string path = target?.SourceDirectory == null ? source.FullPath : PathUtil2.MakeRelative(target.SourceDirectory, source.FullPath, true);
        path = path.Replace('\\', '/');
        if (nullIfSame && path == source.Path.Replace('\\', '/'))
            return null;
        return path;
    }

    /// <summary>
    /// Writes a new file of the project and returns its path. An existing file is overwritten
    /// only after the user agrees (when askBeforeOverwriting; otherwise it is an error); with
    /// suppressNotifications the project's own change notifications for it are held back while
    /// it is written.
    /// </summary>
    public string CreateFile(BrowseSettings directory, string name, string contents, bool askBeforeOverwriting, bool suppressNotifications)
    {
        BrowseSettings file = directory.GetChild(name);
        // Only files with a local path can be written; a location that exists only on a remote
        // machine throws.
        string path = file.LocalPath ?? throw new Exception("Cannot create " + file.Path + ": it is not on this computer");
        if (File.Exists(path))
        {
            if (!askBeforeOverwriting)
                throw new Exception(path + " already exists");
            if (!Dialogs2.AskYesNo(path + " already exists. Do you want to overwrite it?"))
                throw new OperationCanceledException();
        }

        // A using over null is allowed and disposes nothing, so without suppressNotifications the
        // write is an ordinary one.
        using (suppressNotifications ? SuppressChangeNotifications(Priority3.Medium, new[] { path }) : null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The directory is made first so a file in a new subfolder can be written; null
            // contents give an empty file.
            File.WriteAllText(path, contents ?? "");
        }
        return path;
    }

    /// <summary>
    /// Fills the debug launch info for one target: project info, every extra settings file as a
    /// natvis file, and the three target variables. For a remote build, or when the library path is
    /// set from dependent artifacts, it also collects the targets the target links to, builds the
    /// list of artifacts to deploy (the target itself first) and the library paths. It throws when
    /// no target is given, after the project info has been filled.
    /// </summary>
    protected virtual void FillDebugInfo(IDELevelProjectInfoForDebugging info, BuildConfigurationBase configuration, CMakeTargetItem target)
    {
        FillProjectInfo(info, configuration);

        var rootDir = Path.GetDirectoryName(ProjectSettings.SavedFileName);
        info.AllNatvisFiles = m_ModeSettings.ExtraFiles?.Select(x => Path.Combine(rootDir, x))?.ToArray();

        if (target == null)
            throw new CMakeProjectException($"No startup target defined for {ProjectSettings.SavedFileName}. Please select a startup target via VisualGDB Project Properties");

        var ts = TargetSettings.GetOrDefault(target.TargetName);

        // The default working directory is the folder of the target's output; a deployed target
        // replaces it with $(DeployDir) below.
        var currentDir = PathUtil2.ParentDirectory(target.Path2.Path);

        if (IsRemoteBuild || m_ModeSettings.SetLDLibraryPathFromDependentArtifacts)
        {
            var requiredTargets = new HashSet<ProjectModel2.ProjectTarget> { target.Target };
            int currentLen;
            // Closes the set of needed targets over link dependencies: each pass adds the
            // dependencies of every target found so far, and the loop stops when a pass adds
            // nothing. With A linking B and B linking C, the first pass adds B, the second C, and
            // the third nothing.
            do
            {
                currentLen = requiredTargets.Count;
                foreach (var t in requiredTargets.ToArray())
                    foreach (var dependency in (t.Links?.Dependencies).EnsureNotNull())
                        if (dependency.Target != null)
                            requiredTargets.Add(dependency.Target);
            } while (requiredTargets.Count != currentLen);

            if (IsRemoteBuild)
            {
                info.FirstDependentArtifactIsPrimaryTarget = true;
                // The deployment directory is the project setting, else the folder of the
                // configured deployment target path, else "/tmp".
                info.DeploymentDirectory = m_ModeSettings.DeploymentDirectory ?? PathUtil2.ParentDirectory((m_Context?.Configuration.Debug as RemoteDebugSubsystemSettings)?.DeploymentTargetPath) ?? "/tmp";
            }

            var librariesForLDLibraryPath = new List<string>();

            // Every target of the tree is visited, but one the debugged target does not need is
            // skipped unless its settings ask for deployment anyway.
            foreach (var t in TargetNodes)
            {
                var settings = TargetSettings.GetOrDefault(t.TargetName);
                if (!settings.Deployment.DeployIfNotSpecificallyReferenced && !requiredTargets.Contains(t.Target))
                    continue;

                if (IsRemoteBuild)
                {

                    DependentArtifact rt = new DependentArtifact
                    {
                        BuildHost = m_Context.BuildHost,
                        DeploymentHost = m_Context.TargetHost,
                        ContainsDebugSymbols = true,
                    };

                    // A debug-only target already lives on the machine that runs it: it is never
                    // deployed and its build and deployment paths are the same file.
                    var dt = t.Target.DebugTarget;
                    if (dt != null)
                    {
                        rt.DeploymentCondition = RemoteDebugSubsystemSettings.DeploymentCondition.Never;
                        rt.BuildPath = rt.DeploymentPath = dt.Path;
                    }
                    else
                    {
                        rt.DeploymentCondition = settings.Deployment.Mode;
                        rt.BuildPath = t.Path2.Path;
                        // The deployment path is the target's template, or
                        // "$(DeployDir)/%(FileName)", with the output's file name put in: a
                        // libfoo.so output becomes "$(DeployDir)/libfoo.so".
                        rt.DeploymentPath = (settings.Deployment.Path ?? $"$(DeployDir)/%(FileName)").Replace("%(FileName)", t.Path2.Name);
                    }

                    // The debugged target is inserted at index 0, matching
                    // FirstDependentArtifactIsPrimaryTarget, and its default working directory
                    // becomes the deployment directory.
                    if (t == target)
                    {
                        info.DependentArtifacts.Insert(0, rt);
                        currentDir = "$(DeployDir)";
                    }
                    else
                    {
                        // Every other needed target contributes its deployed path to the library
                        // search list and is deployed alongside the debugged one.
                        librariesForLDLibraryPath.Add(rt.DeploymentPath);
                        info.DependentArtifacts.Add(rt);
                    }

                    // Extra artifact files of the target (MergedPaths) are each deployed as a copy
                    // of the artifact under their own file name.
                    if (!settings.Deployment.DoNotDeployVersionedBinaries)
                    {
                        foreach (var af in t.Target.MergedPaths.EnsureNotNull())
                        {
                            var rt2 = rt.Clone();
                            rt2.BuildPath = af;
                            rt2.DeploymentPath = (settings.Deployment.Path ?? $"$(DeployDir)/%(FileName)").Replace("%(FileName)", Path.GetFileName(af));
                            info.DependentArtifacts.Add(rt2);
                        }

                        // Unresolved paths are added only when the build is local and the file
                        // exists, and are never deployed; an error while checking one is ignored.
                        foreach(var loc in t.Target.UnresolvedPaths.EnsureNotNull())
                        {
                            try
                            {
                                if (!m_Context.IsRemote && System.IO.File.Exists(loc))
                                {
                                    var rt2 = rt.Clone();
                                    rt2.DeploymentCondition = RemoteDebugSubsystemSettings.DeploymentCondition.Never;
                                    rt2.BuildPath = loc;
                                    rt2.DeploymentPath = (settings.Deployment.Path ?? $"$(DeployDir)/%(FileName)").Replace("%(FileName)", Path.GetFileName(loc));
                                    info.DependentArtifacts.Add(rt2);
                                }
                            }
                            catch { }
                        }
                    }
                }
                else if (t != target)
                    librariesForLDLibraryPath.Add(t.Path2.Path);
            }

            // The library list is handed to the launch only when that setting is on.
            if (m_ModeSettings.SetLDLibraryPathFromDependentArtifacts)
                info.ExtraLibrariesForLDLibraryPath = librariesForLDLibraryPath.ToArray();
        }


        // An empty working directory in the target's debug settings is filled with the default
        // computed above before it is passed on.
        if (ts.Debug.WorkingDirectory.IsNullOrEmpty())
            ts.Debug.WorkingDirectory = currentDir;

        // These three values are what $(SelectedCMakeTarget), $(SelectedCMakeTargetArgs) and
        // $(SelectedCMakeTargetLaunchDir) stand for in the debug settings.
        info.ExtraProjectVariables = PropertyDictionary.MakePropertyDictionary(new Dictionary<string, string> {
            [ConfigurationVariable] = target.Path2.Path,
            [ArgumentsVariable] = ts.Debug.Arguments,
            [WorkingDirectoryVariable] = ts.Debug.WorkingDirectory
        });
    }

    /// <summary>
    /// Expands build variables with the current context; without a context the path comes back
    /// unchanged.
    /// </summary>
    public string MapPath(string path)
        => m_Context?.BuildEnv.ExpandVariables(path) ?? path;

    #endregion

    #region Using cmake.exe

    /// <summary>
    /// The build directory pattern: the legacy layout when the global setting asks for it, else one
    /// directory per platform and configuration, such as build/A/Debug for platform A.
    /// </summary>
    public static string DefaultBuildDirectory
    {
        get
        {
            if (AppHost.ActionRunner.Settings.Common.Build.UseLegacyBuildDirectories)
                return "VisualGDB/$(ConfigurationName)";
            return "build/$(PlatformName)/$(ConfigurationName)";
        }
    }

    /// <summary>
    /// Hook run by StartCMake just before the client is created; the base does nothing.
    /// </summary>
    protected virtual void OnBeforeBuild(CMakeConfiguration configuration, BuildEnvironment2 log) { }

    /// <summary>
    /// The directories of the toolchain that builds the configuration: the base takes the
    /// context's toolchain directory (a kind of project that knows the compiler CMake chose
    /// returns that compiler's toolchain root).
    /// </summary>
    public virtual string[] GetToolchainDirectories(ProjectConfiguration configuration)
    {
        // A configuration or toolchain that is null gives an empty array.
        var directory = configuration?.Toolchain?.ToolchainDirectory;
        return directory == null ? new string[0] : new[] { directory };
    }

    /// <summary>
    /// The compiler's built-in settings for the configuration, read with the given flags: the base
    /// asks the configuration's project subsystem; a kind of project that locates the compiler
    /// itself (forceCPP: the C++ driver) probes that one.
    /// </summary>
    public virtual RawGCCSpecs GetCompilerSpecs(ProjectConfiguration configuration, ConfigureOptions options, bool forceCPP)
        => configuration.BuildSubsystem?.ReadGccSpecs(options);

    /// <summary>
    /// Lets a kind of project change how the headers of a target are looked for (the mode and the
    /// directories searched; directory: the target's source directory); the base keeps what the
    /// settings give.
    /// </summary>
    protected virtual void OnHeaderDiscoveryTarget(ProjectModel2.ProjectTarget target, string directory, ref CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode mode, ref string[] directories) { }

    /// <summary>
    /// The kinds of new file that Add->New Item offers on a node of the project (node: the target
    /// or folder it is run on): the base offers the source and header files of a target; a kind
    /// of project adds its own.
    /// </summary>
    public virtual void AddNewItemSources(object node, List<AddNewProjectItemWindow.Item> items)
    {
        // In the base only a target node gets the source and header templates; other nodes get
        // nothing added.
        if (node is ProjectModel2.ProjectTarget target)
            CollectNewItemTemplates(target, items);
    }

    /// <summary>
    /// The bar shown above the project's source files for the code model just received; the base
    /// shows none (a kind of project offers a fix it recognizes in the targets).
    /// </summary>
    protected virtual ITopSourceBarModel CreateTopSourceBarModel(ProjectModel2 ParsedData) => null;

    /// <summary>
    /// The filter that a kind of project puts on the build messages of the configuration whose
    /// context was just made (environment: the configure log); the base puts none.
    /// </summary>
    protected virtual Func<BuildOptions, bool> CreateBuildMessageFilter(PathSegments segments, BuildEnvironment2 environment) => null;

    /// <summary>
    /// The filter that the kind of project put on the build messages of the configuration whose
    /// context was refreshed last (null where it put none); each refresh replaces it.
    /// </summary>
    public Func<BuildOptions, bool> BuildMessageFilter { get; private set; }

    /// <summary>
    /// Makes the kind of project's build-message filter for the configuration whose context was
    /// just refreshed and keeps it for the project's builds.
    /// </summary>
    void UpdateBuildMessageFilter(PathSegments segments, BuildEnvironment2 environment)
    {
        // Replaced on every refresh, also with null, so a filter from an earlier configuration
        // never stays.
        BuildMessageFilter = CreateBuildMessageFilter(segments, environment);
    }

    /// <summary>
    /// Reloads the project's structure for the active configuration: drops the current client,
    /// rebuilds the context and the build-message filter, makes the work directory, loads any
    /// cached code model and computes the CMake directories. It then either accepts the cached
    /// model (configuration changes only) or starts CMake. Any exception puts the project in the
    /// Failed state with the error kept in m_LastError.
    /// </summary>
    public void Reconfigure(ReloadMode mode = ReloadMode.ReloadModeDefault, int debuggerPort = 0)
    {
        try
        {
            var configuration = m_ActiveConfiguration;
            if (configuration == null)
                return;
            // The old client is disposed and forgotten first; a late reply from it no longer
            // matches m_Client and is dropped.
            m_Client?.Dispose();
            m_Client = null;
            // Activates the output pane so the reload's messages are visible.
            GetProjectWatcher(true);

            RefreshProjectContext(configuration);
            UpdateBuildMessageFilter(m_Context, m_ConfigureLog);

            // The work directory is the new context's intermediate build directory; if the context
            // gives none, CreateDirectory throws and the catch marks the load failed.
            m_WorkDirectory = ((ProjectContext4)m_Context)?.BuildIntermediateDir;
            Directory.CreateDirectory(m_WorkDirectory);
            var generationOptions = new GenerationOptions(ProjectItemSettings.RedundantTargetMode, ProjectItemSettings.SortTargetsByName);
            var loader = new CMakeReplyLoader(m_WorkDirectory, generationOptions, m_Context, Diagnostics2.Log, VisualGDB.Backend.RegularExpressionCollection.Instance.BuildMessages.CMake);
            // A cached reply left by an earlier run fills the tree at once; when there is none the
            // previous model is kept.
            var newData = loader.TryLoadCachedCodeModel(null);
            this.CurrentCodeModel = newData ?? CurrentCodeModel;
            var environment = m_Context.GetSubsystem<EnvironmentService>(false) ?? throw new Exception("Failed to obtain CMake build subsystem");
            var buildDirs = environment.CreateCommandContext(m_Context, ReportOptions.Summary | ReportOptions.Detailed);
            // For local builds without Cygwin the directories become absolute local paths; remote
            // and Cygwin paths are left as the build machine writes them.
            bool isCygwin = m_Context.Toolchain?.Host == PathMode2.Cygwin;
            if (!m_Context.IsRemote && !isCygwin)
            {
                buildDirs.SourceDirectory = System.IO.Path.GetFullPath(buildDirs.SourceDirectory);
                buildDirs.BuildDirectory = System.IO.Path.GetFullPath(buildDirs.BuildDirectory);
            }
            m_CMakeConfiguration = buildDirs;
            m_SourceDirectory = buildDirs.SourceDirectory;

            // The cache is accepted only when all four hold: the reload comes from a configuration
            // change, no debugger port is given, a cached model was found, and CanReuseCache
            // agrees (never in the base). The Loaded state is then set without running CMake.
            if ((mode & ReloadMode.ReloadModeConfigurationChanged) != 0 && debuggerPort == 0 && newData != null && CanReuseCache(newData, buildDirs, configuration))
            {
                m_ConfigureLog?.WriteLine("Cached code model is valid. Skipping reconfiguration...", false, null);
                UpdateState(new ProjectLoadState(NodeMode.Loaded, true));
                return;
            }

            StartCMake(mode, debuggerPort, loader, environment, buildDirs, isCygwin);

        }
        catch (Exception ex)
        {
            m_LastError = ex;
            UpdateState(ProjectLoadState.Create(NodeMode.Failed));
        }
    }

    /// <summary>
    /// Runs CMake for the current context: sets the Loading state, cleans the build directory on
    /// request, builds the client options and configure command, chooses between the file API and
    /// server mode, wires the client's and loader's events, and starts the query. From user
    /// arguments such as "-DA=1 -G X -DB=2" only -DA=1 and -DB=2 become cache definitions, followed
    /// by the configuration's own variables; the file-API client reads only the options' debugger
    /// port.
    /// </summary>
    private void StartCMake(ReloadMode mode, int debuggerPort, CMakeReplyLoader loader, EnvironmentService environment, CMakeConfiguration configuration, bool isCygwin)
    {
        OnBeforeBuild(configuration, m_ConfigureLog);

        // A debugger run shows no status text in the tree; a normal run shows "Loading project
        // structure...".
        if (debuggerPort == 0)
            UpdateState(new ProjectLoadState(NodeMode.Loading, new Dravidor.GUI.WPF.Basics.BasicStatusMessage("Loading project structure...", -1d)));
        else
            UpdateState(new ProjectLoadState(NodeMode.Loading, null));

        // A clean load deletes and recreates the build directory on the build host and regenerates
        // the toolchain file when the configuration uses one, so CMake starts without its old
        // cache.
        if ((mode & ReloadMode.ReloadModeClean) != 0)
        {
            m_ConfigureLog?.WriteLine(string.Format("Deleting {0}...", configuration.BuildDirectory), false, null);
            m_Context.GetCommandRunner(m_Context.BuildHost, false).DeleteDirectoryNow(configuration.BuildDirectory);
            m_Context.GetCommandRunner(m_Context.BuildHost, false).TryCreateDirectory(configuration.BuildDirectory);
            if (configuration.ToolchainFile != null)
                environment.GenerateToolchainFile(m_Context, configuration.ToolchainFile, true);
        }

        // Seeds the CMake client options: only "-D" cache definitions are taken from the user's
        // CMake arguments (after variable expansion), then the build-directory extras are
        // appended; a nonzero debuggerPort enables the debugger port.
        var options = new CMakeServerClient.Options
        {
            SourceDirectory = configuration.SourceDirectory,
            BuildDirectory = configuration.BuildDirectory,
            CacheArguments = KeyValueSplitter.SplitArguments(m_Context.BuildEnv.ExpandVariables(CMakeSettings.CMakeCommand.Arguments))
                .Where(s => s.StartsWith("-D")).Select(CMakeConfiguration.CMakeVariable.FromSingleString).Concat(configuration.Variables).Select(s => s.ToDefinition(false)).ToArray(),
            Generator = CMakeSettings.CMakeMakefileType ?? AppHost.ActionRunner.Settings.CMake.DefaultCMakeGenerator,
            DebuggerPort = debuggerPort
        };

        // Locally (not Cygwin) the command becomes the CMake executable located for the user, who
        // may be prompted to find it.
        var vcr = environment.CreateConfigureCommand(m_Context, configuration, true);
        if (!m_Context.IsRemote && !isCygwin)
            vcr.Command = CcacheOptions.GetCMakePath(CcacheOptions.CMakeLocatorFlag.None, CcacheOptions.LocateMode.Prompt);

        // Identifies the CMake used for this load; a file-API failure is remembered against this
        // pair.
        var fingerprint = new CMakeFileAPIFallbackKey
        {
            Host = m_Context.BuildHost,
            Command = vcr.Command
        };

        // The marker is read only when no key is held in memory; an unreadable marker is ignored
        // and the file API is tried.
        var markerFile = System.IO.Path.Combine(m_WorkDirectory, "CMakeWithoutFileAPI.xml");
        try
        {
            if (!m_ServerModeFallbackKey.HasValue && System.IO.File.Exists(markerFile))
                m_ServerModeFallbackKey = BSPEngine.XmlTools.LoadObject<CMakeFileAPIFallbackKey>(markerFile);
        }
        catch
        {
        }

        // An explicit API setting is always used; Default picks server mode only when the
        // remembered failure matches this host and command, else the file API.
        var api = AppHost.ActionRunner.Settings.CMake.CMakeAPI;
        if (api == VisualGDBSettings.CMakeAPIType.Default)
            api = m_ServerModeFallbackKey.HasValue && m_ServerModeFallbackKey.Value.Equals(fingerprint) ? VisualGDBSettings.CMakeAPIType.ServerAPI : VisualGDBSettings.CMakeAPIType.FileAPI;

        if (api == VisualGDBSettings.CMakeAPIType.FileAPI)
        {
            // In file-API mode the debugger port goes on the configure command line; in server
            // mode it goes through the options.
            if (debuggerPort != 0)
                vcr.AppendArguments("--debug-server-port=" + debuggerPort);
            var dir = vcr.WorkingDirectory;
            if (isCygwin)
                m_Context?.Toolchain?.PrepareCommand(vcr, CygwinShellMode.InteractiveBash);

            // The file-API client runs the configure command through a launcher on the build host
            // and loads replies with the loader; ConfigurationMutex is passed along with whether a
            // debugger port is set.
            m_Client = new CMakeClient2(new ToolLauncher(m_Context.GetCommandRunner(m_Context.BuildHost, false), vcr, dir), loader, ConfigurationMutex, options.DebuggerPort != 0, Diagnostics2.Log);
        }
        else
        {
            ConnectionBase server;
            // Server mode opens a session matching where CMake runs: on the remote build host, in
            // the Cygwin toolchain, or as a local process, each with the configure command's
            // environment.
            if (m_Context.IsRemote)
                server = new RemoteCMakeServerSession(m_Context.GetCommandRunner(m_Context.BuildHost, false), vcr.Command, vcr.Environment);
            else if (isCygwin)
                server = new CygwinCMakeServerSession(m_Context.Toolchain.ToolchainDirectory, vcr.Command, vcr.Environment);
            else
                server = new LocalCMakeServerSession(vcr.Command, vcr.Environment);

            // Automatic reloads are off when the IDE is not interactive or AutoRefreshProject is
            // turned off.
            m_Client = new CMakeServerClient(server, options, m_Context.IsRemote, loader) { DisableAutomaticReload = !AppHost.ActionRunner.IsInteractive || !ProjectItemSettings.AutoRefreshProject };
        }

        // The handler reads m_ConfigureLog when each line arrives, so output goes to whichever
        // configure log is current then and is dropped when there is none.
        m_Client.OutputReceived += (line, isError, action) => m_ConfigureLog?.WriteLine(line, isError, action);
        // Progress is posted to the UI thread; a finished status, or one without text, clears the
        // progress display.
        m_Client.StatusChanged += (sender, args) => AppHost.BeginInvoke(() =>
        {
            if (!args.Finished && !string.IsNullOrEmpty(args.ProgressText))
                AppHost.ActionRunner.ActiveSession?.ReportProgress("CMake: " + args.ProgressText, args.Progress, args.ProgressTotal);
            else
                AppHost.ActionRunner.ActiveSession?.ReportProgress(null, 0, 0);
        });
        // Client errors are only logged here; state changes come from the loader's ErrorRaised
        // handler below.
        m_Client.ErrorOccurred += (sender, args) => ReportError(args.GetException());
        loader.ErrorRaised += (sender, args) =>
        {
            // A CMakeException failure means the file API never replied: the fingerprint is stored in memory
            // and on disk so the next Reconfigure picks server mode, then the reload is queued on
            // the UI dispatcher.
            if (args.Exception is CMakeException)
            {
                m_ServerModeFallbackKey = fingerprint;
                BSPEngine.XmlTools.SaveObject(fingerprint, markerFile);
                m_ConfigureLog?.WriteLine("No reply via CMake file API. Restarting CMake in server mode...", false, null);
                AppHost.BeginInvoke(() => Reconfigure(ReloadMode.ReloadModeDefault, 0));
                return;
            }

            // m_OldCMakeWarningShown makes the old-CMake dialog appear at most once per project instance; it only
            // applies to remote or Cygwin builds.
            if (args.IsCritical && !m_OldCMakeWarningShown)
            {
                if ((m_Context?.IsRemote ?? false) | isCygwin)
                {
                    m_OldCMakeWarningShown = true;
                    AppHost.BeginInvoke(() =>
                    {
                        if (Dialogs2.AskYesNo("Looks like you are using an old CMake build (" + args.Message + ") that does not support CMake Server Mode. The Advanced CMake Project Subsystem requires requires at least CMake 3.8 (3.10+ is recommended for 2-way synchronization). Show more details?"))
                            HelpTopics.OpenHelpTopic(HelpTopics.HelpTopic.OldCMake);
                    });
                }
            }

            // Runs on a worker thread because PrepareServerRestart may upload sources over the
            // network; state changes are marshalled back through AppHost.BeginInvoke.
            new Thread(() =>
            {
                try
                {
                    // A server restart is tried once: only when this load was not already a server
                    // restart and PrepareServerRestart reports that something changed (sources
                    // uploaded or a reload pending); otherwise the loader's error becomes the
                    // failure.
                    if ((mode & ReloadMode.ReloadModeServer) == 0 && PrepareServerRestart())
                        AppHost.BeginInvoke(() => Reconfigure(ReloadMode.ReloadModeServer, 0));
                    else
                    {
                        m_LastError = args.Exception;
                        AppHost.BeginInvoke(SetFailedState);
                    }
                }
                catch (Exception ex)
                {
                    m_LastError = ex;
                    AppHost.BeginInvoke(SetFailedState);
                }
            }).Start();
        };
        // The model handler is attached last, and the query starts only once every handler is in
        // place.
        loader.CodeModelLoaded += OnCodeModelReceived;

        m_Client.BeginQuery(null, false, null);
    }

    /// <summary>
    /// The base never accepts a cached model, so every configuration change runs CMake; a derived
    /// kind can decide from the model, the directories and the configuration.
    /// </summary>
    protected virtual bool CanReuseCache(CodeModelResult model, CMakeConfiguration configuration, BuildConfigurationBase buildConfiguration)
        => false;

    /// <summary>
    /// Replaces the context with one built for the configuration; a null configuration keeps the
    /// current context.
    /// </summary>
    private void RefreshProjectContext(BuildConfigurationBase configuration)
    {
        if (configuration == null)
            return;

        var info = new IDELevelProjectInfoForBuilding();
        FillProjectInfo(info, configuration);
        m_Context?.Dispose();
        m_Context = CreateProjectContext(info);
    }

    /// <summary>
    /// Builds the path context for the project load with a fresh configure log. If the settings
    /// carry a toolchain that has no ID yet, it is registered on the build host, the settings are
    /// committed, and the context is built again without a log and with default flags. A toolchain
    /// ID that names no toolchain found throws, with a message that depends on whether the build is
    /// remote.
    /// </summary>
    private PathSegments CreateProjectContext(IDELevelProjectInfoForBuilding info)
    {
        m_ConfigureLog?.Dispose();
        m_ConfigureLog = CreateLogSink();

        var ctx = new PathSegments(ProjectSettings, AppHost.ActionRunner.Connections, m_ConfigureLog?.Output, PathSegments.ContextKind.Configuration, ContextFlags.ProjectLoad, info);
        if (ProjectSettings.Build is BuildSubsystemSettingsWithToolchain w)
            if (w.Toolchain != null && w.ToolchainID.ID == null)
            {
                w.ToolchainID = AppHost.FrameworkCatalog.Toolchains.RegisterToolchain(ctx.BuildHost, w.Toolchain, ctx.ToolchainType);
                CommitSettingsChange();
                ctx = new PathSegments(ProjectSettings, AppHost.ActionRunner.Connections, null, PathSegments.ContextKind.Configuration, ContextFlags.Default, info);
            }

        if (ctx.Toolchain == null && ctx.ToolchainID.ID != null)
        {
            if (ctx.IsRemote)
                throw new System.Exception($"Missing toolchain: {ctx.ToolchainID.ID} on {ctx.BuildHost.HostName}. Please re-import it via the Linux Project Wizard.");
            throw new System.Exception($"Missing toolchain: {ctx.ToolchainID.ID}. Please install it via VisualGDB Package Manager.");
        }
        return ctx;
    }

    /// <summary>
    /// Opens a configure log of the project in the IDE's build logs, for work that changes the
    /// project's structure outside a build (loading it, a vendor BSP update).
    /// </summary>
    public BuildEnvironment2 CreateLogSink()
        => AppHost.ActionRunner.ActiveSession.OpenBuildLog(BuildLogSinkFactory.CreateBuildLogSink(AdvancedBuildLogSinkRequestType.Configure, ProjectSettings, ProjectFilePath));

    /// <summary>
    /// Hook run by UpdateState before the tree is updated, with the current context, CMake
    /// configuration and load mode; the base does nothing.
    /// </summary>
    protected virtual void OnBeforeStateApplied(PathSegments context, CMakeConfiguration configuration, NodeMode mode) { }

    /// <summary>
    /// Uploads the project's sources to a remote build host so CMake server mode can be started
    /// there; returns false without doing anything for a local build, and true after an upload.
    /// </summary>
    bool UploadSourcesForServer()
    {
        if (m_Context?.IsRemote != true)
            return false;

        m_ConfigureLog?.WriteLine("Uploading sources to the build machine to initialize CMake Server...", false, null);

        var info = new IDELevelProjectInfoForBuilding();
        FillProjectInfo(info, ActiveConfigurationInfo);
        using var bu = new SourceUploadContext(ProjectSettings, AppHost.ActionRunner.Connections, info, m_ConfigureLog?.Output);
        bu.Uploader.UploadSources(false, out _);
        return true;
    }

    bool PrepareServerRestart()
    {
        // Runs first, so the sources are uploaded even when a reload is also pending.
        var wasUploadedWithInterceptors = UploadSourcesForServer();

        // Always clears the pending flag, whatever the upload did.
        var removedCachedInterceptors = Interlocked.Exchange(ref m_ReloadPending, 0) != 0;

        return wasUploadedWithInterceptors || removedCachedInterceptors;
    }

    #endregion

    #region Project update

    private void SetFailedState()
    {
        UpdateState(ProjectLoadState.Create(NodeMode.Failed));
    }

    /// <summary>
    /// Drops the client and marks the project failed; a tree built from an earlier model is kept,
    /// flagged as failed.
    /// </summary>
    public void Stop()
    {
        if (m_Client != null)
        {
            m_Client.Dispose();
            m_Client = null;
        }

        UpdateState(ProjectLoadState.Create(NodeMode.Failed));
    }

    public bool SupportsRemoteDebug()
        => false;

    public void OnPathChanged(string path) { }

    /// <summary>
    /// While loading is in progress, the request is only flagged in m_ReloadPending; PrepareServerRestart later
    /// consumes the flag with Interlocked.Exchange, so a reload requested mid-load forces one
    /// restart instead of being lost.
    /// </summary>
    public virtual void OnReloadRequested()
    {
        if (LoadState.Mode == NodeMode.Loading)
        {
            m_ReloadPending = 1;
            return;
        }

        Reconfigure(ReloadMode.ReloadModeDefault, 0);
    }

    /// <summary>
    /// Property pages get the info of the requested configuration, or of the active one when the
    /// request is not a CMake configuration.
    /// </summary>
    public override IDELevelProjectInfoForPropertyEditing GetPropertyEditingInfo(DeviceInfo requestedConfig = null)
    {
        var info = new IDELevelProjectInfoForPropertyEditing();
        FillProjectInfo(info, requestedConfig as BuildConfigurationBase ?? m_ActiveConfiguration);
        return info;
    }

    /// <summary>
    /// Maps an editor path to the path on the build machine: first with the mapping's third
    /// argument true, then, unless the mapping uses remote Unix paths, with it false; when both
    /// give null it throws with a message for the user.
    /// </summary>
    public string MapLocalPathToRemote(string path)
    {
        var ctx = m_Context;
        if (ctx == null)
            throw new Exception("Failed to map path. Missing project context.");

        string result = ctx.CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(path, ctx.BuildEnv, true);
        if (result != null)
            return result;

        if (ctx.CurrentSourceDirMapping.PathStyle != GDBPathStyle.RemoteUnix)
            result = ctx.CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(path, ctx.BuildEnv, false);

        if (result == null)
            throw new Exception("Don't know how to map " + path + " to the path on the target system. Please select another location.");
        return result;
    }

    /// <summary>
    /// Called when the IDE has loaded the project's configurations: the project's structure is
    /// loaded for the first time.
    /// </summary>
    public virtual void OnConfigurationLoaded()
    {
        Reconfigure(ReloadMode.ReloadModeDefault, 0);
    }

    /// <summary>
    /// Writes an error into the open configure log as stderr lines, one per line of its text;
    /// without a log it goes to the output pane.
    /// </summary>
    private void ReportError(Exception exception)
    {
        if (m_ConfigureLog != null)
        {
            foreach (var line in exception.ToString().Split('\n'))
                m_ConfigureLog?.WriteLine(line, true, null);
            return;
        }

        m_Watcher?.WriteMessage(exception.ToString());
    }

    /// <summary>
    /// Applies the load state to the tree. A new state, if given, is stored first, and a failed
    /// state with a recorded error writes the error out. With a code model, debug-only targets are
    /// injected, renames reconciled with the settings, the macro-target tip updated, IntelliSense
    /// given a new provider, the tree updated and the startup mark moved. Without one, the root
    /// becomes a group node showing the state. Finally the configure log is completed unless the
    /// load failed, and closed once loading is over.
    /// </summary>
    private void UpdateState(ProjectLoadState? newState = null)
    {
        if (newState.HasValue)
            LoadState = newState.Value;

        var state = LoadState.Mode;
        var model = CurrentCodeModel?.Model;
        // The error is written on every call made while the project is failed, not only on the
        // change into that state.
        if (state == NodeMode.Failed && this.m_LastError != null)
            ReportError(this.m_LastError);

        OnBeforeStateApplied(m_Context, m_CMakeConfiguration, state);

        if (model != null)
        {
            bool debugTargetsAdded = false;
            // Injection only happens when the settings list debug-only targets; the flag limits it
            // to one group per update.
            if (ProjectModeSettings.DebugOnlyTargets != null)
            {
                foreach (var group in model.Projects)
                {
                    if (!debugTargetsAdded && ProjectModeSettings?.DebugOnlyTargets != null)
                    {
                        // Debug-only targets are injected into the first group only; earlier
                        // injected entries (with a DebugTarget) are removed first, so repeated
                        // updates do not duplicate them.
                        group.Targets = group.Targets.EnsureNotNull()
                            .Where(t => t.DebugTarget == null)
                            .Concat(ProjectModeSettings.DebugOnlyTargets.Select(d => CreateDebugOnlyTarget(group, d)))
                            .WhereNotNull()
                            .ToArray();
                        debugTargetsAdded = true;
                    }
                }
            }

            // ApplyTargetOverrides returns a renamer when a target's name changed; the startup
            // target, the per-target settings key and the virtual folders follow it. With "app"
            // renamed to "app2", a startup target "app" becomes "app2" and the settings stored
            // under "app" move to "app2", each step saving the project.
            var renamer = EditManager.ApplyTargetOverrides(model, out ProjectStateData renames);
            if (renamer != null)
            {
                if (m_ModeSettings.StartupTarget == CMakeTargetItem.GetTargetName(renamer.OldTarget))
                {
                    m_ModeSettings.StartupTarget = CMakeTargetItem.GetTargetName(renamer.NewTarget);
                    SaveSettings();
                }

                if (TargetSettings.TryGetValue(CMakeTargetItem.GetTargetNameOrEmpty(renamer.OldTarget), out var settings))
                {
                    TargetSettings[CMakeTargetItem.GetTargetNameOrEmpty(renamer.NewTarget)] = settings;
                    TargetSettings.Remove(CMakeTargetItem.GetTargetNameOrEmpty(renamer.OldTarget));
                    SaveSettings();
                }

                if (renamer.RenameItems(m_ModeSettings.VirtualFolders))
                    SaveSettings();
            }

            // The check for targets defined through macros runs only in the edition that allows it
            // and when the global setting asks for it; otherwise HighLevelTip keeps its value.
            if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false) && AppHost.ActionRunner.Settings.CMake.DetectAmbiguousTargets)
                CheckForMacroDefinedTargets(model?.Targets);

            CodeModelProviderBase provider = new IntelliSenseSetupProvider(this, model, m_Context);
            // IntelliSense gets a provider for this model on every update; the flag tells it
            // whether the project is still loading.
            CodeModelUpdater.SetCodeModelProvider(provider, state == NodeMode.Loading);
            bool failed = state == NodeMode.Failed;
            var startup = UpdateTargetModel(model, failed, renames, m_CMakeConfiguration);
            // A failed load that still has a model also brings the output pane forward.
            if (failed)
                GetProjectWatcher(true);

            // The mark moves from the old startup node to the one found in the updated tree, which
            // may be null.
            m_StartupTarget?.SetModified(false);
            m_StartupTarget = startup;
            startup?.SetModified(true);
        }
        else
        {
            // A root that is already a group node is kept and only its children are rebuilt for
            // the state.
            if (!(m_RootNode is CMakeGroupNode))
            {
                m_RootNode = new CMakeGroupNode(this);
                OnRootNodeReplaced();
            }
            (m_RootNode as CMakeGroupNode)?.BuildChildren(state);
        }

        if (state != NodeMode.Failed)
            m_ConfigureLog?.Complete();

        // Once the state is Loaded or Failed the configure log is disposed, so a later load opens
        // a new one in CreateProjectContext.
        if (state != NodeMode.Loading)
        {
            m_ConfigureLog?.Dispose();
            m_ConfigureLog = null;
        }
    }

    /// <summary>
    /// A target that the check for targets defined by macros leaves out (a kind of project knows
    /// targets of its own statements that are not meant to be edited); the base leaves none out.
    /// </summary>
    protected virtual bool IsTargetExcludedFromAmbiguity(ProjectModel2.ProjectTarget target) => false;

    /// <summary>
    /// Decides whether to show the tip about targets defined via macros. Only static libraries,
    /// shared libraries and executables count, minus excluded ones and those without a type. A
    /// target without a backtrace file is unknown; one with a file but no matched definition is not
    /// editable. The tip shows when not-editable targets exceed half of the known ones, in integer
    /// division: 5 counted, 1 unknown and 3 not editable gives 3 &gt; 2, so it appears.
    /// </summary>
    private void CheckForMacroDefinedTargets(IEnumerable<ProjectModel2.ProjectTarget> targets)
    {
        int total = 0;
        int notEditable = 0;
        int unknown = 0;
        foreach (var target in targets.EnsureNotNull())
        {
            var type = target.RawModel?.type;
            if (type == null || IsTargetExcludedFromAmbiguity(target))
                continue;

            if (type == "STATIC_LIBRARY" || type == "SHARED_LIBRARY" || type == "EXECUTABLE")
            {
                total++;
                // A target whose statement the build reports but no target definition knows (a
                // custom macro) cannot be edited.
                var source = target.BacktraceEntries?.FirstOrDefault().RawFilePath;
                if (source == null)
                    unknown++;
                else if (target.BuildRule?.Definition == null)
                    notEditable++;
            }
        }

        if (notEditable > 0 && notEditable > (total - unknown) / 2)
            HighLevelTip = new HighLevelFixTip();
        else
            HighLevelTip = null;
    }

    /// <summary>
    /// Updates the tree for the model: an existing ProjectItem2 root that accepts the model through
    /// UpdateFilter is kept; otherwise a new root is built and announced. The startup target is
    /// then looked up by name in the updated tree.
    /// </summary>
    protected virtual CMakeTargetItem UpdateTargetModel(ProjectModel2 model, bool failed, ProjectStateData renames, CMakeConfiguration configuration)
    {
        if ((m_RootNode as ProjectItem2)?.UpdateFilter(model) != true)
        {
            m_RootNode = new ProjectItem2(this, model);
            OnRootNodeReplaced();
        }

        var root = m_RootNode as ProjectItem2;
        // Written only when it differs, so an unchanged state does not touch the tree.
        if (root.IsFailed != failed)
            root.IsFailed = failed;

        return FindStartupTarget();
    }

    /// <summary>
    /// The target of the tree that the project starts: the one saved as the startup target, else
    /// the first executable (null when there is neither).
    /// </summary>
    protected CMakeTargetItem FindStartupTarget()
    {
        var targets = EnumerateTargets(m_RootNode).ToArray();
        var startup = targets.FirstOrDefault(IsStartupTarget);
        if (startup == null)
            startup = targets.FirstOrDefault(t => t.IsExecutable);
        return startup;
    }

    /// <summary>
    /// Opens the file's location through the query builder; force is passed on unchanged.
    /// </summary>
    public void ShowSourceFile(BrowseSettings file, bool force = false)
    {
        QueryBuilder.Append(file.GetLocation(), force);
    }

    /// <summary>
    /// Refreshes the tree and then asks the code model updater for an update.
    /// </summary>
    public virtual void OnProjectLoaded()
    {
        ScheduleReload(false);
        CodeModelUpdater.Update(true);
    }

    /// <summary>
    /// Copies the in-memory tree settings and every per-target setting into the mode settings
    /// before writing, so TargetSettings is where the file takes them from.
    /// </summary>
    void IProjectSettingsSaver.SaveSettingsTo(string fileName, bool updateSavedFileName)
    {
        m_ModeSettings.ProjectItemSettings = ProjectItemSettings;
        m_ModeSettings.TargetSpecificSettings = TargetSettings.Values.ToArray();
        SaveSettingsAs(fileName, updateSavedFileName);
    }

    /// <summary>
    /// Saves the project's settings to its own file, with the tree and per-target settings stored
    /// into its mode settings first.
    /// </summary>
    public override void SaveSettings()
        => ((IProjectSettingsSaver)this).SaveSettingsTo(ProjectSettings.SavedFileName, true);

    protected override void SaveSettingsAs(string fileName, bool updateSavedFileName)
    {
        // The main CMake target in the build settings is kept equal to the startup target on every
        // save.
        if (ProjectSettings.Build is CMakeBuildSubsystemSettings cmake)
            cmake.MainCMakeTarget = m_ModeSettings.StartupTarget;
        base.SaveSettingsAs(fileName, updateSavedFileName);
    }

    #region Debugging

    public bool IsCMakeConfiguration(DeviceInfo configuration)
        => configuration is BuildConfigurationBase;

    public BuildConfigurationBase ActiveConfigurationInfo => m_ActiveConfiguration;

    /// <summary>
    /// Starts a launch for the startup target: programOnly runs only the programming step,
    /// otherwise a debug session is opened.
    /// </summary>
    public void SetConfiguration(DeviceInfo configuration, bool programOnly)
        => LaunchDebugSession(configuration, programOnly, false, null);

    // 016 ConfigProvider's QueryDebugLaunch and DebugLaunch (true: without the debugger) reach the two above here.
    bool DebugLaunchProvider.IsConfigurationSupported(DeviceInfo cfg) => IsCMakeConfiguration(cfg);
    void DebugLaunchProvider.StartDebugSession(DeviceInfo cfg, bool startupDebugging) => SetConfiguration(cfg, startupDebugging);

    /// <summary>
    /// Debug info for the startup target of the active configuration; FillDebugInfo throws when
    /// there is none.
    /// </summary>
    public sealed override VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging GetDebuggingInfo()
    {
        var result = new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging();
        FillDebugInfo(result, ActiveConfigurationInfo, m_StartupTarget);
        return result;
    }

    /// <summary>
    /// Launches the chosen target (or the startup target): pending settings are committed, launch
    /// info filled, the debug settings checked against the target variables with offers to change
    /// them, and then either programming runs on a worker thread or a debug session opens.
    /// </summary>
    internal void LaunchDebugSession(DeviceInfo configuration, bool programOnly, bool withoutDebugging, CMakeTargetItem target)
    {
        var buildConfiguration = configuration as BuildConfigurationBase;

        var settings = new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging();
        if (base.SettingsChangePending)
        {
            CommitSettingsChange();
            base.SettingsChangePending = false;
        }

        FillLaunchInfo(target, buildConfiguration, settings);

        if (ProjectSettings.Debug is DirectDebugSubsystemSettingsBase dsssb)
        {
            // Offered only when the debugged program is set to something other than $(TargetPath)
            // or $(SelectedCMakeTarget), the launch is not a Python one, and the user confirms;
            // the program is then set to $(TargetPath).
            if (dsssb.LaunchGDBSettings is GDBLaunchParametersWithMainEXE mpt
                && mpt.DebuggedProgram != null && mpt.DebuggedProgram != "$(TargetPath)" && mpt.DebuggedProgram != "$(SelectedCMakeTarget)"
                && !(mpt is GDBLaunchParametersPython)
                && Dialogs2.Confirm("The project debug settings are not configured to debug the startup or selected target. Do you want to fix the debug settings?"))
            {
                mpt.DebuggedProgram = "$(TargetPath)";
                CommitSettingsChange();
            }

            // Unless the check was suppressed, a working directory or arguments not set to the
            // per-target variables trigger an offer: Yes sets both variables; any other answer
            // with "Don't show this message again" ticked only suppresses the check from then on.
            if (dsssb.LaunchGDBSettings is GDBLaunchParametersNewInstance mpt2
                && !dsssb.SuppressArgumentVariablesCheck
                && (mpt2.WorkingDirectory != "$(SelectedCMakeTargetLaunchDir)"
                    || mpt2.ProgramArguments != "$(SelectedCMakeTargetArgs)"))
            {
                var amb = new AdvancedMessageBox("The project debug settings are not configured to inherit the per-target working directory/program arguments specified via VS Properties. Do you want to fix the debug settings?", DefaultConfigurationName
                   , AdvancedMessageBox.MessageBoxImageType.Question, "Don't show this message again", System.Windows.Forms.DialogResult.Yes, System.Windows.Forms.DialogResult.No);
                amb.ShowDialog();
                if (amb.PressedButtonResult is System.Windows.Forms.DialogResult dr && dr == System.Windows.Forms.DialogResult.Yes)
                {
                    mpt2.WorkingDirectory = "$(SelectedCMakeTargetLaunchDir)";
                    mpt2.ProgramArguments = "$(SelectedCMakeTargetArgs)";
                    SaveSettings();
                    CommitSettingsChange();
                }
                else if (amb.CheckBoxIsChecked)
                {
                    dsssb.SuppressArgumentVariablesCheck = true;
                    SaveSettings();
                    CommitSettingsChange();
                }
            }

        }

        var flo = new GDBSessionLaunchOptions { MainSettingsFile = new ProjectSettingsFileInfo(ProjectSettings.SavedFileName), ProjectInfo = settings };

        if (programOnly)
        {
            // Declared outside the thread body so the error window can reach the debugger of the
            // failed run.
            DebugLaunchContext runner = null;
            new Thread(() =>
            {
                try
                {
                    using (runner = new DebugLaunchContext(ProjectSettings, AppHost.ActionRunner.Connections, flo, null, LaunchMode.Default, PathSegments.ContextKind.Default))
                    {
                        var waiter = new ProgrammingLogCollector();
                        runner.GDB.OutputStreamListener = waiter;
                        runner.ExecuteProgramming(waiter);
                    }
                }
                catch (Exception ex)
                {
                    // Errors are shown on the UI thread; a cancellation gets only the message,
                    // other errors also the debugging-failed window.
                    AppHost.BeginInvoke(() =>
                    {
                        Dialogs2.ShowError(ex);
                        if (!(ex is OperationCanceledException))
                            AppHost.ShowDialog(new DebuggingFailedWindow(ex, runner?.GDB));
                    });
                }
            }).Start();
        }
        else
            AppHost.ActionRunner.ActiveSession.OpenGDBSession(flo, withoutDebugging);

    }

    /// <summary>
    /// The debugger setups that the project's settings list, as the custom-shortcut commands of a
    /// target's node (null: the project node, which debugs the startup target): each starts
    /// debugging the target with its setup.
    /// </summary>
    public DynamicCommandItem[] CreateDebuggerSetups(CMakeTargetItem target)
        => ProjectSettings?.DebuggerSetups.EnsureNotNull().Select(setup => (DynamicCommandItem)new DebuggerSetupCommand(this, target, setup)).ToArray();

    /// <summary>
    /// Starts a debug session with one of the alternate debugger setups for the target, in the
    /// active configuration; an embedded-attach setup attaches instead of starting the program.
    /// </summary>
    void StartDebuggerSetup(CMakeTargetItem target, AlternateDebuggerSetup setup)
    {
        var info = new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging();
        FillLaunchInfo(target, m_ActiveConfiguration, info);
        var options = new GDBSessionLaunchOptions
        {
            MainSettingsFile = new ProjectSettingsFileInfo(ProjectSettings.SavedFileName),
            ProjectInfo = info,
            DebuggerSetupName = setup.CommandName,
        };
        if (setup.EmbeddedAttach)
            options.SpecialStartMode = ZalmeZa.Debugging.DebugSessionStartMode.Attach;
        AppHost.ActionRunner.ActiveSession.OpenGDBSession(options, false);
    }

    /// <summary>
    /// A per-target command for one debugger setup, labelled with the setup's command name.
    /// </summary>
    class DebuggerSetupCommand : DynamicCommandItem
    {
        readonly CMakeProject _Project;
        readonly CMakeTargetItem _Target;
        readonly AlternateDebuggerSetup _Setup;

        public DebuggerSetupCommand(CMakeProject project, CMakeTargetItem target, AlternateDebuggerSetup setup)
        {
            _Project = project;
            _Target = target;
            _Setup = setup;
        }

        public void Execute() => _Project.StartDebuggerSetup(_Target, _Setup);

        public override string ToString() => _Setup.CommandName;
    }

    /// <summary>
    /// Whether a file of the tree can be copied into the project directory to be edited there
    /// (the copy of a BSP's or framework's file that an embedded project makes).
    /// </summary>
    public virtual bool CanExecuteOperation(SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode file) => false;

    /// <summary>
    /// The base has no files to copy, matching CanExecuteOperation returning false.
    /// </summary>
    public virtual void ApplyOperation(SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode file)
        => throw new NotSupportedException("Only the files of a BSP or framework can be copied into the project directory");

    /// <summary>
    /// Chooses the target to launch: the given one, else the startup target. With neither and a
    /// Python launch, the first target in the tree is used, and First throws if the tree has no
    /// targets. With still none, CMakeProjectException is thrown.
    /// </summary>
    protected virtual void FillLaunchInfo(CMakeTargetItem target, BuildConfigurationBase configuration, IDELevelProjectInfoForDebugging info)
    {
        var startup = target ?? m_StartupTarget;
        if (startup == null)
            if (((ProjectSettings.Debug as DirectDebugSubsystemSettingsBase)?.LaunchGDBSettings) is GDBLaunchParametersPython)
                startup = EnumerateTargets(m_RootNode).First();

        if (startup == null)
            throw new CMakeProjectException($"No startup target defined for CMake project. Please define a startup target by right-clicking on it.");

        FillDebugInfo(info, configuration, startup);
    }

    #endregion

    public void OnDebugSessionStart(DeviceInfo configuration) { }

    /// <summary>
    /// Yields targets depth-first in tree order; a node that is not a target is searched through
    /// its children.
    /// </summary>
    protected static IEnumerable<CMakeTargetItem> EnumerateTargets(AnalysisResult node)
    {
        // A CMakeTargetItem ends the descent unless it is an EspIdfMainItem, whose children may hold more
        // targets.
        var target = node as CMakeTargetItem;
        if (target != null)
        {
            yield return target;
            if (!(target is EspIdfMainItem))
                yield break;
        }

        foreach (var child in node.Children2.EnsureNotNull())
            foreach (var t2 in EnumerateTargets(child))
                yield return t2;
    }

    public CMakeBuildSubsystemSettings.CMakeProjectModeSettings.CMakeProjectItemSettings ProjectItemSettings { get => m_ModeSettings.ProjectItemSettings; set => m_ModeSettings.ProjectItemSettings = value; }
    public ProjectItemFactory SourceFileSettings { get => m_ItemFactory; protected set => m_ItemFactory = value; }

    /// <summary>
    /// The folder of the CMake source directory from the last reconfigure.
    /// </summary>
    public override BrowseSettings ProjectLocation => this.GetBrowseSettings(this.m_SourceDirectory);

    #region Parsing cache file

    internal CodeModelResult CurrentCodeModel { get => m_CodeModel; set => m_CodeModel = value; }

    /// <summary>
    /// The startup target's node; when none was chosen and orFirstExecutable is set, the first
    /// executable target (the one a launch without a choice debugs).
    /// </summary>
    public CMakeTargetItem GetStartupTarget(bool orFirstExecutable)
        => m_StartupTarget ?? (orFirstExecutable ? TargetNodes.FirstOrDefault(t => t.IsExecutable) : null);

    /// <summary>
    /// The startup target as the project's properties edit it (the executable targets to choose
    /// from).
    /// </summary>
    public IValueEditor StartupTargetEditor => m_StartupTargetProvider;

    /// <summary>
    /// The CMake files of the last code model (shown under a project that failed to load, so that
    /// its CMakeLists.txt can be opened and fixed); null before any model was read.
    /// </summary>
    public CMakeListsFile GetCMakeFileApiInput() => CurrentCodeModel?.Files;

    /// <summary>
    /// The project's node in the tree: the project-wide folders under it (CMake files, natvis
    /// files) are told apart by its label.
    /// </summary>
    public override AnalysisResult CurrentConfigurationNode => m_RootNode;

    /// <summary>
    /// Makes the synthetic executable for a debug-only entry: its build and source directories are
    /// the file's folder ("/" when there is none) and its name is the file name, so "/opt/app/run"
    /// gives folder "/opt/app" and name "run". An entry with no path gives null, which UpdateState
    /// drops.
    /// </summary>
    ProjectModel2.ProjectTarget CreateDebugOnlyTarget(ProjectModel2.CMakeConfig project, DebugOnlyTarget debugTarget)
    {
        if (string.IsNullOrEmpty(debugTarget?.Path))
            return null;

        var bd = MeldeTia.Tools.DataExtensions.ReplaceIfNullOrEmpty(PathUtil2.ParentDirectory(debugTarget.Path), "/");
        return new ProjectModel2.ProjectTarget(project, new Dravidor.ProjectSystems.CMake.Session.CMakeServerMessage.Reply.CMakeServerCodeModel.Target { buildDirectory = bd, sourceDirectory = bd, type = "EXECUTABLE", name = Path.GetFileName(debugTarget.Path), fullName = Path.GetFileName(debugTarget.Path), artifacts = new[] { debugTarget.Path } }) { DebugTarget = debugTarget, OutputPath = debugTarget.Path };
    }

    #endregion

    #endregion

    /// <summary>
    /// Creates a new output sink on each call; null without an active session.
    /// </summary>
    public ILineSink GetProjectWatcher(bool activate = true)
        => AppHost.ActionRunner.ActiveSession?.CreateOutputSink(NodeExpansionMode.Collapsed, activate);
    public override DeviceInfo ActiveConfiguration => m_ActiveConfiguration;
    /// <summary>
    /// True only when a context exists and says the output must be deployed.
    /// </summary>
    public bool IsRemoteBuild => m_Context?.NeedsDeployment == true;
    /// <summary>
    /// Needs a context, so it cannot be read before the first reconfigure.
    /// </summary>
    public RemoteHostSettings RemoteHost => m_Context.BuildHost;

    CMakeCache m_Cache;

    /// <summary>
    /// The CMake cache of the code model last received (null before the first one), made once per model.
    /// </summary>
    public IArtifactSource CMakeCache
    {
        get
        {
            var model = m_CodeModel;
            if (model?.Cache == null)
                return null;
            var cache = m_Cache;
            // A new wrapper is made only when the model's cache object differs from the wrapped
            // one, so repeated reads for the same model share one.
            if (cache == null || cache.Source != model.Cache)
                m_Cache = cache = new CMakeCache(model.Cache);
            return cache;
        }
    }

    /// <summary>
    /// Null without a cache; entries without a name are left out.
    /// </summary>
    public PropertyDictionary.KeyValue[] CacheEntries => m_CodeModel?.Cache?.entries?.Select(e => new PropertyDictionary.KeyValue { Key = e.name, Value = e.value })?.Where(e => e.Key != null)?.ToArray();

    public override SccInformation SourceControlInfo
    {
        get => this.ProjectModeSettings.SourceControl;
        // Setting source control info saves the project immediately.
        set { this.ProjectModeSettings.SourceControl = value; this.SaveSettings(); }
    }

    public Type ProjectTypeInfo
        => null;

    #region ITargetMatcher implementation

    /// <summary>
    /// Target matching and editing go through the edit manager.
    /// </summary>
    IProjectWriter<ProjectModel2.ProjectTarget> ITargetMatcher<ProjectModel2.ProjectTarget>.Matcher => EditManager;

    public PathKind SourceTreeMode { get; } = PathKind.Relative;

    /// <summary>
    /// Built from the current tree settings on each read.
    /// </summary>
    public SortOptions SourceTreeOptions => new SortOptions { Sort = ProjectItemSettings.SortSourcesByName, MergeSingleFolders = ProjectItemSettings.FoldSingleItemPathLevels };

    /// <summary>
    /// An editor over the project settings with the active configuration's property info.
    /// </summary>
    public override ProjectConfiguration CreateProjectEditor()
    {
        return new ProjectConfiguration(this.ProjectSettings, null, GetPropertyEditingInfo(null), false, null, ContextFlags.Default);
    }

    /// <summary>
    /// The directory a target's sources are grouped under: a relative path is appended to the
    /// target's source directory; without one, either the source directory itself or, with
    /// useSourceDirectory, the folder its sources share. Sources all in "src" give the source
    /// directory joined with "src". No sources, or any exception, give the source directory.
    /// </summary>
    public virtual string MatchesTarget(ProjectModel2.ProjectTarget target, string relativePath, bool useSourceDirectory)
    {
        if (!relativePath.IsNullOrEmpty())
            return target.SourceDirectory + "/" + relativePath;
        if (!useSourceDirectory)
            return target.SourceDirectory;
        try
        {
            var unique = target.SourceFilePaths.Select(x => PathUtil2.ParentDirectory(x.Path)).Distinct().ToArray();
            if (unique.Length == 1)
                return PathUtil2.Combine(target.SourceDirectory, unique[0]);
            if (unique.Length > 1)
            {
                // A common prefix is taken from the shortest directory when every other directory
                // starts with it. Example: "src" and "src/x" give "src"; "src" and "lib" give no
                // shared prefix, so the group path stays target.SourceDirectory.
                var shortestFirst = unique.OrderBy(s => s.Length).ToArray();
                if (shortestFirst.Skip(1).FirstOrDefault(s => !s.StartsWith(shortestFirst[0])) == null)
                    return PathUtil2.Combine(target.SourceDirectory, shortestFirst[0]);
            }
        }
        catch
        {
        }
        return target.SourceDirectory;
    }

    #endregion

    #region High-level bookkeeping

    /// <summary>
    /// For CMake targets the answer is always true, even when no folder exists and create is false
    /// (folder is null then); other build targets go to the base.
    /// </summary>
    public override bool TryGetVirtualFolder(BuildTarget buildTarget, out VirtualSourceFolder folder, bool create = false)
    {
        if (buildTarget is ProjectModel2.ProjectTarget target)
        {
            // Per-target settings are keyed by target name, with "" for unnamed targets; a missing
            // entry is created only when create is true.
            if (TargetSettings.TryGetValue(CMakeTargetItem.GetTargetNameOrEmpty(target) ?? "", out var ts))
            {
                folder = ts.RootVirtualSourceFolder;
                if (folder == null && create)
                    folder = ts.RootVirtualSourceFolder = new VirtualSourceFolder();
            }
            else
            {
                if (create)
                    TargetSettings[CMakeTargetItem.GetTargetNameOrEmpty(target)] = new CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings { RootVirtualSourceFolder = (folder = new VirtualSourceFolder()), TargetID = CMakeTargetItem.GetTargetNameOrEmpty(target) };
                else
                    folder = null;
            }

            return true;
        }

        return base.TryGetVirtualFolder(buildTarget, out folder, create);
    }

    public override string GetItemDisplayName(object item)
    {
        if (item is SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode x)
            return x.DisplayName;
        return base.GetItemDisplayName(item);
    }

    /// <summary>
    /// Builds a results node for one backtrace entry from the line's text, taken from the open
    /// editor when the file is open, else from a parse context; it throws when the entry has no
    /// path, the file cannot be read, or the line is missing.
    /// </summary>
    public LanguageServiceInterfaces.ISymbolFindResultsNode CreateSymbolFindResult(Dravidor.PropertyEngine.TargetBacktraceEntry entry)
    {
        var p = GetBrowseSettings(entry.RawFilePath);
        var path = p.GetLocation();
        if (!path.HasPath)
            throw new Exception("Backtrace entry contains no path");
        var lines = (QueryBuilder.GetOpenDocument(path)?.Lines ?? QueryBuilder.GetParseContext(path, false)?.Lines) ?? throw new Exception($"Failed to open {path}");
        // The lookup uses the zero-based number; the message shows the one-based LineNumber.
        var text = lines.TryGet(entry.ZeroBasedLineNumber) ?? throw new Exception($"No line {entry.LineNumber} in {path}");

        return new SymbolFindResultNode(entry, p, text);
    }

    /// <summary>
    /// Shows where the target is defined: each statement of its backtrace (the line of the CMake
    /// file that made it, and the calls that led there) in the symbol results window.
    /// </summary>
    public void ShowTargetBacktrace(ProjectModel2.ProjectTarget target)
    {
        AppHost.ActionRunner.ActiveSession?.PresentSymbolResults(new CMakeBacktraceProvider(target?.BacktraceEntries ?? new Dravidor.PropertyEngine.TargetBacktraceEntry[0], this));
    }

    #region Command-line arguments

    /// <summary>
    /// Program arguments as the launch uses them: when the launch parameters refer to
    /// $(SelectedCMakeTargetArgs) and there is a startup target, that target's arguments (empty
    /// when unset); otherwise the raw launch setting, which is null for other kinds of debug
    /// settings.
    /// </summary>
    public string GetProgramArguments()
    {
        string argsStr = (this.ProjectSettings?.Debug as DirectDebugSubsystemSettingsBase)?.LaunchGDBSettings is GDBLaunchParametersNewInstance debugParams ? debugParams.ProgramArguments : null;
        if (argsStr == "$(SelectedCMakeTargetArgs)")
        {
            string startSelectedTarget = this.m_StartupTarget?.TargetName;
            if (startSelectedTarget != null)
                return TargetSettings.GetOrDefault(startSelectedTarget).Debug.Arguments ?? "";
        }

        return argsStr;
    }

    /// <summary>
    /// Sets program arguments where the launch reads them: in the startup target's settings when
    /// the launch uses the per-target variable, else in the launch parameters. Both paths save and
    /// return the previous value; with no launch parameters the old value is null and the result
    /// false.
    /// </summary>
    public bool TrySetProgramArguments(string arguments, out string oldArguments)
    {
        var dp = this.ProjectSettings?.Debug is DirectDebugSubsystemSettingsBase d && d.LaunchGDBSettings is GDBLaunchParametersNewInstance debugParams ? debugParams : null;
        if (dp?.ProgramArguments == "$(SelectedCMakeTargetArgs)")
        {
            string startSelectedTarget = this.m_StartupTarget?.TargetName;
            if (startSelectedTarget != null)
            {
                var ts = TargetSettings.GetOrDefault(startSelectedTarget);
                oldArguments = ts.Debug.Arguments;
                ts.Debug.Arguments = arguments;
                // Stored back under the same name so the entry is in the dictionary before saving.
                TargetSettings[startSelectedTarget] = ts;

                this.m_StartupTarget?.DebugSettingsObject?.UpdateDebugArgs(arguments);
                SaveSettings();
                return true;
            }
        }

        if (dp != null)
        {
            oldArguments = dp.ProgramArguments;
            dp.ProgramArguments = arguments;
            SaveSettings();
            return true;
        }

        oldArguments = null;
        return false;

    }

    #endregion

    #region Bookkeeping for target configuration tracking

    /// <summary>
    /// Collects the distinct configuration and platform names; null names are skipped.
    /// </summary>
    static void CollectPlatformsAndConfigurations(IEnumerable<DeviceInfo> configurations, out HashSet<string> platforms, out HashSet<string> configurationNames)
    {
        platforms = new HashSet<string>();
        configurationNames = new HashSet<string>();
        foreach (var bp in configurations)
        {
            if (bp.ImplicitConfigurationName != null)
                configurationNames.Add(bp.ImplicitConfigurationName);
            if (bp.ImplicitPlatformName != null)
                platforms.Add(bp.ImplicitPlatformName);
        }
    }

    /// <summary>
    /// Runs the configuration dialog over the current set, with the default configurations and the
    /// single default platform as choices, and applies the result only when the dialog reports a
    /// change.
    /// </summary>
    public bool SyncConfigurations()
    {
        var rci = new RuntimeConfigurationSet(configurationSource, DefaultConfigurations, new[] { DefaultConfigurationName });

        var newCfg = ShowConfigurationDialog(rci, out var changed);

        if (changed)
            ApplySolutionChanges(newCfg);

        return changed;
    }

    /// <summary>
    /// Takes the configurations that the configuration manager or the presets editor made (null
    /// or empty: the default set), saves them, and offers to add and remove the solution's
    /// configurations and platforms to match.
    /// </summary>
    public void ApplySolutionChanges(List<VisualGDBConfiguration> configurations)
    {
        // Compares the project's names before and after the update, and against the solution's
        // names: added configurations skip those the solution already has, added platforms are all
        // new project platforms, and removals are offered only for names the solution has. With
        // Debug and Release before, Debug, Release and Test after, and a solution with Debug and
        // Release, only "Add the 'Test' configuration" is offered.
        CollectPlatformsAndConfigurations(configurationSource.Configurations, out var initialPlatforms, out var initialConfigurations);
        UpdateConfigurations(configurations);

        CollectPlatformsAndConfigurations(configurationSource.Configurations, out var newPlatforms, out var newConfigs);

        CollectPlatformsAndConfigurations(AppHost.ActionRunner.ActiveSession.SolutionConfigurations, out var dPlatforms, out var dConfigs);

        var addedPlatforms = newPlatforms.Except(initialPlatforms).ToArray();
        var addedConfigs = newConfigs.Except(initialConfigurations).Except(dConfigs).ToArray();
        var removedPlatforms = initialPlatforms.Except(newPlatforms).Intersect(dPlatforms).ToArray();
        var removedConfigs = initialConfigurations.Except(newConfigs).Intersect(dConfigs).ToArray();

        if (addedConfigs.Length != 0 || addedPlatforms.Length != 0 || removedConfigs.Length != 0 || removedPlatforms.Length != 0)
        {
            var strs = addedPlatforms.Select(s => $"\tAdd the '{s}' platform").Concat(
                addedConfigs.Select(s => $"\tAdd the '{s}' configuration")).Concat(
                removedPlatforms.Select(s => $"\tRemove the '{s}' platform")).Concat(
                removedConfigs.Select(s => $"\tRemove the '{s}' configuration"));

            // The project has already been saved by UpdateConfigurations; declining here only
            // leaves the solution as it is.
            if (Dialogs2.Confirm($"Do you want to apply the following changes to the solution:\r\n{string.Join("\r\n", strs.ToArray())}"))
                AppHost.ActionRunner.ActiveSession.UpdateSolutionConfigurations(addedPlatforms, addedConfigs, removedPlatforms, removedConfigs);
        }
    }

    /// <summary>
    /// Stores the project's configurations and saves the project (the solution's configurations
    /// are left as they are).
    /// </summary>
    protected void UpdateConfigurations(List<VisualGDBConfiguration> configurations)
    {
        // An empty list is stored as null, so CreateConfigurations falls back to the defaults.
        if (configurations.IsNullOrEmpty())
            ProjectSettings.Configurations = null;
        else
            ProjectSettings.Configurations = configurations;

        // Update on the same set object raises its added and removed events for the changed names.
        m_Configurations.Update(CreateConfigurations());
        SaveSettings();
    }

    protected virtual List<VisualGDBConfiguration> ShowConfigurationDialog(RuntimeConfigurationSet runtimeConfigurations, out bool changed)
        => VisualGDB.GUI.Portable.AdvancedConfigurationManagerDialog.Run(this, runtimeConfigurations, out changed);

    #endregion

    #region Navigation

    /// <summary>
    /// Reloads unless a refresh is already running; the BeginRefresh here is ended by StopRefresh
    /// when a code model arrives, so requests made meanwhile do not start another reload.
    /// </summary>
    public void ReloadConfigurations()
    {
        QueryBuilder.Filter(null);

        if (!EditManager.IsRefreshing)
        {
            EditManager.BeginRefresh();
            Reconfigure(ReloadMode.ReloadModeDefault, 0);
        }
    }

    /// <summary>
    /// The configurations a project has when its settings list none; the platform name of its
    /// configurations when they name none (also the title of its message boxes).
    /// </summary>
    public static readonly string[] DefaultConfigurations;
    public const string DefaultConfigurationName = VisualGDBVersion.Constants.ProductName;

    /// <summary>
    /// The build variables that the selected target's path, arguments and working directory are
    /// handed to the debugger under.
    /// </summary>
    const string ConfigurationVariable = "SelectedCMakeTarget";
    const string ArgumentsVariable = "SelectedCMakeTargetArgs";
    const string WorkingDirectoryVariable = "SelectedCMakeTargetLaunchDir";

    /// <summary>
    /// The standard CMake build types; configurations are made from them when the settings list
    /// none.
    /// </summary>
    static CMakeProject()
    {
        DefaultConfigurations = new string[] { "Debug", "Release", "RelWithDebInfo", "MinSizeRel" };
    }

    #endregion

    #region Discovering headers

    /// <summary>
    /// Runs header discovery for the model present when the thread starts, logging any failure;
    /// OnHeadersDiscovered is posted to the UI thread in every case, including when there was no
    /// model.
    /// </summary>
    private void DiscoverHeadersInBackground()
    {
        try
        {
            var cm = m_CodeModel?.Model;
            if (cm == null)
                return;

            DiscoverHeaders(cm);
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, $"failed to discover headers for targets");
        }
        finally
        {
            AppHost.BeginInvoke(OnHeadersDiscovered);
        }
    }

    /// <summary>
    /// Opens a file chosen on the build host; only for projects with a direct remote file system,
    /// and a cancelled dialog opens nothing.
    /// </summary>
    public void OpenRemoteFile()
    {
        if (RemoteFileSystem == null)
            throw new Exception("This command is only supported for projects configured to access remote filesystem directly via SSH");

        string path;
        using (var runner = AppHost.ActionRunner.Connections.Connect(m_Context.BuildHost, ConnectionMode.Default, null))
            path = AppHost.ShowRemoteFileDialog(runner, null, null, null, Dravidor.GUI.Portable.Services.FileDialogType.Open);
        if (path != null)
            QueryBuilder.Append(this.GetBrowseSettings(path).GetLocation(), false);
    }

    /// <summary>
    /// UTILITY targets are left out of header discovery; every other type, and a null target,
    /// counts as buildable.
    /// </summary>
    protected virtual bool IsBuildableTarget(ProjectModel2.ProjectTarget target)
    {
        if (target?.RawModel.type == "UTILITY")
            return false;
        return true;
    }

    /// <summary>
    /// Finds the header and resource files of each buildable target and stores them on the target.
    /// Directory listings are cached by directory and recursion for the whole pass, so targets
    /// sharing a folder list it once. A failure in one target is logged and the next target is
    /// tried.
    /// </summary>
    private void DiscoverHeaders(ProjectModel2 model)
    {
        if (model == null)
            return;

        Dictionary<SearchDirectoryKey, string[]> listings = new Dictionary<SearchDirectoryKey, string[]>();

        using (Diagnostics2.Log.Measure("Locating headers for CMake targets...", -1))
        {
            foreach (var target in model.Targets)
            {
                try
                {

                    if (!IsBuildableTarget(target))
                        continue;

                    var discoverySpecs = new List<HeaderDiscoveryBase>();
                    HeaderDirectoryDiscovery autoDiscovery = null;
                    var sourceFolder = new FolderInfo(target.SourceDirectory, PathKind.Directory);

                    // The project default applies unless the target's settings name a mode other
                    // than AsGlobalSettings.
                    var headerDiscoveryMode = ProjectModeSettings.DefaultHeaderDiscoveryMode;
                    string[] wellKnownIncludeDirectories = null;

                    if (TargetSettings.TryGetValue(CMakeTargetItem.GetTargetNameOrEmpty(target), out var settings))
                    {
                        wellKnownIncludeDirectories = settings.AlternateHeaderDirectories;
                        if (settings.HeaderDiscoveryMode != CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.AsGlobalSettings)
                            headerDiscoveryMode = settings.HeaderDiscoveryMode;

                        // Every resource directory of the target adds its own mask-based search.
                        foreach (var r in settings.ResourceDirectories.EnsureNotNull())
                            discoverySpecs.Add(new RegexHeaderDiscovery(sourceFolder, r, target));
                    }

                    // A derived kind may change the mode and directories here.
                    OnHeaderDiscoveryTarget(target, target.SourceDirectory, ref headerDiscoveryMode, ref wellKnownIncludeDirectories);

                    // Automatic header search runs unless the mode is None or still
                    // AsGlobalSettings. It searches the target's well-known include directories
                    // (made absolute against its source folder) or, if there are none, the source
                    // folder itself; subdirectories are included only in the
                    // HeaderDirectoryAndSubdirectories mode, and extensions come from the settings
                    // or the defaults.
                    if (headerDiscoveryMode != CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.None && headerDiscoveryMode != CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.AsGlobalSettings)
                    {
                        discoverySpecs.Add(autoDiscovery = new HeaderDirectoryDiscovery(sourceFolder,
                            wellKnownIncludeDirectories == null || wellKnownIncludeDirectories.Length == 0
                            ? new[] { sourceFolder.Path }
                            : wellKnownIncludeDirectories.Select(p => sourceFolder.CreateEntry(p).FullPath).ToArray(),
                            headerDiscoveryMode == CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.HeaderDirectoryAndSubdirectories,
                            ProjectModeSettings.HeaderExtensions ?? HeaderFileExtensions));
                    }

                    foreach (var spec in discoverySpecs)
                    {
                        foreach (var dir in spec.Directories)
                        {
                            if (RemoteFileSystem == null)
                            {
                                // Each build-machine directory is mapped to a local one; unmapped
                                // or missing directories are skipped.
                                var local = this.m_Context.CurrentSourceDirMapping.GDBSourcePathToLocalSourcePath(dir, this.m_Context.BuildEnv, this.m_Context.IsRemote, false);
                                if (local == null || !System.IO.Directory.Exists(local))
                                    continue;

                                var cacheKey = new SearchDirectoryKey { Directory = local, Recursive = spec.Recursive };
                                foreach (var h in listings.GetOrInsert(cacheKey, key => Directory.GetFiles(key.Directory, "*", key.Recursive ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly)))
                                    if (spec.Accepts(h))
                                    {
                                        // The found file is recorded under its build-machine path:
                                        // local "C:/m/inc" with file "C:/m/inc/a/b.h" and build
                                        // path "/src/inc" gives "/src/inc/a/b.h" when
                                        // GetRelativePath2 yields "a/b.h".
                                        var rel = NativePath.GetRelativePath2(local, h, false);
                                        spec.FoundFiles.Add(spec.Folder.CreateEntry(PathUtil2.Combine(dir, rel)));
                                    }
                            }
                            else
                            {
                                ComponentEntry[] files;
                                // With a direct remote file system the recursive listing gives
                                // paths used as they are, while the single-level listing gives
                                // names joined onto the directory.
                                if (spec.Recursive)
                                {
                                    var cacheKey = new SearchDirectoryKey { Directory = dir, Recursive = true };
                                    files = listings.GetOrInsert(cacheKey, ListRemoteFilesRecursive).Where(spec.Accepts).Select(s => spec.Folder.CreateEntry(s)).ToArray();
                                }
                                else
                                {
                                    var cacheKey = new SearchDirectoryKey { Directory = dir, Recursive = false };
                                    files = listings.GetOrInsert(cacheKey, ListRemoteFiles).Where(spec.Accepts).Select(s => spec.Folder.CreateEntry(PathUtil2.Combine(dir, s))).ToArray();
                                }
                                spec.FoundFiles.AddRange(files);
                            }
                        }
                    }

                    // The target's header list is replaced only when automatic search found
                    // something, so an empty result keeps what the target had.
                    if (autoDiscovery?.FoundFiles?.Count > 0)
                        target.ComponentEntries = autoDiscovery.FoundFiles.ToArray();

                    // Resource directories are always rewritten, empty when the target has none.
                    target.ResourceDirectories = discoverySpecs.OfType<RegexHeaderDiscovery>().Select(s => s.ToResourceDirectory()).ToArray();
                }
                catch (Exception ex)
                {
                    Diagnostics2.Log.Error(ex, $"failed to discover headers for {target.RawModel.name}");
                }
            }
        }
    }

    private abstract partial class HeaderDiscoveryBase
    {
        /// <summary>
        /// The directories to search (as the build machine names them), the folder the found files
        /// are made relative to, whether subdirectories are searched, and the files found.
        /// </summary>
        public readonly string[] Directories;
        public readonly FolderInfo Folder;
        public readonly bool Recursive;
        public readonly List<ComponentEntry> FoundFiles;

        /// <summary>
        /// FoundFiles starts empty and is filled by DiscoverHeaders.
        /// </summary>
        protected HeaderDiscoveryBase(FolderInfo folder, string[] directories, bool recursive)
        {
            this.FoundFiles = new List<ComponentEntry>();
            this.Folder = folder;
            this.Directories = directories;
            this.Recursive = recursive;
        }

        /// <summary>
        /// Whether a file of a searched directory is taken.
        /// </summary>
        public abstract bool Accepts(string path);
    }

    private partial class HeaderDirectoryDiscovery : HeaderDiscoveryBase
    {
        /// <summary>
        /// The header extensions (".h", ...) whose files are taken.
        /// </summary>
        readonly HashSet<string> m_Extensions;

        public HeaderDirectoryDiscovery(FolderInfo folder, string[] directories, bool recursive, string[] extensions) : base(folder, directories, recursive)
        {
            // Compared without regard to case and including the dot: ".H" matches an entry ".h",
            // while an entry "h" would match nothing.
            this.m_Extensions = extensions.ToHashSet(StringComparer.InvariantCultureIgnoreCase);
        }

        public override bool Accepts(string path)
        {
            return this.m_Extensions.Contains(Path.GetExtension(path));
        }
    }

    private partial class RegexHeaderDiscovery : HeaderDiscoveryBase
    {
        /// <summary>
        /// The resource directory of the target (its path relative to the target's source
        /// directory, its file masks), the masks as regexes, and the target.
        /// </summary>
        readonly ResourceDirectoryReference m_Reference;
        readonly List<Regex> m_Masks;
        readonly ProjectModel2.ProjectTarget m_Target;

        /// <summary>
        /// The directory searched is the reference's relative path under the target's source
        /// folder, or the folder itself when none is given.
        /// </summary>
        public RegexHeaderDiscovery(FolderInfo folder, ResourceDirectoryReference reference, ProjectModel2.ProjectTarget target)
            : base(folder, new[] { folder.CreateEntry(reference.RelativePath ?? ".").FullPath }, reference.IncludeSubdirectories)
        {
            this.m_Reference = reference;
            this.m_Target = target;
            // FileMasks holds wildcards separated by semicolons ("*.h;*.inc"); none takes every file.
            this.m_Masks = (reference.FileMasks ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(m => PathSegments.CreateRegexFromPattern(m.Trim(), true).Key).ToList();
        }

        public override bool Accepts(string path)
        {
            if (this.m_Masks.Count == 0)
                return true;
            // Masks are matched against the file name only, not its directory.
            var fileName = Path.GetFileName(path);
            foreach (Regex re in this.m_Masks)
                if (re.IsMatch(fileName))
                    return true;
            return false;
        }

        /// <summary>
        /// Packs the files found with the reference and the target for the code model.
        /// </summary>
        public ProjectModel2.ResourceDirectory ToResourceDirectory()
        {
            return new ProjectModel2.ResourceDirectory { Files = base.FoundFiles.ToArray(), Reference = this.m_Reference, Target = this.m_Target };
        }
    }

    private partial struct SearchDirectoryKey
    {
        /// <summary>
        /// A directory and whether its subdirectories are listed too.
        /// </summary>
        public string Directory;
        /// <summary>
        /// A struct compares by its fields as a dictionary key, so the same directory with a
        /// different Recursive flag is listed separately.
        /// </summary>
        public bool Recursive;

        public override string ToString()
        {
            return this.Directory;
        }
    }

    /// <summary>
    /// Hook that sees each model before headers are discovered and before it reaches the UI thread;
    /// the base does nothing.
    /// </summary>
    protected virtual void OnCodeModelPreview(CodeModelResult result)
    {

    }

    /// <summary>
    /// Handles a model from the loader: the preview hook and header discovery run on the caller's
    /// thread, a discovery failure is only logged, and the rest happens on the UI thread. A model
    /// with a load error still replaces the current one but leaves the project Failed.
    /// </summary>
    void OnCodeModelReceived(object sender, CodeModelResult result)
    {
        OnCodeModelPreview(result);
        try
        {
            DiscoverHeaders(result?.Model);
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, $"failed to discover headers for targets");
        }

        AppHost.BeginInvoke(() =>
          {
              try
              {
                  // Results from a client replaced by a later Reconfigure are dropped: the sender
                  // must still be the current m_Client.
                  if (sender != m_Client?.ErrorSink)
                      return;
                  if (result.Model?.LoadError != null)
                      LoadState = new ProjectLoadState(NodeMode.Failed, true);
                  else
                      LoadState = new ProjectLoadState(NodeMode.Loaded, true);
                  this.CurrentCodeModel = result;
                  // Ends the refresh begun by ReloadConfigurations or UploadChangedFile.
                  EditManager.StopRefresh();
                  UpdateState();
              }
              catch (Exception ex)
              {
                  this.m_LastError = ex;
                  UpdateState(ProjectLoadState.Create(NodeMode.Failed));
              }
          });
    }

    public override void Dispose()
    {
        m_Watcher?.WriteMessage("Shutting down CMake project for " + ProjectSettings.SavedFileName + "...");
        m_Client?.Dispose();
        RemoteFileSystem?.Dispose();
        m_Context?.Dispose();
        m_Watcher?.OnFinished();
        EditManager.Dispose();
        base.Dispose();
    }

    private void OnHeadersDiscovered()
    {
        ScheduleReload(false);
    }

    /// <summary>
    /// Startup is matched by target name against the stored name, so the mark survives the tree
    /// being rebuilt.
    /// </summary>
    private bool IsStartupTarget(CMakeTargetItem target)
        => CMakeTargetItem.GetTargetName(target.Target) == m_ModeSettings.StartupTarget;

    /// <summary>
    /// Default configurations have no platform.
    /// </summary>
    private BuildConfigurationBase CreateDefaultConfiguration(string name)
        => new BuildConfigurationBase(this, name, null);

    /// <summary>
    /// Called when a build finds no Makefile: if the project is not failed and its client is
    /// available, CMake is queried again with the build's stop event while its output goes into the
    /// build's log, and true is returned; otherwise false and nothing is run.
    /// </summary>
    private bool ReconfigureForMissingMakefile(PathSegments context)
    {
        var server = this.m_Client;
        if (LoadState.Mode == NodeMode.Failed || server == null || !server.IsAvailable)
            return false;

        // Lines with an action become command lines in the build output; others become raw output,
        // stderr when marked as errors.
        CMakeOutputHandler forwarder = (line, isError, action) =>
        {
            if (action != null)
            {
                context.ReportCommand(line, ZalmeZa.Building.OutputLineType.Info, action);
                return;
            }
            context.ReportLine(line, isError ? ZalmeZa.Building.OutputLineType.RawStderr : ZalmeZa.Building.OutputLineType.Raw);
        };

        try
        {
            server.OutputReceived += forwarder;
            context.ReportLine("Reconfiguring project due to missing Makefile...", ZalmeZa.Building.OutputLineType.Raw);
            server.BeginQuery(context.StopEvent, true, null);
        }
        finally
        {
            // The forwarder is removed in every case, so the client's later output does not reach
            // this build's log.
            server.OutputReceived -= forwarder;
        }
        return true;
    }

    private void ReloadDeferred()
    {
        Reconfigure(ReloadMode.ReloadModeDefault, 0);
    }

    private string[] ListRemoteFilesRecursive(SearchDirectoryKey key)
        => RemoteFileSystem.ListFilesRecursive(key.Directory);

    /// <summary>
    /// Lists one directory under the remote root and returns its entry names; no entries gives an
    /// empty array.
    /// </summary>
    private string[] ListRemoteFiles(SearchDirectoryKey key)
        => RemoteFileSystem.ListDirectories(new[] { RemoteFileSystem.RemoteRoot + "/" + key.Directory })[0].Entries.EnsureNotNull().ArraySelect(e => e.Name);

    #endregion

    /// <summary>
    /// Handles a saved CMake file: for a remote build without a direct file system it is uploaded
    /// to the build host first, skipped when the build runner's target is a CommandRunnerBase. An
    /// upload error is shown but does not stop what follows; then the CMake file documents are
    /// closed and the project reloads.
    /// </summary>
    public void UploadChangedFile(CMakeFileItem file)
    {
        var ch = file.Path2;
        try
        {
            if (m_Context?.IsRemote == true && this.RemoteFileSystem == null)
            {
                // A WSL build machine reads the file where it is (its mapped path is the same file).
                if (!(this.m_Context.BuildRunner?.target is CommandRunnerBase))
                {
                    m_Watcher?.WriteMessage("Uploading " + ch.LocalPath + " to " + ch.Path + "...");
                    if (!this.m_Context.GetCommandRunner(this.m_Context.BuildHost, false).UploadFile(ch.Path, ch.LocalPath, null))
                        throw new Exception($"Failed to upload {ch.LocalPath} to {ch.Path}");
                }
            }
        }
        catch (Exception ex)
        {
            Dialogs2.ShowException(ex);
        }

        // m_ClosingCMakeDocuments guards against re-entry: closing CMake-group documents can call back here, and the
        // flag stops a nested reload.
        if (!m_ClosingCMakeDocuments)
        {
            try
            {
                m_ClosingCMakeDocuments = true;
                QueryBuilder.Filter(h => (h as CMakeFileItem)?.Descriptor?.Owner is CMakeListsFile);
            }
            finally
            {
                m_ClosingCMakeDocuments = false;
            }

            EditManager.BeginRefresh();
            Reconfigure(ReloadMode.ReloadModeDefault, 0);
        }
    }

    /// <summary>
    /// Offers the project's targets for adding a discovered header directory. Targets are listed
    /// only when a referring file is given; the one whose sources contain that file (by local path,
    /// ignoring case) is preselected, and if several do, the last wins because only the inner loop
    /// stops. A project with a single target preselects it.
    /// </summary>
    public DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string referringFile)
    {
        var targets = new List<object>();
        object selected = null;
        if (referringFile != null)
        {
            foreach (var target in TargetNodes)
            {
                targets.Add(target);
                foreach (var src in target.Target.SourceFilePaths)
                {
                    if (this.GetBrowseSettings(src.FullPath).LocalPath?.ToLower() == referringFile.ToLower())
                    {
                        Diagnostics2.Log.Info("Found " + referringFile + " in the source file list for " + target.TargetName + ".");
                        selected = target;
                        break;
                    }
                }
            }
        }

        if (targets.Count == 1)
            selected = targets[0];

        return new DiscoveredHeaderDirectoryAddContext[]
        {
            new DiscoveredHeaderDirectoryAddContext.SpecificTarget(DiscoveredHeaderDirectoryAddContext.TargetType.CMake, targets.ToArray(), selected)
        };
    }

    /// <summary>
    /// Adds the directories to the selected target through the edit manager, passing the project's
    /// source directory along; without a selected CMake target it throws.
    /// </summary>
    public void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> directories, DiscoveredHeaderDirectoryAddContext context)
    {
        var target = (context as DiscoveredHeaderDirectoryAddContext.SpecificTarget)?.SelectedTarget as CMakeTargetItem;
        if (target == null)
            throw new Exception("Cannot add CMake include directory without a known target");
        EditManager.AddIncludeDirectories(target.Target, this.m_SourceDirectory, directories);
    }

    /// <summary>
    /// Extra settings files whose names end with the extension in any case, as full paths under the
    /// project file's directory: ".natvis" finds "dbg/a.NATVIS".
    /// </summary>
    public override string[] GetFilesWithExtension(string extension)
    {
        var baseDir = Path.GetDirectoryName(ProjectFilePath);
        return m_ModeSettings.ExtraFiles.EnsureNotNull()
            .Where(f => f.EndsWith(extension, StringComparison.InvariantCultureIgnoreCase))
            .Select(f => Path.Combine(baseDir, f))
            .ToArray();
    }

    /// <summary>
    /// A file in a folder is renamed by the folder, a file of a target through the edit manager;
    /// any other owner is not supported.
    /// </summary>
    public NodeResult RenameSourceFile(SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode file, string newName)
    {
        NodeResult result;
        if (file.Owner is ItemFolder folder)
            result = folder.RenameItem(file.SourcePath, newName);
        else if (file.Owner is ProjectModel2.ProjectTarget target)
            result = EditManager.RenameSourceFile(target, file, newName);
        else
            throw new NotSupportedException("Don't know how to rename a source file from " + file.Owner?.ToString());
        return result;
    }

    /// <summary>
    /// Local files, and remote ones when there is no direct file system, are checked on the local
    /// disk; otherwise the remote file system is asked.
    /// </summary>
    public bool SourceFileExists(BrowseSettings file)
    {
        if (!file.IsRemote || RemoteFileSystem == null)
            return File.Exists(file.LocalPath);
        return RemoteFileSystem.FileExists(file.Path);
    }

    /// <summary>
    /// For a target's file, deleting is renaming to null; a folder's file is removed from the
    /// folder and the result stays default.
    /// </summary>
    public NodeResult DeleteSourceFile(SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode file)
    {
        NodeResult result = default;
        if (file.Owner is ItemFolder folder)
            folder.RemoveItem(file.SourcePath);
        else if (file.Owner is ProjectModel2.ProjectTarget target)
            result = EditManager.RenameSourceFile(target, file, null);
        else
            throw new NotSupportedException("Don't know how to delete a source file from " + file.Owner?.ToString());
        return result;
    }

    /// <summary>
    /// Queues a build of one target of the given type with the install and terminal options; the
    /// enum value is cast to the building layer's type.
    /// </summary>
    public void BuildTarget(ProjectModel2.ProjectTarget target, VirtualProjectBuildType type, bool install = false, bool disconnectRawTerminal = false)
    {
        var request = new CMakeBuildRequest { Target = target };
        request.m_Type = (ZalmeZa.Building.VirtualProjectBuildType)type;
        request.Install = install;
        request.DisconnectRawTerminal = disconnectRawTerminal;
        request.OnlyNeedImportedPaths = true;
        RebuildProjectAsync(request);
    }

    /// <summary>
    /// Any file with an owner counts as having a target in the base.
    /// </summary>
    public virtual bool HasItemTarget(SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode file)
        => file.Owner != null;


    #endregion

    /// <summary>
    /// Factory for the edit manager, called from the constructor; a derived kind supplies its own.
    /// </summary>
    protected virtual CMakeEditManager CreateTargetTracker()
        => new CMakeEditManager(this);


    private partial class IntelliSenseSetupProvider : CodeModelProviderBase
    {
        /// <summary>
        /// The project, the code model it received and its build context.
        /// </summary>
        readonly CMakeProject m_Project;
        readonly ProjectModel2 m_Model;
        readonly PathSegments m_Context;

        /// <summary>
        /// The build machine's remote source cache (the local copies of its headers), for a project
        /// built on another machine; null otherwise.
        /// </summary>
        readonly string m_RemoteSourceCache;

        /// <summary>
        /// The remote source cache is looked up only for remote contexts whose host name can be
        /// extracted; any error leaves it null.
        /// </summary>
        public IntelliSenseSetupProvider(CMakeProject project, ProjectModel2 model, PathSegments context)
        {
            this.m_Project = project;
            this.m_Model = model;
            this.m_Context = context;

            if (context?.IsRemote == true)
                try
                {
                    if (RemoteHostSettings.ExtractHostName(context.BuildHost, out var hostname))
                        this.m_RemoteSourceCache = SourceMappingContext.GetCacheDirectory(context.BuildHost, true);
                }
                catch
                {
                }
        }

        /// <summary>
        /// Adds every source file of every target by local path, flagged by the extension table
        /// (false for extensions not in it); a file that fails to map is skipped. Each target's
        /// added and renamed sources are then applied.
        /// </summary>
        public void AddSourceFilesToDocuments(SourceFileSet files, Dictionary<string, bool> extensions)
        {
            foreach (var t in (this.m_Model?.Targets).EnsureNotNull())
            {
                foreach (var s in t.SourceFilePaths)
                {
                    try
                    {
                        var p = this.m_Project.GetBrowseSettings(s.FullPath).LocalPath;
                        files.AddFile(new DocumentPath(p, null, null), extensions.TryGetValue(Path.GetExtension(p), out var fm) && fm);
                    }
                    catch
                    {
                    }
                }

                this.AddEditedSources(files, t, extensions);

            }
        }

        public void AddEditedSourcesOfAllTargets(SourceFileSet files, Dictionary<string, bool> extensions)
        {
            // Skipped when the edit manager tracks no targets.
            if (!this.m_Project.EditManager.HasNoTargets)
                foreach (var target in (this.m_Model?.Targets).EnsureNotNull())
                    this.AddEditedSources(files, target, extensions);
        }

        void AddEditedSources(SourceFileSet files, ProjectModel2.ProjectTarget target, Dictionary<string, bool> extensions)
        {
            CMakeEditManager.TargetState targetFileNamesList = this.m_Project.EditManager.GetTargetState(target);
            // Targets without edit state are left as they are.
            if (targetFileNamesList == null) return;

            foreach (var synthesizedImplicitAutogeneratedFile in targetFileNamesList.AddedSources.EnsureNotNull())
            {
                // Synthesized files are added under the target's source directory; originals
                // listed in its overrides are removed and replaced by their mapped names, if any.
                var dest = this.m_Project.GetBrowseSettings(target.SourceDirectory + "/" + synthesizedImplicitAutogeneratedFile).LocalPath;
                files.AddFile(new DocumentPath(dest, null, null), extensions != null
                    ? extensions.GetOrDefault(Path.GetExtension(dest))
                    : true);
            }

            foreach (var originalAutogeneratedFile in targetFileNamesList.Overrides.EnsureNotNull())
            {
                files.RemoveFile(new DocumentPath(this.m_Project.GetBrowseSettings(target.SourceDirectory + "/" + originalAutogeneratedFile.Key).LocalPath, null, null));
                //safety check when the value is null
                if (originalAutogeneratedFile.Value?.NewName != null)
                {
                    var dest = this.m_Project.GetBrowseSettings(target.SourceDirectory + "/" + originalAutogeneratedFile.Value.NewName).LocalPath;
                    files.AddFile(new DocumentPath(dest, null, null), extensions != null
                        ? extensions.GetOrDefault(Path.GetExtension(dest))
                        : true);
                }
            }
        }

        /// <summary>
        /// True for files in the build machine's remote source cache; false without a context.
        /// </summary>
        public bool ShouldSkipFile(string file)
            => m_Context?.IsRemoteSourceCacheFile(file, this.m_RemoteSourceCache) == true;

        /// <summary>
        /// Builds the IntelliSense model: each compile group of a target with sources becomes one
        /// entry with its language, defines, include directories, sysroot and command fragments,
        /// and each of the group's sources is mapped to it by local path. The map ignores case, and
        /// a file in several groups ends with the last group's entry. A file that cannot be mapped
        /// is skipped.
        /// </summary>
        public ProjectModel BuildCodeModel(CFLAGSFilters filter, SourceFileSet files, Dictionary<string, bool> extensions, IntelliSenseSetupProgressObject progress, CodeSenseProfile profile)
        {
            var map = new Dictionary<string, CodeModelEntry>(StringComparer.InvariantCultureIgnoreCase);
            var defs = new List<CodeModelEntry>();

            foreach (var target in (this.m_Model?.Targets).EnsureNotNull())
                if (!(target.BuildData.Sources.IsNullOrEmpty()))
                    foreach (var sg in target.BuildData.CompileGroups.EnsureNotNull())
                        if (sg.Sources != null)
                        {
                            var inf = sg.Group;
                            // Any language other than exactly "C", including a missing one, is
                            // treated as C++.
                            var def = new CodeModelEntry(filter) { IsCXX = (inf.language != "C") };
                            var defid = def.GetConfiguration();
                            defs.Add(def);
                            foreach (var macro in inf.defines.EnsureNotNull())
                                defid.PreprocessorMacros.Add(CodeModelEntry.PreprocessorMacro.FromAEqualsBForm(macro.define, true));
                            foreach (var include in inf.includes.EnsureNotNull())
                                defid.IncludeDirectories.Add(new CodeModelEntry.FlagItem { Value = PathUtil2.NormalizePath(include.path), Kind = include.isSystem ? CodeModelEntry.FlagKind.SystemIncludeDirectory : CodeModelEntry.FlagKind.IncludeDirectory });
                            // The target's link sysroot, if set, is added to every compile group
                            // of the target.
                            if (!target.RawModel.link.sysroot.path.IsNullOrEmpty())
                                defid.AdditionalFlags.Add("--sysroot=" + target.RawModel.link.sysroot.path);

                            foreach (var frag in inf.compileCommandFragments.EnsureNotNull())
                                if (!string.IsNullOrEmpty(frag.fragment))
                                    def.AddArguments(KeyValueSplitter.SplitArguments(frag.fragment), null);

                            foreach (var t in sg.Sources)
                                try
                                {
                                    var p = this.m_Project.GetBrowseSettings(t.File.FullPath).LocalPath;
                                    map[p] = def;
                                    bool included = false;
                                    // included keeps its false start when the table is null, so
                                    // the flag is true only when the extension is in the table
                                    // with true.
                                    if (files != null)
                                        files.AddFile(new DocumentPath(p, null, null), (extensions?.TryGetValue(Path.GetExtension(p), out included) ?? false) & included);
                                }
                                catch
                                {
                                }
                        }

            if (files != null)
            {
                // Edited sources are added through AppHost.Invoke on the UI thread.
                AppHost.Invoke(() => this.AddEditedSourcesOfAllTargets(files, extensions));
            }

            // During a model update files are reattached only when their sources changed;
            // otherwise always.
            return new ProjectModel
            {
                FileMap = map,
                Entries = defs,
                ReattachingMode = m_Project.LoadState.IsModelUpdate
                    ? ExistingFileReattachingMode.WhenSourceFilesChanged
                    : ExistingFileReattachingMode.Always
            };
        }
    }

    public partial class SettingsFileSource : ItemFolder
    {
        /// <summary>
        /// The extra settings files (relative to the project's directory) and that directory.
        /// </summary>
        public readonly List<string> Files;
        readonly FolderInfo m_Folder;

        /// <summary>
        /// A null file list starts empty; the folder is labelled "Natvis Files" and browses
        /// *.natvis files in the project's directory.
        /// </summary>
        public SettingsFileSource(string directory, IEnumerable<string> files)
            : base("Natvis Files", new FolderInfo(directory, PathKind.Directory))
        {
            // The same folder the base resolves paths with.
            this.m_Folder = PathResolver;
            var list = files?.ToList();
            if (list == null)
                list = new List<string>();

            this.Files = list;
            ItemKind = CMakeImageIndex.File_Generic;
            FileFilter = new Dravidor.GUI.Portable.Services.MultiFileBrowseRequest("Add Natvis files", "Natvis files (*.natvis)|*.natvis", directory);
            ItemTemplates = new[] { new AddNewProjectItemWindow.Item { Name = "Debugger Visualization File", FileNameBase = "natvis.natvis", Type = AddNewProjectItemWindow.ItemType.GenericFile, Tag = new FileTemplate { FileName = "natvis.natvis", Contents = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<AutoVisualizer xmlns=\"http://schemas.microsoft.com/vstudio/debugger/natvis/2010\">\n</AutoVisualizer>" } } };
        }

        public override string UniqueID => "<settings file list>";

        /// <summary>
        /// Entries are resolved against the project's directory.
        /// </summary>
        public override IEnumerable<ComponentEntry> GetItems() => this.Files.Select(c => m_Folder.CreateEntry(c)).ToArray();

        /// <summary>
        /// The files are kept relative to the project's directory; one that is listed already is
        /// not added twice.
        /// </summary>
        public override void AddFiles(string[] fullPaths)
        {
            // Paths are made relative before the duplicate test, and OnChanged runs even when
            // nothing new was added.
            this.Files.AddRange(fullPaths.Select(f => m_Folder.GetRelativePath(f)).Where(f => !this.Files.Contains(f)).ToArray());
            OnChanged();
        }

        public override void RemoveItem(ComponentEntry item)
        {
            // The comparison is exact and case-sensitive; the list is saved only if an entry went.
            if (this.Files.RemoveAll(f => StringComparer.InvariantCulture.Compare(f, item.Path) == 0) > 0)
                OnChanged();
        }

        /// <summary>
        /// Renames the first entry that matches exactly; with no match nothing changes and a
        /// default result is returned.
        /// </summary>
        public override NodeResult RenameItem(ComponentEntry item, string newName)
        {
            for (int i = 0; i < this.Files.Count; i++)
            {
                if (StringComparer.InvariantCulture.Compare(this.Files[i], item.Path) != 0)
                    continue;

                // The directory part of the entry stays ("dbg/a.natvis" renamed to b.natvis gives
                // "dbg/b.natvis"); an entry without one becomes the new name.
                var old = this.Files[i];
                var leaf = old.LastIndexOfAny(new[] { '\\', '/' });
                this.Files[i] = leaf == -1 ? newName : old.Substring(0, leaf + 1) + newName;
                OnChanged();
                return new NodeResult { OldPath = new BrowseSettings(m_Folder.CreateEntry(old).FullPath), NewPath = new BrowseSettings(m_Folder.CreateEntry(this.Files[i]).FullPath) };
            }

            return default(NodeResult);
        }

        /// <summary>
        /// One generic-file node per listed entry.
        /// </summary>
        public List<SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode> CreateFileNodes(SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget> parent)
        {
            return this.Files.EnsureNotNull().Select(c => new SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode(m_Folder.CreateEntry(c), this) { kind = CMakeImageIndex.File_Generic }).ToList();
        }
    }

    private partial class SymbolFindResultNode : LanguageServiceInterfaces.ISymbolFindResultsNode
    {
        /// <summary>
        /// The result's text, the backtrace entry it was made from and where its file is.
        /// </summary>
        readonly ColoredTextBlock[] m_Text;
        readonly Dravidor.PropertyEngine.TargetBacktraceEntry m_Entry;
        readonly BrowseSettings m_Location;

        public ColoredTextBlock[] Text => this.m_Text;

        /// <summary>
        /// The text shows "file (line): " then the trimmed line. With line "add_executable(app
        /// main.c)" and statement "add_executable", the parts are "", the highlighted
        /// "add_executable" and "(app main.c)".
        /// </summary>
        public SymbolFindResultNode(Dravidor.PropertyEngine.TargetBacktraceEntry entry, BrowseSettings location, string line)
        {
            this.m_Entry = entry;
            this.m_Location = location;

            line = line.Trim();
            var text = new List<ColoredTextBlock>();
            text.Add(new ColoredTextBlock { Text = $"{entry.RawFilePath} ({entry.LineNumber}): " });
            // Highlights the first match of the statement name in yellow; when there is none, the
            // line is shown unmarked.
            var pos = line.IndexOf(entry.StatementName ?? "");
            if (entry.StatementName.IsNonTrivial() && pos != -1)
            {
                text.Add(new ColoredTextBlock { Text = line.Substring(0, pos) });
                text.Add(new ColoredTextBlock { Text = line.Substring(pos, entry.StatementName.Length), Background = System.Windows.Media.Brushes.Yellow });
                text.Add(new ColoredTextBlock { Text = line.Substring(pos + entry.StatementName.Length) });
            }
            else
                text.Add(new ColoredTextBlock { Text = line });

            this.m_Text = text.ToArray();
        }

        public int ImageIndex => -1;

        public LanguageServiceInterfaces.ISymbolFindResultsNode[] ChildNodes => null;

        /// <summary>
        /// Opens the file at the entry's line, converted to the zero-based number the call takes.
        /// </summary>
        public void OnDoubleClick()
        {
            AppHost.ActionRunner.ActiveSession.OpenSolutionRelativePath(m_Location.LocalPath, m_Entry.LineNumber - 1, -1, CsvOpenMode.OpenInEditor);
        }

        public void TriggerTextUpdate()
        { }
    }



    /// <summary>
    /// Set as HighLevelTip when CheckForMacroDefinedTargets finds many targets that cannot be
    /// edited; its button opens the help page on custom target schemas.
    /// </summary>
    private class HighLevelFixTip : IHighLevelHeaderDiscoveryTip
    {
        public string Text => "Some targets in this project are defined via custom macros. We recommend defining a custom target schema so that VisualGDB can automatically edit the macros.";

        public string ButtonText => "Show details";

        public event EventHandler HighLevelFixAttempted;

        public void Dispose()
        {

        }

        public void DoPeriodicUpdates()
        {

        }

        public void Execute()
        {
            HelpTopics.OpenHelpTopic(HelpTopics.HelpTopic.CustomTargetSchema);
        }
    }

    private partial class CMakeBuildRequest : EntryBase
    {
        /// <summary>
        /// How a single source file is built, whether the build installs the project, whether
        /// the raw terminal is let go after the build, the source file to build alone and the
        /// target to build (null for the whole project).
        /// </summary>
        public SingleFileBuildMode SingleFileMode;
        public bool Install;
        public bool DisconnectRawTerminal;
        public string SourceFile;
        public ProjectModel2.ProjectTarget Target;
    }

    private partial class StartupTargetProvider : StartupTarget
    {
        readonly CMakeProject m_Project;

        public StartupTargetProvider(CMakeProject project)
        {
            this.m_Project = project;
        }

        /// <summary>
        /// Offers only the executable targets of the current tree.
        /// </summary>
        public object[] SuggestedValues
            => m_Project.TargetNodes.Where(a => a.IsExecutable).ToArray();

        public object Value
        {
            get => m_Project.m_StartupTarget;
            // Setting a value stores a new startup target and saves; anything but a target node is
            // rejected.
            set
            {
                if (value is CMakeTargetItem mt)
                    this.m_Project.SetStartupTarget(mt);
                else
                    throw new Exception("Invalid property value");
            }
        }

        /// <summary>
        /// Only listed values can be chosen, and none is reported as the default.
        /// </summary>
        public bool SupportsCustomValues
        {
            get { return false; }
        }

        public bool IsDefaultValue(object a)
        {
            return false;
        }
    }

    private class ConfigurationSet : IStatusNotifier, global::ConfigurationSet
    {
        public ConfigurationSet(DeviceInfo[] configurations) : base()
        {
            this.Configurations = configurations;
        }

        public DeviceInfo[] Configurations { get; private set; }

        public event EventHandler<SourceEventArgs> StatusChanged;

        /// <summary>
        /// Replaces the list (null becomes empty) and reports the difference. With Debug and
        /// Release before and Debug and Test after, Release is reported as removed and Test as
        /// added; platforms are compared the same way.
        /// </summary>
        public void Update(DeviceInfo[] configurations)
        {
            var platforms = this.Configurations.Select(p => p.ImplicitPlatformName).WhereNotNull().Distinct().ToArray();
            var configs = this.Configurations.Select(p => p.ImplicitConfigurationName).WhereNotNull().Distinct().ToArray();

            // The old and new sets are compared: a name only in the new set is reported as added,
            // a name only in the old set as deleted, for configurations and platforms alike.
            Configurations = configurations ?? new DeviceInfo[0];

            var newPlatforms = this.Configurations.Select(p => p.ImplicitPlatformName).WhereNotNull().Distinct().ToArray();
            var newConfigs = this.Configurations.Select(p => p.ImplicitConfigurationName).WhereNotNull().Distinct().ToArray();

            ReportNamesNotIn(newConfigs, configs, EventOwner.Removed);
            ReportNamesNotIn(configs, newConfigs, EventOwner.Added);
            ReportNamesNotIn(newPlatforms, platforms, EventOwner.PlatformRemoved);
            ReportNamesNotIn(platforms, newPlatforms, EventOwner.PlatformAdded);
        }

        /// <summary>
        /// Raises StatusChanged once for each name in names that is not in other.
        /// </summary>
        private void ReportNamesNotIn(string[] other, string[] names, EventOwner change)
        {
            foreach (var n in names.Except(other))
                this.StatusChanged?.Invoke(this, new SourceEventArgs { Message = n, Source = change });
        }
    }

    private partial class SolutionExplorerPropertyWrapper : ICommitScopeFactory
    {
        readonly CMakeProject _Project;
        /// <summary>
        /// The settings the page edits; EndCommit compares them with the project's and, when they
        /// differ, stores them, refreshes the tree and saves.
        /// </summary>
        CMakeBuildSubsystemSettings.CMakeProjectModeSettings.CMakeProjectItemSettings _Settings;

        [System.ComponentModel.Category("Sorting/Grouping"), FormattingException("Group Sources By Types", "If enabled, sources inside CMake targets will be grouped into virtual filters like 'Source Files' and 'Header Files' according to extensions.")]
        public bool GroupSourcesByTypes { get => _Settings.GroupSourcesByTypes; set => _Settings.GroupSourcesByTypes = value; }

        [System.ComponentModel.Category("Sorting/Grouping"), FormattingException("Group Sources By Paths", "If enabled, sources from multiple directories will be grouped according to their directories.")]
        public bool GroupSourcesByPaths { get => _Settings.GroupSourcesByPaths; set => _Settings.GroupSourcesByPaths = value; }

        [System.ComponentModel.Category("Sorting/Grouping"), FormattingException("Group Targets By Paths", "If enabled, targets from multiple directories will be grouped according to their directories.")]
        public bool GroupTargetsByPaths { get => _Settings.GroupTargetsByPaths; set => _Settings.GroupTargetsByPaths = value; }

        [System.ComponentModel.Category("Sorting/Grouping"), FormattingException("Sort Targets By Name", "If enabled, targets will be shown in the alphabetic order (regardless of the order reported by CMake)")]
        public bool SortTargetsByNames { get => _Settings.SortTargetsByName; set => _Settings.SortTargetsByName = value; }

        [System.ComponentModel.Category("Sorting/Grouping"), FormattingException("Sort Sources By Name", "If enabled, sources will be shown in the alphabetic order (regardless of the order reported by CMake)")]
        public bool SortSourcesByNames { get => _Settings.SortSourcesByName; set => _Settings.SortSourcesByName = value; }

        [System.ComponentModel.Category("Sorting/Grouping"), FormattingException("Combine Trivial Folder Nodes", "If enabled, nested folder nodes with only 1 child will be automatically combined (e.g. 2x '..' into '../..').")]
        public bool FoldSingleItemPathLevels { get => _Settings.FoldSingleItemPathLevels; set => _Settings.FoldSingleItemPathLevels = value; }

        [System.ComponentModel.Category("Up-to-date Checks"), FormattingException("Reload Project Automatically", "Automatically reload the project if CMake reports it as outdated.")]
        public bool AutoRefreshProject { get => _Settings.AutoRefreshProject; set => _Settings.AutoRefreshProject = value; }

        [System.ComponentModel.Category("Up-to-date Checks"), FormattingException("Always Consider Outdated", "Bypasses the quick up-to-date check and always considers the project outdated.")]
        public bool AlwaysConsiderOutdated { get => _Settings.AlwaysConsiderOutdated; set => _Settings.AlwaysConsiderOutdated = value; }

        [System.ComponentModel.Category("Usability"), FormattingException("Hide Redundant Targets", "This option allows hiding CMake targets that are reported multiple types within different projects (this normally happens when one CMake-level project references another one)")]
        public CMakeBuildSubsystemSettings.RedundantTargetHideMode RedundantTargetMode { get => _Settings.RedundantTargetMode; set => _Settings.RedundantTargetMode = value; }

        [System.ComponentModel.Category("Usability"), FormattingException("Build all Targets in a Target's subdirectory", "If enabled, selecting 'Build Target' on a target in Solution Explorer will build all targets in that directory.")]
        public bool BuildAllTargetsInSubdir { get => _Settings.BuildAllTargetsInSubdir; set => _Settings.BuildAllTargetsInSubdir = value; }


        public SolutionExplorerPropertyWrapper(CMakeProject project)
        {
            _Project = project;
            _Settings = _Project.ProjectItemSettings;
        }

        /// <summary>
        /// Disposing the returned scope runs EndCommit, so edits take effect when the page commits.
        /// </summary>
        public IDisposable CreateCommitScope()
        {
            return new ActionDisposable(EndCommit);
        }

        void EndCommit()
        {
            if (!_Settings.Equals(_Project.ProjectItemSettings))
            {
                _Project.ProjectItemSettings = _Settings;
                _Project.ScheduleReload(false);
                _Project.SaveSettings();
            }
        }
    };

    private partial class DeploymentSettingsWrapper : CMakeDeploymentSettings, ICommitScopeFactory
    {
        readonly CMakeProject _Project;

        public DeploymentSettingsWrapper(CMakeProject project)
        {
            _Project = project;
            // Loads the two deployment values from the project when the page is made.
            BeforeLoad();
        }


        public IDisposable CreateCommitScope()
        {
            return new ActionDisposable(EndCommit);
        }

        /// <summary>
        /// Writes back only when the deployment directory or the library-path setting changed, then
        /// saves.
        /// </summary>
        void EndCommit()
        {
            if (_Project.m_ModeSettings.DeploymentDirectory != DeploymentDirectory || _Project.m_ModeSettings.SetLDLibraryPathFromDependentArtifacts != SetLDLibraryPathFromDependentArtifacts)
            {
                _Project.m_ModeSettings.DeploymentDirectory = DeploymentDirectory;
                _Project.m_ModeSettings.SetLDLibraryPathFromDependentArtifacts = SetLDLibraryPathFromDependentArtifacts;
                _Project.SaveSettings();
            }
        }


        public void BeforeLoad()
        {
            DeploymentDirectory = _Project.m_ModeSettings.DeploymentDirectory;
            SetLDLibraryPathFromDependentArtifacts = _Project.m_ModeSettings.SetLDLibraryPathFromDependentArtifacts;
        }
    };

    /// <summary>
    /// A configuration of the project (Debug, Release, ... on a platform, if any); the CMake build
    /// type is its name, or the known build type that the name contains, cased as the project
    /// settings say.
    /// </summary>
    public class BuildConfigurationBase : DeviceInfo
    {
        /// <summary>
        /// The project the configuration belongs to, kept for derived kinds.
        /// </summary>
        protected readonly CMakeProject Project;
        readonly string _Name;

        public BuildConfigurationBase(CMakeProject project, string configurationName, string platformName)
        {
            Project = project;
            _Name = configurationName;
            PlatformName = platformName;
        }

        public virtual string ConfigurationName => _Name;

        public string PlatformName { get; }

        public string ImplicitConfigurationName => ConfigurationName;

        public string ImplicitPlatformName => PlatformName;

        /// <summary>
        /// Told by the name, as for the other projects' configurations ("Debug" is, "Release" is not).
        /// </summary>
        public bool? IsDebug => ConfigurationName?.ToLower().Contains("debug") ?? false;

        /// <summary>
        /// The CMake build type for this name, cased per the setting.
        /// </summary>
        public string GetCMakeBuildType(CMakeBuildSubsystemSettings.ConfigurationTypeCase nameCase)
            => CMakeConfigurationBuilder.GetConfigurationName(_Name, nameCase);

        /// <summary>
        /// "Debug" alone when there is no platform, else "Debug|A" for platform A.
        /// </summary>
        public override string ToString() => PlatformName == null ? ConfigurationName : ConfigurationName + "|" + PlatformName;
    }

    /// <summary>
    /// Thrown when a launch has no target to debug.
    /// </summary>
    protected class CMakeProjectException : Exception
    {
        public CMakeProjectException(string message) : base(message) { }
    }
}

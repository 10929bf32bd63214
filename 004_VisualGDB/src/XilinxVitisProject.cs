/*
 * Presents a Xilinx Vitis workspace as a project: it keeps the project settings, a list of
 * Debug/Release configurations, one XSCT session and the most recent parsed workspace.
 * RebuildProject drives every refresh. It replaces the configuration context and the scanner,
 * starts XSCT when no session exists, and scans the workspace. The scan result goes through
 * AppHost.Invoke to OnWorkspaceParsed, which replaces the tree root, picks the startup app and
 * installs a new code model provider. FillIdeProjectInfo feeds the debug, build and
 * property-editing info from the active configuration and the startup app. BSP, FPGA and
 * include-path actions go through XsctInstance, so they need RebuildProject to have started a
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.Common_GUI.WPF.Embedded.Xilinx;
using Dravidor.GUI.WPF.Dialogs;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Debugger;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using System.IO;
using MeldeTia.Tools;
using static VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace;
using ZalmeZa.Building;
using ZalmeZa.Documents;
using BSPEngine;
using Dravidor.GUI.Portable.Legacy;
using Dravidor.GUI.Portable.Services;
using VisualGDB.Backend.NewToolchainEngine;
using System.Threading;
using CppProjectEngine.Interfaces;
using DiscoveredHeaderDirectoryAddContext = GalleRio.CppEngine.DiscoveredHeaderDirectoryAddContext;
using Dravidor.ProjectSystems.BaseTypes;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using VisualGDB.Backend.Subsystems.Build.CMake;
using GalleRio.CppEngine;

partial class XilinxVitisProject : CMakeProjectModel, ICPPFileSetListProject, ICPPHeaderDirectoryListProject, IDisposable, IHeaderDiscoveryTipSource, ICodeModelProvider, IReloadableProject, IAdvancedProjectWithHeaderDiscoverySupport, IBuildSettingsAccesor, IHighLevelHeaderDiscoveryTipProvider, DebugLaunchProvider, PresetsService
{
    /// <summary>
    /// Throws if the saved settings are not Vitis settings. This check runs after the output sink
    /// is created, so a failed load has already asked the session for a sink.
    /// </summary>
    public XilinxVitisProject(ExternalProjectImages loadingContext, VisualGDBProjectSettings2 settings) : base(settings)
    {
        host = loadingContext;
        m_ExistentialToken = AppHost.ActionRunner.ActiveSession?.CreateOutputSink(NodeExpansionMode.Collapsed, true);
        vitisSettings = ProjectSettings.Project as XilinxVitisProjectSubsystemSettings;
        if(vitisSettings == null)
            throw new Exception(ProjectSettings.SavedFileName + " is not an Xilinx Vitis-based project");
        changeTracker = new VitisItemCommands(this);
        m_ConfigBuilder = new WorkspaceStatusItem(this);
        // A new GUID is assigned only when the mode settings are missing or hold the default Guid.
        // Settings are saved straight away so the same ID comes back on the next load; missing
        // mode settings are created on the way, which is why ProjectMode can be read later without
        // a null check.
        if((vitisSettings.ProjectModeSettings?.ProjectGUID ?? default(Guid)) == default(Guid))
        {
            (vitisSettings.ProjectModeSettings ?? (vitisSettings.ProjectModeSettings = new XilinxVitisProjectModeSettings())).ProjectGUID = Guid.NewGuid();
            ProjectSettings.SaveOrThrow();
        }
        // Each saved configuration gives a Debug and a Release entry. With no saved configurations
        // a single Debug and Release pair is made without a source configuration, and ImplicitPlatformName
        // then falls back to "VisualGDB".
        if(ProjectSettings.Configurations.IsNullOrEmpty())
            configurationSource = ArrayOf(new[] { new BuildConfiguration(true), new BuildConfiguration(false) });
        else
            configurationSource = ArrayOf(ProjectSettings.Configurations.SelectMany(c => new[] { new BuildConfiguration(true, c), new BuildConfiguration(false, c) }).ToArray());
    }

    /// <summary>
    /// Null until RebuildProject has started a session. A rebuild with ReplaceWithNewCoder disposes
    /// it and starts a new one, so callers should not hold on to the returned instance across
    /// rebuilds.
    /// </summary>
    public XsctSession XsctInstance
    {
        get { return m_XSCT; }
    }

    /// <summary>
    /// One Debug or Release entry, optionally tied to a saved VisualGDB configuration that only
    /// supplies the platform name.
    /// </summary>
    public class BuildConfiguration : DeviceInfo, IBuildConfigurationSource
    {
        string configurationName;
        VisualGDBConfiguration sourceConfiguration;

        public BuildConfiguration(bool isDebug, VisualGDBConfiguration cfg = null)
        {
            sourceConfiguration = cfg;
            configurationName = isDebug ? "Debug" : "Release";
        }

        public string ImplicitConfigurationName
        {
            get { return configurationName; }
        }

        public string ImplicitPlatformName
        {
            get { return sourceConfiguration?.PlatformName ?? "VisualGDB"; }
        }

        public bool? IsDebug
        {
            // Derived from the name, which is always "Debug" or "Release" here, so the value is
            // true or false and never null.
            get { return ImplicitConfigurationName?.ToLower()?.Contains("debug") ?? false; }
        }

       /// <summary>
       /// App configurations are matched by the suffix of their class, case-sensitively. A class
       /// ending in ".release" matches only the Release entry, and one ending in ".debug" only the
       /// Debug entry.
       /// </summary>
       public bool MatchesAppConfiguration(ParsedAppConfiguration cfg)
        {
            if(IsDebug == false)
                return cfg.Class.EndsWith(".release");
            return cfg.Class.EndsWith(".debug");
        }

        /// <summary>
        /// System configurations are matched by name ignoring case, so a configuration named
        /// "release" matches the Release entry.
        /// </summary>
        public bool MatchesSystemConfiguration(ParsedSystemConfiguration cfg)
        {
            if (IsDebug == false)
                return StringComparer.InvariantCultureIgnoreCase.Compare(cfg.Name, "Release") == 0;
            return StringComparer.InvariantCultureIgnoreCase.Compare(cfg.Name, "Debug") == 0;
        }
    }
    
    /// <summary>
    /// Converts in two directions. Toward Eclipse, a path that is neither rooted nor starts with
    /// "${" is put into EclipseRelativePathFormat after backslashes become forward slashes; rooted
    /// or variable paths only have their slashes converted. Back from Eclipse, a match of
    /// EclipseRelativePath returns its first group and any other input comes back unchanged.
    /// </summary>
    public static string AdjustPathForEclipse(string p, bool toEclipsePath)
	{
        if (toEclipsePath)
        {
            if (!p.StartsWith("${") && !NativePath.IsPathRootedOrThrow(p))
                return string.Format(XilinxRules.Instance.EclipseRelativePathFormat, p.Replace('\\', '/'));
            else
                return p.Replace('\\', '/');
        }

        var m = XilinxRules.Instance.EclipseRelativePath.Match(p);
        if (m.Success)
            return m.Groups[1].Value;
        return p;
    }

    /// <summary>
    /// A null path opens a file dialog, and cancelling it adds nothing. The app is stored with a
    /// path relative to the project directory, the CPU of the fallback domain, and a toolchain
    /// target from that domain's BSP or from the CPU rules.
    /// </summary>
    public void ImportExternalApp(string path, string platform,  Domain fallbackDomain)
    {
        if (path == null)
        {
            path = AppHost.GUIService.CommonDialogs.ShowFileDialog(new FileBrowseRequest() { Title = "Import an external Xilinx app", Filter = "ELF files|*.elf|All Files|*.*", Type = FileDialogType.Open });
            if (path == null)
                return;
        }

        ProjectMode.ExternalApplications.Add(new ExternallyBuiltXilinxApplication()
        {
            RelativePath = NativePath.GetRelativePath2(ProjectLocation.LocalPath, path, false),
            PlatformName = platform,
            CPUName = fallbackDomain.CPUName,
            ToolchainTarget = fallbackDomain.BSP?.ToolchainTarget ?? LookupCPUToolchainTarget(fallbackDomain.CPUName)
        });

        // The settings are saved before the workspace is re-applied, so the new entry survives
        // even if the refresh fails.
        SaveSettings();
        NotifyWorkspaceChanged();
    }

    /// <summary>
    /// The first rule whose regex matches wins, so rule order decides between overlapping patterns;
    /// the result is null when no rule matches.
    /// </summary>
    string LookupCPUToolchainTarget(string cpuName)
    {
        return XilinxRules.Instance.CPURules.FirstOrDefault(r => r.Regex.IsMatch(cpuName))?.ToolchainTarget;
    }

    /// <summary>
    /// Matches by RelativePath, so every entry with the same relative path is removed, not only the
    /// instance passed in.
    /// </summary>
    public void RemoveExternalApp(ExternallyBuiltXilinxApplication app)
    {
        ProjectMode.ExternalApplications.RemoveAll(a => a.RelativePath == app.RelativePath);
        SaveSettings();
        NotifyWorkspaceChanged();
    }

    /// <summary>
    /// Does nothing before the first successful scan. Each platform is handled in its own try
    /// block, so a failure is logged and the remaining platforms are still registered. The handle
    /// is passed on to the XSCT generation and registration calls.
    /// </summary>
    public void EnsureVitisLibrariesBuilt(EventWaitHandle cts = null)
    {
        var workspace = ParsedWorkspace;
        if (workspace == null)
            return;

        foreach (ParsedPlatform platform in workspace.Platforms)
        {
            try
            {
                string existingExport = null;
                string exportDir = null;
                var dir = Path.Combine(Path.GetDirectoryName(platform.PlatformFile), "export");
                if (Directory.Exists(dir))
                {
                    // The export folder named after the platform is preferred. Otherwise the first
                    // subfolder is used, which may be null when "export" is empty;
                    // Directory.Exists(null) is false, so the search then finds nothing.
                    exportDir = Path.Combine(dir, platform.Name);
                    if (!Directory.Exists(exportDir))
                        exportDir = Directory.GetDirectories(dir).FirstOrDefault();

                    if (Directory.Exists(exportDir))
                        existingExport = Directory.GetFiles(exportDir, "*.xpfm").FirstOrDefault();
                }

                // An existing .xpfm counts as a built platform and skips regeneration entirely,
                // whatever its age.
                if (existingExport != null && File.Exists(existingExport))
                {
                    Diagnostics2.Log.Info("Found " + existingExport + " for " + platform.Name + ". Skipping rebuild.");
                }
                else
                {
                    Diagnostics2.Log.Info("Could not find any .xpfm files in " + exportDir + ". Doing a quick platform regeneration.");
                    try
                    {
                        // If selecting the platform by name fails, the platform file is loaded
                        // into the session and selection is tried again. A second failure falls
                        // through to the outer catch and is logged.
                        m_XSCT.SetActivePlatform(platform.Name);
                    }
                    catch
                    {
                        m_XSCT.CreateNamedPlatform(platform.PlatformFile);
                        m_XSCT.SetActivePlatform(platform.Name);
                    }
                    m_XSCT.GeneratePlatform(cts, XsctSession.PlatformGenerationMode.Quick);
                }
                // Registration uses the directory found before regeneration. When no export folder
                // existed at that point, nothing is registered on this pass.
                if (exportDir != null)
                    m_XSCT.RegisterSDKRepository(exportDir, cts);
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to register " + platform.Name + " with XSCT");
            }
        }
    }

    internal VitisItemCommands ItemCommands => changeTracker;

    public XilinxVitisProjectSubsystemSettings Settings => vitisSettings;

    /// <summary>
    /// Non-null after the constructor, which creates the mode settings when they are missing.
    /// </summary>
    public XilinxVitisProjectModeSettings ProjectMode
    {
        get { return vitisSettings.ProjectModeSettings; }
    }

    public Guid ProjectGuid
    {
        get { return vitisSettings.ProjectModeSettings.ProjectGUID; }
    }

    /// <summary>
    /// A new array is returned on each read.
    /// </summary>
    public Type[] SupportedTypes => new Type[] { typeof(ProjectTreeCommand), typeof(CommandId) };

    public ExternalProjectImages HostSettings => host;

    /// <summary>
    /// The project's settings are edited in the designer that the project service names.
    /// </summary>
    public override Type PropertiesDesignerType => host?.Pages?.DesignerFactoryType;

    /// <summary>
    /// A Vitis workspace names no single device whose terminal could be opened.
    /// </summary>
    void PresetsService.Close() => throw new NotSupportedException("A device terminal is not supported for " + Path.GetFileName(ProjectFilePath ?? ""));

    public virtual Type ProjectType
    {
        get => m_RecommendedSavedSettingsFormat;
        protected set => m_RecommendedSavedSettingsFormat = value;
    }

    /// <summary>
    /// Uses the configuration context's project directory once RebuildProject has created one, and
    /// the folder of the project file before that. The same folder is passed for both locations.
    /// </summary>
    public override BrowseSettings ProjectLocation
    {
        get {
            string baseDir = m_ConfigurationContext?.ProjectDirectory ?? (Path.GetDirectoryName(ProjectFilePath));
            return new BrowseSettings(baseDir, baseDir, false);
        }
    }

    /// <summary>
    /// The context keeps a reference to this project and reads its live state, such as the startup
    /// app and the parsed workspace, on each access.
    /// </summary>
    internal DebugContextBase CreateDebugContext()
    {
        return new ProjectDebugContext(this);
    }

    /// <summary>
    /// Null until ChangeConfiguration has been given a BuildConfiguration.
    /// </summary>
    public override DeviceInfo ActiveConfiguration
    {
        get
        {
            return m_LastRequestedConfig;
        }
    }

    /// <summary>
    /// The getter returns null for non-Vitis settings; the setter saves in every case.
    /// </summary>
    public override SccInformation SourceControlInfo
    {
        get => (ProjectSettings.Project as XilinxVitisProjectSubsystemSettings)?.SourceControl;
        set
        {
            if (ProjectSettings.Project is XilinxVitisProjectSubsystemSettings s)
                s.SourceControl = value;
            SaveSettings();
        }
    }

    public override bool IsUpToDate(bool quickCheck, DeviceInfo configuration) => CheckQuickUpToDate(quickCheck, configuration);

    /// <summary>
    /// Reports out-of-date until a scan has finished, a Vitis installation is found from the
    /// version hint, and a configuration context exists. Every artifact must report UpToDate; the
    /// first that does not is logged with its reason and stops the check. Any exception is logged
    /// and also reported as out of date.
    /// </summary>
    public bool CheckQuickUpToDate(bool enforceSccPolicy, DeviceInfo requestedConfig)
    {
        try
        {
            var vitisVerInfo = VitisToolchain.LocateInstallation(vitisSettings.VitisVersionHint);
            var cfg = m_ConfigurationContext;
            if (ParsedWorkspace == null || vitisVerInfo == null || cfg == null)
                return false;
            var lastModified  = File.GetLastWriteTime(ProjectFilePath);
            // By default an artifact older than the project file is stale, so editing the settings
            // invalidates targets. When the build settings turn that off, the threshold drops to
            // DateTime.MinValue and only the artifact's own checks count.
            if (cfg.Configuration.Build is XilinxVitisBuildSubsystemSettings s && !s.InvalidateTargetsWhenSettingsChanged)
            {
                lastModified = DateTime.MinValue;
            }

            foreach (var app in ParsedWorkspace.GetAllArtifacts(vitisVerInfo))
            {
                if (XilinxSubsystemController.IsArtifactUpToDate(cfg, app, lastModified, out string outdatedReason) != ArtifactQuickCheckResult.UpToDate)
                {
                    Diagnostics2.Log.Info(app.Title + " is outdated due to " + outdatedReason);
                    return false;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to perform a quick up-to-date check");
        }

        return false;
    }

    public override void SetActiveConfiguration(DeviceInfo configuration) => ChangeConfiguration(configuration);

    /// <summary>
    /// Anything that is not a BuildConfiguration is stored as null. Passing the same instance again
    /// does nothing; any other value triggers a rebuild with ReplaceWithNewCoder, which disposes
    /// the XSCT session, so the rebuild starts a new one.
    /// </summary>
    public void ChangeConfiguration(DeviceInfo requestedConfig)
    {
        var newConfig = requestedConfig as BuildConfiguration;
        if (m_LastRequestedConfig == newConfig)
            return;

        m_LastRequestedConfig = newConfig;
        RebuildProject(CoderefreshInitializationType.ReplaceWithNewCoder);
    }

    public bool IsConfigurationSupported(DeviceInfo cfg)
    {
        return true;
    }

    /// <summary>
    /// Startup debugging throws. Otherwise the session uses the active configuration and the
    /// current startup app through GetDebuggingInfo.
    /// </summary>
    public void StartDebugSession(DeviceInfo cfg, bool startupDebugging)
    {
        if (startupDebugging)
            throw new NotSupportedException();

        GDBSessionLaunchOptions options = new GDBSessionLaunchOptions()
        {
            MainSettingsFile = new ProjectSettingsFileInfo(ProjectSettings.SavedFileName),
            ProjectInfo = GetDebuggingInfo()
        };

        AppHost.ActionRunner.ActiveSession.OpenGDBSession(options, false);
    }

    /// <summary>
    /// Runs EnsureVitisLibrariesBuilt under a progress window. The callback given to
    /// RunWithProgress sets the handle that is passed on to the XSCT calls. The session returned is
    /// the one RebuildProject started, and it may be null if no rebuild has run.
    /// </summary>
    public XsctSession LaunchXsct()
    {
        var handle = new ManualResetEvent(false);

        AppHost.RunWithProgress(() => EnsureVitisLibrariesBuilt(handle), 
            "Initializing XSCT", 
            "VisualGDB is launching the XSCT tool that is used to manage Xilinx projects...",
            true, 
            () => handle.Set());
        return XsctInstance;
    }

    public void OnStatusMessage(string message)
    {
    }

    public void ApplyFileChange(string filePath, bool refresh)
    {
        SaveSettingsAs(filePath, refresh);
    }

    /// <summary>
    /// The setter deselects the previous app and selects the new one, and both may be null.
    /// Assigning the current app again deselects and then reselects it.
    /// </summary>
    public IProjectTarget StartupApplicationSetting
    {
        get => m_StartupApp; 
        set
        {
            Diagnostics2.Log.Info("Xilinx startup app changed to " + value?.Title);

            m_StartupApp?.Select(false);
            m_StartupApp = value;
            m_StartupApp?.Select(true);
        }
    }

    /// <summary>
    /// Shared by the debug, build and property-editing paths. A null config leaves the
    /// configuration and platform names null. An explicit app overrides the saved startup app, and
    /// with neither present the target path, linker script and toolchain fields stay unset.
    /// </summary>
    protected void FillIdeProjectInfo(DeviceInfo config, IDELevelProjectInfoForDebugging info, IProjectTarget forcedStartupApp = null)
    {
        info.ConfigurationNameOverride = config?.ImplicitConfigurationName;
        info.ExplicitPlatformName = config?.ImplicitPlatformName;
        try
        {
            // Failures while reading the solution path are ignored, so the info is still filled
            // without it.
            info.SolutionFile = AppHost.ActionRunner.SolutionManager?.SolutionFilePath;
        }
        catch { } 

        Diagnostics2.Log.Info("Requested target: " + forcedStartupApp?.Title + ", startup app: " + StartupApplicationSetting?.Title);
        if (forcedStartupApp == null)
            forcedStartupApp = StartupApplicationSetting;

        var mainBinaryPath = forcedStartupApp?.MainBinary.Path;
        Diagnostics2.Log.Info("Main target path: " + mainBinaryPath);

        if (mainBinaryPath != null)
            info.TargetPath = mainBinaryPath.Replace('\\', '/');

        info.KnownLinkerScript = forcedStartupApp?.LinkerScript ?? default(LinkerScriptInfo);

        var projectInfo = new XilinxVitisProjectIDEInfo()
        {
            Workspace = ParsedWorkspace,
            Project = this,
            ProjectFilePath = ProjectFilePath,
            VitisVersion = vitisSettings.VitisVersionHint,
        };

        var toolchainPath = forcedStartupApp?.GetAppToolchain(ParsedWorkspace);
        if(toolchainPath != null)
        {
            // A missing installation or an unknown toolchain gives the default struct with a null
            // root, so the binary folder and prefix are left unset.
            var vitisVerInfo = VitisToolchain.LocateInstallation(vitisSettings.VitisVersionHint)?.FindToolchain(toolchainPath) ?? default(VitisToolchain.Toolchain2);
            if(vitisVerInfo.RootDirectory != null)
            {
                projectInfo.ToolchainBinaryDir = vitisVerInfo.BinDirectory;
                // The prefix is the toolchain name followed by a dash, so a toolchain named
                // "arm-none-eabi" gives "arm-none-eabi-".
                projectInfo.ToolchainPrefix = vitisVerInfo.Name + "-";
            }
        }

        var vitisVersionInfo = VitisToolchain.LocateInstallation(vitisSettings.VitisVersionHint);
        Dictionary<string, string> dic = new Dictionary<string, string>();

        // VITIS_ROOT is set only when an installation folder is found, with forward slashes. The
        // startup app's build properties are added to the same dictionary afterward.
        if (vitisVersionInfo != null && vitisVersionInfo.Installation.Directory != null)
            dic["VITIS_ROOT"] = vitisVersionInfo.Installation.Directory.Replace('\\', '/');

        if (forcedStartupApp != null)
            forcedStartupApp.CollectBuildProperties(ParsedWorkspace, dic);

        info.ProjectSpecificInfo = projectInfo;
        info.ExtraProjectVariables = PropertyDictionary.MakePropertyDictionary(dic);
    }

    /// <summary>
    /// Null, empty and rooted paths are left unchanged. A relative path such as "hw\top.bit" is
    /// joined to the folder of the project file.
    /// </summary>
    public void ResolveProjectRelativePath(ref string path)
    {
        if (!string.IsNullOrEmpty(path) && !Path.IsPathRooted(path))
            path = Path.Combine(Path.GetDirectoryName(ProjectFilePath), path);
    }

    public void ShowProgramFpgaDialog(ParsedPlatform platform)
    {
        string bitFile  = vitisSettings.BitstreamFile;
        // Without a saved bitstream, the bitstream is assumed to sit next to the platform's XSA
        // with the same base name, so "design.xsa" becomes "design.bit".
        if (String.IsNullOrEmpty(bitFile) && !string.IsNullOrEmpty(platform.XSAFile))
            bitFile = Path.ChangeExtension(platform.XSAFile, ".bit");

        ResolveProjectRelativePath(ref bitFile);

        // Holding either Shift key skips the dialog and programs at once, without storing the
        // bitstream path in the settings.
        if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
        {
            ProgramBitstream(bitFile, false);
            return;
        }

        GenericOKCancelWindow.Run<EmptyResult>(new ProgramFPGAControl(this, bitFile), 1200, null);
    }

    /// <summary>
    /// A missing file throws before any setting changes. With updateBitFile the path is stored
    /// relative to the project folder and saved before programming starts.
    /// </summary>
    internal void ProgramBitstream(string bitFile, bool updateBitFile = false)
    {
        if (!File.Exists(bitFile))
            throw new FileNotFoundException("Missing " + bitFile);

        if (updateBitFile == true)
        {
            vitisSettings.BitstreamFile = NativePath.GetRelativePath2(Path.GetDirectoryName(ProjectFilePath), bitFile, false);
            SaveSettings();
        }

        var xscopeReq = this.XsctInstance;

        // Programming needs the debug settings to carry a debug method configuration. That
        // configuration is read as XilinxDebugSettings XML to get the programming parameters.
        var debugInfo = (ProjectSettings.Debug as EmbeddedDebugSubsystemSettings).DebugMethod.Configuration ?? throw new Exception("Missing debug method configuration");

        var dbg = XmlTools.LoadObject<XilinxDebugSettings>(debugInfo, new Type[0]);
        AppHost.ActionRunner.RunItemized<int>(new ItemizedAction<int>((window) =>
        {
            // The progress scope ties XSCT progress to this task window while ProgramFPGA runs.
            using (new XsctSession.ProgressScope(xscopeReq, window))
            {
                window.ReportTaskProgress(-1, -1, null);
                XsctExtensions.ProgramFPGA(xscopeReq, bitFile, dbg);
            }
            return 0;
        }), "Programming FPGA", default(ErrorHandler), new string[] { "Programming FPGA..." });
    }

    /// <summary>
    /// A descriptor without a BSP throws before any XSCT work starts. After the single request has
    /// finished, the workspace is rescanned so the tree and code model pick up the regenerated BSP.
    /// </summary>
    public void RegenerateBsp(Domain domain)
    {
        var desc = domain.MakeDescriptor();
        if (!desc.HasBSP)
            throw new Exception("Incomplete domain descriptor");

        AppHost.ActionRunner.RunItemized<int>(new ItemizedAction<int>((window) =>
        {
            window.ReportTaskProgress(-1, -1, null);
            using (var req = XsctInstance.Requests.RegenerateBSPForRootDomain_Async(desc))
            {
                req.WaitAndGetResult(window, true);
            }
            return 0;
        }), "Regenerating BSP", default(ErrorHandler), new[] { "Loading BSP...", "Regenerating BSP..." });

        RebuildProject(CoderefreshInitializationType.GUIAspectChanged);
    }

    public void RegenerateBspForPlatform(ParsedPlatform platform)
    {
        // Collects every domain with a BSP root across all domain groups; a null group list counts
        // as empty. Each domain becomes one progress item labelled with its name.
        var descs = platform.DomainGroups.EnsureNotNull().SelectMany(domains => domains.Domains).Where(d => d.BSP?.Root != null).ToArray();

        AppHost.ActionRunner.RunItemized<int>(new ItemizedAction<int>((window) =>
            {
                window.ReportTaskProgress(-1, -1, null);
                foreach (var desc in descs)
                {
                    var nd = desc.MakeDescriptor();
                    // A domain whose descriptor lacks a BSP is marked as failed and skipped, and
                    // the remaining domains are still regenerated one after another.
                    if (!nd.HasBSP)
                        window.ReportTaskCompletion(false);
                    else
                    {
                        using (var req = XsctInstance.Requests.RegenerateBSPForRootDomain_Async(nd))
                            req.WaitAndGetResult(window, false);
                    }
                }
                return 0;
            }), "Regenerating BSP", default(ErrorHandler), descs.ArraySelect(d => "Regenerating " + d.Name + "..."));

        RebuildProject(CoderefreshInitializationType.GUIAspectChanged);
    }

    /// <summary>
    /// LaunchXsct runs first so the platforms are registered with XSCT before the configuration
    /// window uses it. The workspace is rescanned after the window closes.
    /// </summary>
    public void ConfigureBsp(Func<ISelectableXilinxBSPScope[]> func)
    {
        LaunchXsct();
        XilinxBSPConfigurationWindow.Run(func);
        RebuildProject(CoderefreshInitializationType.GUIAspectChanged);
    }

    public override IDELevelProjectInfoForDebugging GetDebuggingInfo()
    {
        IDELevelProjectInfoForDebugging output = new IDELevelProjectInfoForDebugging();
        // Uses the active configuration, which is null until one is chosen.
        FillIdeProjectInfo(m_LastRequestedConfig, output);
        return output;
    }

    public override IDELevelProjectInfoForPropertyEditing GetPropertyEditingInfo(DeviceInfo requestedConfig = null)
    {
        IDELevelProjectInfoForPropertyEditing info = new IDELevelProjectInfoForPropertyEditing();
        // Uses the requested configuration, then the active one, then the first configuration in
        // configurationSource. This gives the editor names to work with before any configuration
        // is chosen.
        var cfg = requestedConfig ?? m_LastRequestedConfig ?? configurationSource?.Configurations?.FirstOrDefault();
        Diagnostics2.Log.Info("Collecting IDE-level information for " + cfg?.ImplicitConfigurationName + "...");
        FillIdeProjectInfo(cfg, info);
        return info;
    }


    public override ProjectConfiguration CreateProjectEditor()
    {
        return new ProjectConfiguration(ProjectSettings, null, GetPropertyEditingInfo(null), false, null, ContextFlags.Default, null);
    }
    
    /// <summary>
    /// Returns an empty array until the first scan has installed a code model provider. The set
    /// removes duplicates when several targets share a file.
    /// </summary>
    public override string[] GetFilesWithExtension(string extension)
    {
        HashSet<string> files = new HashSet<string>();
        m_CodeModelProvider?.CollectHeaderFiles(files, extension);
        return files.ToArray();
    }

    public virtual void OnReloadRequested()
    {
        // A reload requested while the workspace is loading does not start another refresh.
        if (LoadState.Mode != NodeMode.Loading)
            RebuildProject(CoderefreshInitializationType.ReplaceWithNewCoder);
    }

    /// <summary>
    /// Disposes and clears the scanner that RebuildProject started; the next rebuild creates a
    /// fresh one.
    /// </summary>
    public void DisposeTaskRunner()
    {
        ActionDisposable.DisposeAndClear(ref m_WorkspaceLoader);
    }

    void IReloadableProject.Reload()
    {
        RebuildProject(CoderefreshInitializationType.ReplaceWithNewCoder);
    }

    /// <summary>
    /// Each call disposes the previous scanner and configuration context before creating new ones.
    /// GetBuildInfo for the new context reads the startup app and ParsedWorkspace left by the
    /// previous scan. Any exception, including a failed XSCT start, goes to OnWorkspaceParsed as a
    /// failure, which shows the status node instead of the workspace.
    /// </summary>
    public void RebuildProject(CoderefreshInitializationType type = CoderefreshInitializationType.GUIAspectChanged)
    {
        try
        {
            // EnvironmentCheckNeeded finishes the old output sink and opens a fresh one, which the
            // new scanner receives.
            if ((type & CoderefreshInitializationType.EnvironmentCheckNeeded) != 0)
            {
                m_ExistentialToken?.OnFinished();
                m_ExistentialToken = AppHost.ActionRunner.ActiveSession?.CreateOutputSink(NodeExpansionMode.Collapsed, true);
            }

            ActionDisposable.DisposeAndClear(ref m_WorkspaceLoader);
            ActionDisposable.DisposeAndClear(ref m_ConfigurationContext);

            var logContext = BuildLogSinkFactory.CreateBuildLogSink(AdvancedBuildLogSinkRequestType.Configure, ProjectSettings, ProjectFilePath);
            // ForceRegeneration rebuilds the log context with the Write option added and keeps all
            // other fields.
            if ((type & CoderefreshInitializationType.ForceRegeneration) != 0)
                logContext = new BuildLogContext(logContext.RequestType, logContext.Options | ChannelOptions2.Write, logContext.Title, logContext.ProjectFile, logContext.LogMode, logContext.BuildMessageTemplateFile);

            var buildLog = AppHost.ActionRunner.ActiveSession.OpenBuildLog(logContext);
            m_ConfigurationContext = new PathSegments(ProjectSettings, AppHost.ActionRunner.Connections, buildLog?.Output, PathSegments.ContextKind.Configuration, ContextFlags.Default, GetBuildInfo(m_LastRequestedConfig, null), null);

            string logPath = null;
            if(vitisSettings.LogXSCTCommunication)
                logPath = Path.Combine(Path.GetDirectoryName(ProjectFilePath), "XSCT.log");

            if ((type & CoderefreshInitializationType.ReplaceWithNewCoder) != 0)
                ActionDisposable.DisposeAndClear(ref m_XSCT);

            // The context must exist first, because the XSCT working folder is the "XSCT"
            // subfolder of its build directory.
            var rtDir = Path.Combine(m_ConfigurationContext.BuildDirectory, "XSCT");

            // A session is started only when none exists, so rebuilds without ReplaceWithNewCoder
            // reuse the running XSCT. LocateOrPrompt may ask the user for an installation; a null
            // result throws "Failed to launch XSCT".
            if(m_XSCT == null)
                m_XSCT = VitisToolchain.LocateOrPrompt(vitisSettings.VitisVersionHint)?.StartXsct(rtDir, ProjectLocation.LocalPath,  logPath, m_ConfigurationContext.BuildDirectory) ?? throw new Exception("Failed to launch XSCT");

            m_WorkspaceLoader = new VitisWorkspaceScanner(ProjectLocation.LocalPath, buildLog, m_ExistentialToken, BuildConfigurationSource);
            // The build log is completed only when the scan succeeded, but it is disposed in every
            // case. The result is handed to OnWorkspaceParsed through AppHost.Invoke rather than
            // directly from this handler.
            m_WorkspaceLoader.Completed += (workspace, error) =>
            {
                if (error == null && workspace != null)
                    buildLog.Complete();
                buildLog.Dispose();
                AppHost.Invoke(() => OnWorkspaceParsed(workspace, error, false));
            };

            m_WorkspaceLoader.Start();
        }
        catch (Exception ex)
        {
            OnWorkspaceParsed(null, ex, false);
        }
    }

    readonly ExternalProjectImages host;
    readonly XilinxVitisProjectSubsystemSettings vitisSettings;
    readonly VitisItemCommands changeTracker;
    Type m_RecommendedSavedSettingsFormat;
    XsctSession m_XSCT;
    ILineSink m_ExistentialToken;
    /// <summary>
    /// The tree root: a WorkspaceStatusItem before the first successful scan or when no workspace
    /// is available, and a VitisWorkspaceItem once one exists.
    /// </summary>
    AnalysisResult m_ConfigBuilder;

    public override AnalysisResult CurrentConfigurationNode => m_ConfigBuilder;
    public override Type IconIndexType => typeof(ExternalProjectImages.ExternalProjectImageIndex);
    BuildConfiguration m_LastRequestedConfig;
    PathSegments m_ConfigurationContext;
    VitisWorkspaceScanner m_WorkspaceLoader;
    WorkspaceCodeModelProvider m_CodeModelProvider;
    IProjectTarget m_StartupApp;
    /// <summary>
    /// The applications offered as startup choices, rebuilt on each parse; null before the first
    /// one.
    /// </summary>
    IProjectTarget[] m_AvailableApplications;
    OnBoardingDiscoveryTip m_DiscoveryTip;

    internal ParsedVitisWorkspace ParsedWorkspace { get; private set; }

    /// <summary>
    /// A workspace that arrives together with an error is still applied, with the load state left
    /// at Failed. With no workspace, the root falls back to a status node that reports the mode.
    /// </summary>
    private void OnWorkspaceParsed(ParsedVitisWorkspace workspace, Exception error, bool isIncremental)
    {
        if(error != null)
            LoadState = ProjectLoadState.Create(NodeMode.Failed);
        else 
            LoadState = ProjectLoadState.Create(NodeMode.Loaded);

        if(workspace != null)
        {
            workspace.SetupBackLinks();
            ParsedWorkspace = workspace;
            if (m_ConfigurationContext != null)
                XmlTools.SaveObject(workspace, Path.Combine(m_ConfigurationContext.BuildDirectory, "ParsedWorkspace.xml"), new Type[0]);
            var workspaceItem = m_ConfigBuilder as VitisWorkspaceItem;
            // The existing workspace node is kept when UpdateFilter accepts the new parse.
            // Otherwise a new root is built and OnRootNodeReplaced tells the tree to reload.
            if (workspaceItem == null || !workspaceItem.UpdateFilter(workspace))
            {
                m_ConfigBuilder = workspaceItem = new VitisWorkspaceItem(this, workspace);
                OnRootNodeReplaced();
            }

            // Targets that are not AppView are kept. AppView targets are kept only when their app
            // is known and is not a library, so an AppView with a null App is dropped as well.
            m_AvailableApplications = AllObjectsOfType<IProjectTarget>(workspaceItem).Where(a => !(a is AppView view) || view.App?.IsLibrary == false).ToArray();
            // The saved startup name is matched by title, then the first application is used, and
            // the result is null when there are no applications.
            StartupApplicationSetting = m_AvailableApplications.FirstOrDefault(a => MatchesRequestedStartupApp(a)) ?? m_AvailableApplications.FirstOrDefault();
            // A new provider is installed on every parse. It holds the configuration that was
            // active at that moment, so a configuration change needs a rebuild to reach the code
            // model.
            CodeModelUpdater.SetCodeModelProvider(m_CodeModelProvider = new WorkspaceCodeModelProvider(workspace, m_LastRequestedConfig, vitisSettings.VitisVersionHint), isIncremental);

            m_DiscoveryTip?.Refresh();
            return;
        }
        if (!(m_ConfigBuilder is WorkspaceStatusItem))
        {
            m_ConfigBuilder = new WorkspaceStatusItem(this);
            OnRootNodeReplaced();
        }

        (m_ConfigBuilder as WorkspaceStatusItem)?.ReportState(LoadState.Mode);
    }

    /// <summary>
    /// The node and the nodes under it that are of the type, the node first.
    /// </summary>
    static IEnumerable<T> AllObjectsOfType<T>(AnalysisResult node) where T : class
    {
        if (node is T t)
            yield return t;
        // A null child list counts as empty. The walk is depth-first, so results come in tree
        // order with each parent before its children.
        foreach (var child in node.Children2 ?? Enumerable.Empty<AnalysisResult>())
            foreach (var result in AllObjectsOfType<T>(child))
                yield return result;
    }

    /// <summary>
    /// Adds one "Applications" node per available app ahead of the base items; none appear before
    /// the first parse.
    /// </summary>
    public override void AddTreeItems(List<IKeyedDescriptor> output)
    {
        foreach (var app in m_AvailableApplications ?? new IProjectTarget[0])
            output.Add(new ApplicationNode(app));

        base.AddTreeItems(output);
    }

    /// <summary>
    /// Choosing an application node makes that app the startup app; every other item goes to the
    /// base handler.
    /// </summary>
    public override void HandleTreeItemSelected(IKeyedDescriptor element)
    {
        if (element is ApplicationNode app)
        {
            SelectStartupApplication(app.App);
        }

        else
            base.HandleTreeItemSelected(element);
    }

    /// <summary>
    /// The base value takes precedence, and the name saved in the Vitis mode settings is the
    /// fallback.
    /// </summary>
    public override string StartupAppName => base.StartupAppName ?? vitisSettings?.ProjectModeSettings?.StartupAppName;

    /// <summary>
    /// The choice is stored by title. On the next parse MatchesRequestedStartupApp picks the first
    /// app in tree order with that title, so apps with duplicate titles resolve to the earliest
    /// one.
    /// </summary>
    public void SelectStartupApplication(IProjectTarget app)
    {
        DisposeTaskRunner();

        vitisSettings.ProjectModeSettings.StartupAppName = app.Title;
        StartupApplicationSetting = app;
        SaveSettings();
        SelectMandatoryApplication();
    }

    private bool MatchesRequestedStartupApp(IProjectTarget a)
    {
        return a.Title == vitisSettings.ProjectModeSettings.StartupAppName;
    }

    protected override IDELevelProjectInfoForBuilding GetBuildInfo(DeviceInfo requestedConfig, EntryBase options)
    {
        IDELevelProjectInfoForBuilding info = new IDELevelProjectInfoForBuilding();
        FillIdeProjectInfo(requestedConfig, info);

        // Only a ProjectEntryHolder carries a request; its source is attached to the
        // Vitis-specific info so the build knows which entry asked for it.
        if (options is ProjectEntryHolder opt)
        {
            if (info.ProjectSpecificInfo is XilinxVitisProjectIDEInfo d)
                d.Request = opt.Source;
        }

        return info;
    }

    /// <summary>
    /// Null until a configuration is chosen; the scanner receives this value on each rebuild.
    /// </summary>
    public IBuildConfigurationSource BuildConfigurationSource => m_LastRequestedConfig;

    public void QueueBuildRequest(ProjectEntry entry, bool skipOutputCheck = false, bool fullRebuildBeforeReturning = true)
    {
        // skipOutputCheck selects a Clean, otherwise a Build; only imported paths are requested in
        // either case.
        RebuildProjectAsync(new ProjectEntryHolder() { Source = entry, m_Type = skipOutputCheck ? VirtualProjectBuildType.Clean : VirtualProjectBuildType.Build, OnlyNeedImportedPaths = true, FullRebuildBeforeReturning = fullRebuildBeforeReturning });
    }

    /// <summary>
    /// The base is disposed first. Errors while closing XSCT are ignored, and m_XSCT keeps its
    /// reference.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();

        try
        {
            XsctInstance?.Dispose();
        }
        catch
        { }
    }

    /// <summary>
    /// Unlike StartDebugSession, the given app is used whatever the saved startup app is, and the
    /// debugging flag is passed through unchanged.
    /// </summary>
    public void LaunchApplicationDebug(IProjectTarget app, bool debugging)
    {
        var dbgInfo = new IDELevelProjectInfoForDebugging();
        FillIdeProjectInfo(m_LastRequestedConfig, dbgInfo, app);

        GDBSessionLaunchOptions options = new GDBSessionLaunchOptions()
        {
            MainSettingsFile = new ProjectSettingsFileInfo(ProjectSettings.SavedFileName),
            ProjectInfo = dbgInfo
        };

        AppHost.ActionRunner.ActiveSession.OpenGDBSession(options, debugging);
    }

    /// <summary>
    /// Re-applies the current parse on the UI thread without rescanning, for example after an
    /// external app is added; it does nothing when no parse exists.
    /// </summary>
    public void NotifyWorkspaceChanged()
    {
        var ws = ParsedWorkspace;
        if (ws == null)
            return;

        AppHost.Invoke(() =>
        {
            OnWorkspaceParsed(ws, null, false);
        });
    }

    public DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string file)
    {
        ParsedApp selectedApp = null;
        var ws = ParsedWorkspace;
        if (ws == null)
            return null;
        // Finds the first app whose source files include the given file, compared with IsSamePath.
        // When none does, selectedApp stays null and the context still lists every app.
        foreach (var app in ws.Apps)
        {
            foreach (var child in app.GetAllSourceFiles())
                if (NativePath.IsSamePath(child, file))
                {
                    selectedApp = app;
                    break;
                }

            if (selectedApp != null)
                break;
        }
        return new DiscoveredHeaderDirectoryAddContext[]
        {
            new DiscoveredHeaderDirectoryAddContext.SpecificTarget(DiscoveredHeaderDirectoryAddContext.TargetType.Xilinx, ws.Apps.ToArray(), selectedApp)
        };
    }

    public void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> dirs, DiscoveredHeaderDirectoryAddContext context)
    {
        // Requires a context for a specific target whose selection is a ParsedApp, and throws
        // otherwise.
        var selectedApp = (context as DiscoveredHeaderDirectoryAddContext.SpecificTarget)?.SelectedTarget as ParsedApp ?? throw new Exception("Invalid app");
        foreach (var dir in dirs)
        {
            var relPath = NativePath.GetRelativePath2(selectedApp.BaseDirectory, dir.OriginalDirectory, false).Replace('\\', '/');
            // Each folder is made relative to the app's base folder, converted to Eclipse form and
            // sent as its own "include-path" update. LaunchXsct runs once per folder, so
            // EnsureVitisLibrariesBuilt repeats for every folder.
            LaunchXsct().UpdateApplicationProperties(selectedApp.Name, "include-path", XsctSession.ChangeKind.Replace, AdjustPathForEclipse(relPath, true));
        }

        RebuildProject(CoderefreshInitializationType.GUIAspectChanged);
    }

    public IHighLevelHeaderDiscoveryTip TryGetHighLevelHeaderDiscoveryTip(MissingHeaderFile[] missingHeaders, bool isBroken)
    {
        // A tip is offered only when headers are missing and at least one domain's BSP reports
        // missing includes. The same tip object is reused, and each parse refreshes it.
        if (missingHeaders?.Length > 0 && ParsedWorkspace?.AllDomains?.FirstOrDefault(d => d.BSP?.IsMissingIncludes == true) != null)
        {
            if (m_DiscoveryTip == null)
                m_DiscoveryTip = new OnBoardingDiscoveryTip(this);
            return m_DiscoveryTip;
        }
        return null;
    }

    public virtual void OnProjectLoaded()
    {
        // Deferred through AppHost.Invoke. When no scan has finished yet, ParsedWorkspace is null
        // and no regeneration happens.
        AppHost.Invoke(OnNonOptionalRecoderefreshRequested);
    }

    private void OnNonOptionalRecoderefreshRequested()
    {
        var ws = ParsedWorkspace;
        // A BSP reported as missing includes forces a regenerating rebuild.
        if (ws?.AllDomains?.FirstOrDefault(d => d.BSP?.IsMissingIncludes == true) != null)
        {
            RebuildProject(CoderefreshInitializationType.ForceRegeneration);
        }
    }

    private class ProjectDebugContext : DebugContextBase, IAdvancedProjectDebugContext, IAdvancedProjectDebugService
    {
        XilinxVitisProject m_Project;

        public ProjectDebugContext(XilinxVitisProject project)
        {
            m_Project = project;
        }

        public string DebuggedCpu
        {
            get { return m_Project.StartupApplicationSetting?.AppDebuggableCpu; }
        }

        public bool HasBootloader
        {
            // Reports a bootloader while no workspace has been parsed.
            get { return m_Project.ParsedWorkspace?.HasBootloader ?? true; }
        }

        public XsctSession GetWorkspaceModel()
        {
            return m_Project.XsctInstance;
        }
    }

    protected class ApplicationNode : ProjectTreeElement
    {
        IProjectTarget m_App;

        public IProjectTarget App => m_App;

        public ApplicationNode(IProjectTarget app) : base(app.Title, "Applications", null)
        {
            m_App = app;
        }
    }

    /// <summary>
    /// Builds the IntelliSense model from one parsed workspace and the configuration active when it
    /// was created; a new parse installs a new provider.
    /// </summary>
    private class WorkspaceCodeModelProvider : CodeModelProviderBase
    {
        ParsedVitisWorkspace m_Workspace;
        BuildConfiguration m_Configuration;
        string m_VitisVersion;

        public Toolchain2 NoDebugPaths
        {
            get { return null; }
        }

        public WorkspaceCodeModelProvider(ParsedVitisWorkspace workspace, BuildConfiguration configuration, string vitisVersion)
        {
            m_Workspace = workspace;
            m_Configuration = configuration;
            m_VitisVersion = vitisVersion;
        }

        /// <summary>
        /// A null extension map accepts every file. Otherwise the extension, dot included, must map
        /// to true, so ".c" needs an entry set to true and unknown extensions are skipped.
        /// </summary>
        public void AddSourceFilesToDocuments(SourceFileSet files, Dictionary<string, bool> extensions)
        {
            foreach (ParsedTarget target in m_Workspace.AllTargets)
            {
                foreach (string file in target.GetAllSourceFiles())
                {
                    if (extensions == null || extensions.GetOrDefault(Path.GetExtension(file)))
                        files.AddFile(new DocumentPath(file, null, null), true);
                }
            }
        }

        /// <summary>
        /// Returns null when the toolchain was not found. Otherwise tool names are derived from the
        /// toolchain name, so "arm-none-eabi" gives "bin\arm-none-eabi-gcc.exe" and the ID
        /// "com.xilinx.vitis.arm-none-eabi".
        /// </summary>
        private ToolchainInfo CreateToolchain(VitisToolchain.Toolchain2 toolchain)
        {
            if (toolchain.RootDirectory == null)
                return null;

            var source = new ToolchainSource.Other(toolchain.RootDirectory);
            var definition = new Toolchain();
            definition.ToolchainName = "Xilinx toolchain for " + toolchain.Name;
            definition.BinaryDirectory = "bin";
            definition.GNUTargetID = toolchain.Name;
            definition.GCCExecutable = toolchain.Name + "-gcc.exe";
            definition.GXXExecutable = toolchain.Name + "-g++.exe";
            definition.GDBExecutable = toolchain.Name + "-gdb.exe";
            definition.ToolchainID = "com.xilinx.vitis." + toolchain.Name;
            return new ManagedToolchain(new LoadedToolchain(source, definition, false)).Evaluate(null, default(EvaluationContext2));
        }

        /// <summary>
        /// BSP libraries and built-in apps are added before the workspace apps. Because CreateEntry
        /// overwrites FileMap, a file shared by a library and an app ends up mapped to the app's
        /// entry.
        /// </summary>
        public ProjectModel BuildCodeModel(CppProjectEngine.Settings.CFLAGSFilters filter, SourceFileSet files, Dictionary<string, bool> extensions, GalleRio.CppEngine.IntelliSenseSetupProgressObject progress, GalleRio.CppEngine.CodeSenseProfile profile)
        {
            progress?.UpdateProgress("Building code model...", -1d);
            var model = new ProjectModel
            {
                Entries = new List<CodeModelEntry>(),
                FileMap = new Dictionary<string, CodeModelEntry>(),
                Targets = ProjectModel.ProjectTarget.Sources | ProjectModel.ProjectTarget.Headers,
                Flags = ProjectModel.ProjectFlags.ExternalBuild
            };

            // LocateOrPrompt may ask for an installation; the result is then used for every domain
            // and app.
            var installation = VitisToolchain.LocateOrPrompt(m_VitisVersion);
            foreach (ParsedPlatform platform in m_Workspace.Platforms)
            {
                foreach (DomainGroup group in platform.DomainGroups.EnsureNotNull())
                {
                    foreach (Domain domain in group.Domains)
                    {
                        // A domain without processor folders is skipped entirely, built-in app
                        // included.
                        if (domain.BSP?.ProcessorDirectories == null)
                            continue;

                        var toolchain = CreateToolchain(installation.FindToolchain(domain.BSP.ToolchainTarget));
                        foreach (BSPProcessorDirectory processorDir in domain.BSP.ProcessorDirectories)
                        {
                            foreach (BSPLibrary library in processorDir.Libraries)
                            {
                                if (library.SourceFiles == null)
                                    continue;

                                var entry = CreateEntry(library, filter, model, toolchain, files);
                                // The processor's include folder is added after the library's own
                                // folders, so the library's folders are searched first.
                                if (entry != null && processorDir.IncludeDirectory?.FullPath != null)
                                    entry.GetConfiguration().IncludeDirectories.Add(new CodeModelEntry.FlagItem { Kind = CodeModelEntry.FlagKind.IncludeDirectory, Value = processorDir.IncludeDirectory.FullPath });
                            }
                        }

                        if (domain.BuiltInApp != null)
                            CreateEntry(domain.BuiltInApp, filter, model, toolchain, files);
                    }
                }
            }

            foreach (ParsedApp app in m_Workspace.Apps)
            {
                string toolchainName = m_Workspace.LookupToolchainForApp(app);
                var toolchain = CreateToolchain(installation.FindToolchain(toolchainName));
                var entry = CreateEntry(app, filter, model, toolchain, files);
                if (entry == null || app.Configurations == null)
                    continue;

                // Prefers the app configuration whose class suffix matches the active Debug or
                // Release entry. Without an active entry nothing matches, so the first
                // configuration is used.
                var appConfiguration = app.Configurations.FirstOrDefault(MatchesConfiguration) ?? app.Configurations.FirstOrDefault();
                if (appConfiguration == null)
                    continue;

                var fileConfiguration = entry.GetConfiguration();
                foreach (string dir in appConfiguration.IncludeDirectories)
                {
                    // Include folders that cannot be turned into a full path are dropped.
                    string fullPath = NativePath.GetFullPathOrNull(dir);
                    if (fullPath != null)
                        fileConfiguration.IncludeDirectories.Add(new CodeModelEntry.FlagItem { Kind = CodeModelEntry.FlagKind.IncludeDirectory, Value = fullPath });
                }

                foreach (string macro in appConfiguration.PreprocessorMacros)
                    fileConfiguration.PreprocessorMacros.Add(CodeModelEntry.PreprocessorMacro.FromAEqualsBForm(macro, false));
            }

            return model;
        }

        /// <summary>
        /// The entry is added to the model even when the target has no source files. Include
        /// folders are joined to the target's base folder, and macros are read in NAME=VALUE form.
        /// </summary>
        private static CodeModelEntry CreateEntry(ParsedTarget target, CppProjectEngine.Settings.CFLAGSFilters filter, ProjectModel model, ToolchainInfo toolchain, SourceFileSet files)
        {
            var entry = new CodeModelEntry(filter) { Toolchain = toolchain };
            var fileConfiguration = entry.GetConfiguration();
            foreach (string dir in target.RelativeIncludeDirs)
                fileConfiguration.IncludeDirectories.Add(new CodeModelEntry.FlagItem { Kind = CodeModelEntry.FlagKind.IncludeDirectory, Value = Path.Combine(target.BaseDirectory, dir) });

            foreach (string macro in target.PreprocessorMacros)
                fileConfiguration.PreprocessorMacros.Add(CodeModelEntry.PreprocessorMacro.FromAEqualsBForm(macro, false));

            model.Entries.Add(entry);
            foreach (string file in target.GetAllSourceFiles())
            {
                if (files != null)
                    files.AddFile(new DocumentPath(file, null, null), true);
                model.FileMap[file] = entry;
            }

            return entry;
        }

        public bool ShouldSkipFile(string file)
        {
            return false;
        }

        /// <summary>
        /// Despite its name, this collects source files as well as headers. Extensions are compared
        /// with the dot and ignoring case, so ".H" matches ".h".
        /// </summary>
        public void CollectHeaderFiles(HashSet<string> result, string extension)
        {
            foreach (ParsedTarget target in m_Workspace.AllTargets)
            {
                foreach (string file in target.GetAllSourceFiles().Concat(target.GetAllHeaderFiles()))
                {
                    if (string.Equals(Path.GetExtension(file), extension, StringComparison.OrdinalIgnoreCase))
                        result.Add(file);
                }
            }
        }

        private bool MatchesConfiguration(ParsedAppConfiguration cfg)
        {
            // Without an active configuration nothing matches, and callers fall back to the first
            // configuration.
            return m_Configuration?.MatchesAppConfiguration(cfg) ?? false;
        }
    }
}

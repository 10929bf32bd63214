/*
 * Adapts the generic CMake project model to ESP-IDF projects: it sorts CMake targets into a
 * startup component, regular components, external IDF components, test libraries and unknown
 * targets, and exposes ESP-IDF actions such as flashing, opening sdkconfig and the device
 * terminal. ApplyProjectContext fills CachedInfo and may write the IDF path to a file in the build
 * folder. OnBuildDirectoryPrepared later compares that file with the configured IDF_PATH and
 * deletes the build folder when they differ. FindOrCreateTargetNode reads CachedInfo.IDFPath to
 * decide which components are external and stores the result in CurrentModel. CurrentModel is then
 * used by MatchesTarget, HandleFeatureAction and FillProjectInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalmeZa.Commands;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.ProjectEngine;
using VisualGDB.WPF.Embedded;
using VisualGDB.Core.CMakeClient.CMakeFileAPIModel;
using VisualGDB.Core.CMakeClient;

internal partial class EspIdfCMakeSubsystem : CMakeProject, IProjectFeatureProvider
{
    public EspIdfCMakeSubsystem(IconCatalog iconCatalog, VisualGDBProjectSettings2 projectSettings, CMakeBuildSubsystemSettings.ESPIDFSettings settings) : base(iconCatalog, projectSettings)
    {
        // The settings object is kept by reference, so later writes such as MainComponentName,
        // EnabledUnitTests and SuppressTestPrerequisiteChecks change it directly.
        espIdfSettings = settings;
        outputLog = new OutputLog();
        isIdfManaged = true;
    }

    /// <summary>
    /// Extra configurations that CreateConfigurations adds; IsUnitTestBuild is true exactly when
    /// one of these is active.
    /// </summary>
    private class EspIdfConfigurationEntry : BuildConfigurationBase
    {
        public EspIdfConfigurationEntry(CMakeProject parentProject, string type) : base(parentProject, CorrectRelativePaths(type), null) { }
    }

    protected override CMakeEditManager CreateTargetTracker()
    {
        return new EspIdfCMakeEditManager(this);
    }

    /// <summary>
    /// Inserts each extra entry directly before its matching regular configuration. From [Debug,
    /// Release] the result is [Debug*, Debug, Release*, Release]. When a name is missing, the entry
    /// goes to index 0.
    /// </summary>
    protected override DeviceInfo[] CreateConfigurations()
    {
        var configurations = base.CreateConfigurations().ToList();
        if (GlobalConfiguration.GetBooleanSetting(GlobalConfiguration.Settings.ShowESPIDFBuildConfigurations, false))
        {
            int idx = configurations.IndexOf(c => c.ImplicitConfigurationName == "Release") ?? 0;
            configurations.Insert(idx, new EspIdfConfigurationEntry(this, "Release"));

            idx = configurations.IndexOf(c => c.ImplicitConfigurationName == "Debug") ?? 0;
            configurations.Insert(idx, new EspIdfConfigurationEntry(this, "Debug"));
        }
        return configurations.ToArray();
    }

    /// <summary>
    /// Throws when the file is absent, so callers such as ResolveConfigFile need the build folder
    /// to have been generated first.
    /// </summary>
    public static ESPIDFProjectDescription ReadProjectDescription(string buildDirectory)
    {
        string fileName = Path.Combine(buildDirectory, "project_description.json");
        if (!File.Exists(fileName))
            throw new Exception(fileName + " doesn't exist.");

        return (ESPIDFProjectDescription)ProgressStorage.DeserializeFromXML(typeof(ESPIDFProjectDescription), File.ReadAllText(fileName).ConvertFromUTF8(), false);
    }

    /// <summary>
    /// Wipes the build folder when the IDF path recorded there differs from the current IDF_PATH,
    /// so CMake output from another ESP-IDF checkout is not reused. Any error is only logged and
    /// the build continues.
    /// </summary>
    protected override void OnBuildDirectoryPrepared(VirtualProjectBuildState state, ISimpleLog log)
    {
        base.OnBuildDirectoryPrepared(state, log);

        try
        {
            string cachedPathFileName = Path.Combine(state.ProjectFolder, PathInCMakeBuildFolder);
            // IDF_PATH is normalized to a full path here, in the same way ApplyProjectContext
            // normalizes it before writing the file. This keeps the case-insensitive comparison
            // below from failing on relative and absolute spellings of one folder.
            string requiredPath = state.FullConfiguration?.FirstOrDefault(c => c.Key == "IDF_PATH")?.Value;
            if (requiredPath != null)
                requiredPath = Path.GetFullPath(requiredPath);

            if (requiredPath != null && File.Exists(cachedPathFileName))
            {
                var cachedPath = File.ReadAllText(cachedPathFileName).Trim();
                // The length check keeps very short folder paths, such as a drive root, from being
                // deleted.
                if (StringComparer.InvariantCultureIgnoreCase.Compare(requiredPath, cachedPath) != 0 && state.ProjectFolder.Length > 5)
                {
                    log?.Info($"ESP-IDF path changed from {cachedPath} to {requiredPath}. Deleting {state.ProjectFolder}...");
                    IOProgressReporting.DeleteIOEntryAsynchronously(Path.GetFullPath(state.ProjectFolder), 5);
                }

            }
        }
        catch (Exception ex)
        {
            LoggingHub.Instance.Error(ex, "Failed to check the ESP-IDF project parameters consistency");
        }
    }

    /// <summary>
    /// Adds the ESP-IDF flashing arguments to the debug info. If anything fails, the error is
    /// logged and the values set by the base method are kept.
    /// </summary>
    protected override void FillDebugInfo(IDELevelProjectInfoForDebugging ideInfo, BuildConfigurationBase requiredState, CMakeTargetItem targetNode)
    {
        base.FillDebugInfo(ideInfo, requiredState, targetNode);

        try
        {
            // CachedInfo is set only by ApplyProjectContext; before that call this throws and the
            // catch logs the failure.
            string cmakeBuildDirectory = CachedInfo?.CMakeBuildFolder ?? throw new Exception("Unable to determine CMake build directory");

            var flasherFile = Path.Combine(cmakeBuildDirectory, "flasher_args.json");
            if (!File.Exists(flasherFile))
                throw new Exception("Missing " + flasherFile);

            var config = (ESPIDFFlasherArgs)ProgressStorage.DeserializeFromXML(typeof(ESPIDFFlasherArgs), File.ReadAllText(flasherFile).ConvertFromUTF8(), false);
            // Each flash_files entry with a non-empty value becomes an offset followed by the file
            // path joined to the build folder with forward slashes; write_flash_args are appended
            // after them. For example, {"0x1000": "bootloader/bootloader.bin", "0x8000": ""} with
            // build folder C:\b gives "0x1000 C:/b/bootloader/bootloader.bin", and the empty entry
            // is dropped.
            var commandLine = CommandLineArgumentList.FromString(string.Join(" ", config.flash_files.EnsureNotNull().Where(kv => !string.IsNullOrEmpty(kv.Value)).SelectMany(kv => new[] { kv.Key, string.IsNullOrEmpty(kv.Value) ? "" : PathHelper.Combine(cmakeBuildDirectory.Replace('\\', '/'), kv.Value) }).Where(a => a != "").Concat(config.write_flash_args.EnsureNotNull())), "");

            var cm = Context?.OptionalGetSubsystem<CMakeBuildSubsystem>(false) ?? throw new Exception("Failed to locate CMake build subsystem");
            // The template is cloned so that adding "flash" and the environment does not change
            // the shared CMake settings.
            var makeCommand = cm.Settings.MakeCommandTemplate.Clone();
            makeCommand.AppendArguments("flash");
            makeCommand.WorkingDirectory = cmakeBuildDirectory;

            var extraEnv = cm.ChangeEnvironment(Context, cm.GetEnvironmentTransformations(Context, EnvironmentTransformationKind.Build), true);
            makeCommand.Environment = extraEnv.Environment;
            makeCommand = Context.Host.ConvertPathsForExternalTool(makeCommand, true);

            ideInfo.AdditionalEmbeddedVariables = commandLine.ToPowerShellArgumentString(Context ?? throw new Exception("Project context not set for ESP-IDF project"), makeCommand, true);
        }
        catch (Exception ex)
        {
            LoggingHub.Instance.Error(ex, "Failed to query ESP-IDF-specific CMake info");
        }
    }

    public ManagedToolchain Toolchain { get => Context?.Toolchain; }

    /// <summary>
    /// Passes the configured COM port and baud rate to the build as ESPPORT and ESPBAUD, leaving
    /// out any that are empty. In unit-test configurations it also lists the components that have
    /// test folders.
    /// </summary>
    protected override void FillProjectInfo(IDELevelProjectInfoForDebugging ideParams, BuildConfigurationBase requiredState)
    {
        base.FillProjectInfo(ideParams, requiredState);

        if (ideParams.CMakeInfo != null)
        {
            ideParams.CMakeInfo.ShowMemoryUsageOutput = true;
            ideParams.CMakeInfo.ExtraBuildEnvironment = new ZalmeZa.Commands.ModifiedEnvirionment { Records = new[] { new ZalmeZa.Commands.ModifiedEnvirionment.Record("ESPPORT", espIdfSettings.COMPort), new ZalmeZa.Commands.ModifiedEnvirionment.Record("ESPBAUD", espIdfSettings.BaudRate) }.Where(r => !string.IsNullOrEmpty(r.Value)).ToList() };

            if (IsUnitTestBuild)
            {
                ideParams.CMakeInfo.HasUnitTests = true;
                // Only components marked as IDFTestComponent by the first pass of
                // FindOrCreateTargetNode appear here; components without a source directory are
                // dropped as nulls.
                ideParams.CMakeInfo.Extension = new CMakeSpecificIDEInfo.ESPIDFExtension
                {
                    TestableComponents = CurrentModel?.Components?.Where(c => (c.ExtraData as ComponentExtraState)?.FoundType == ComponentExtraState.SourceType.IDFTestComponent)?.Select(GetTestableComponentInfo)?.WhereNotNullArray()
                };
            }
        }
    }

    /// <summary>
    /// For source directory C:\p\components\foo this gives component name foo and a test path of
    /// C:\p\components\foo followed by TestFolderName.
    /// </summary>
    private CMakeSpecificIDEInfo.ESPIDFExtension.TestableComponentInfo GetTestableComponentInfo(ProjectModel2.ProjectTarget arg)
    {
        string nameOnDisk = arg?.SourceDirectory;
        if (nameOnDisk == null)
            return null;
        return new CMakeSpecificIDEInfo.ESPIDFExtension.TestableComponentInfo
        {
            ComponentName = Path.GetFileName(nameOnDisk),
            TestPath = Path.GetFullPath(Path.Combine(nameOnDisk, TestFolderName))
        };
    }

    /// <summary>
    /// Records where this configuration's build folder, project file and IDF path are. Only manual
    /// folder updates write the IDF path file that OnBuildDirectoryPrepared checks later.
    /// </summary>
    protected override void ApplyProjectContext(ProjectBuildContext context, VirtualProjectBuildState buildState, BuildState state)
    {
        base.ApplyProjectContext(context, buildState, state);
        try
        {
            var requiredPath = buildState.FullConfiguration?.FirstOrDefault(c => c.Key == "IDF_PATH")?.Value;
            if (requiredPath != null)
                requiredPath = Path.GetFullPath(requiredPath);

            this.CachedInfo = new CachedProjectInfo
            {
                CMakeBuildFolder = buildState.ProjectFolder,
                CMakeProjectPath = buildState.ProjectDescriptionFile,
                IDFPath = requiredPath
            };

            if (requiredPath != null && buildState.ProjectFolder != null && state == BuildState.ManualFolderUpdate)
                File.WriteAllText(Path.Combine(buildState.ProjectFolder, PathInCMakeBuildFolder), requiredPath);
        }
        catch (Exception ex)
        {
            LoggingHub.Instance.Error(ex, "failed to save cached ESP-IDF CMake project info");
        }
    }

    public CachedProjectInfo CachedInfo { get => cachedInfo; private set => cachedInfo = value; }

    public EspIdfTargetModel CurrentModel { get => currentModel; private set => currentModel = value; }

    /// <summary>
    /// Attaches a ComponentExtraState to the target on first use. Existing ExtraData of any other
    /// type is replaced.
    /// </summary>
    private static ComponentExtraState GetExtraState(ProjectModel2.ProjectTarget t)
    {
        if (t.ExtraData is ComponentExtraState es)
            return es;
        t.ExtraData = es = new ComponentExtraState();
        return es;
    }

    /// <summary>
    /// Builds the ESP-IDF view of the CMake targets in two passes. The first pass indexes targets
    /// by full source directory and marks components that contain a test folder. The second pass
    /// classifies each static library. Any failure is logged and the generic CMake node is returned
    /// instead.
    /// </summary>
    protected override CMakeTargetItem FindOrCreateTargetNode(ProjectModel2 c, bool showErrors, ICMakeProjectConfigurationProvider configurationProvider)
    {
        try
        {
            var pd = new EspIdfTargetModel();
            var idfComponentsRoot = CachedInfo?.IDFPath;
            // The single EXECUTABLE target is the ESP-IDF application itself and is skipped in the
            // classification below.
            pd.MainTarget = c.Targets.FirstOrDefault(t => t.Definition.type == "EXECUTABLE")
                ?? throw new Exception("Failed to locate the primary target of the ESP-IDF project");
            if (configurationProvider is TextBasedCMakeConfigProvider tcfg)
                pd.RegularComponents.Configuration = tcfg.Configuration;
            else
                pd.RegularComponents.Configuration = null;

            var componentsByPath = new Dictionary<string, ProjectModel2.ProjectTarget>(StringComparer.InvariantCultureIgnoreCase);

            foreach (var t in c.Targets)
            {
                try
                {
                    if (t.SourceDirectory != null)
                    {
                        var t_path = Path.GetFullPath(t.SourceDirectory);
                        // Keys are compared ignoring case, so a test library can find its parent
                        // component even when path case differs.
                        componentsByPath[t_path] = t;

                        if (Directory.Exists(Path.Combine(t_path, TestFolderName)))
                        {
                            GetExtraState(t).FoundType = ComponentExtraState.SourceType.IDFTestComponent;
                            // A test component counts as checked only when its folder name appears
                            // in the provider's enabled list; this is the same name format that
                            // UpdateTestComponents writes.
                            if (configurationProvider is TextBasedCMakeConfigProvider tcfg2 && tcfg2.EnabledUnitTests?.Contains(Path.GetFileName(t_path)) == true)
                                GetExtraState(t).CheckedByUser = true;
                        }

                    }
                }
                catch
                {
                }
            }

            foreach (var t in c.Targets)
            {
                if (t == pd.MainTarget)
                    continue;
                else if (t.Definition.type == "STATIC_LIBRARY")
                {
                    ProjectModel2.ProjectTarget containingComponent = null;
                    string path;
                    bool isExternal;
                    try
                    {
                        path = t.SourceDirectory;
                        if (path != null)
                            path = Path.GetFullPath(path);

                        // A library whose source folder is TestFolderName is a test library. Its
                        // parent folder is looked up among the components indexed above.
                        if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(path), TestFolderName) == 0)
                            componentsByPath.TryGetValue(Path.GetDirectoryName(path), out containingComponent);

                        // The separator checks stop a sibling folder from matching: with root
                        // C:\idf, C:\idf\components\log is external but C:\idf2\x is not. When no
                        // IDF path is cached, this call throws and the catch treats the target as
                        // local.
                        isExternal = path.StartsWith(idfComponentsRoot, StringComparison.InvariantCultureIgnoreCase)
                            && (path.Length == idfComponentsRoot.Length || idfComponentsRoot.EndsWith(Path.DirectorySeparatorChar.ToString()) || path[idfComponentsRoot.Length] == Path.DirectorySeparatorChar);
                    }
                    catch (Exception ex)
                    {
                        LoggingHub.Instance.Error(ex, $"failed to determine target type for {t.Name}");
                        isExternal = false;
                    }

                    if (isExternal)
                        GetExtraState(t).IsDependencyExternal = true;
                    // A test library is linked both ways with its component and is kept out of
                    // every list in the model, even if it is also external.
                    if (containingComponent != null)
                    {
                        GetExtraState(containingComponent).SetTestLibrary(t, false);
                        GetExtraState(t).SetTestLibrary(containingComponent, true);
                    }
                    else if (isExternal)
                        pd.ExternalDependencies.Add(t);
                    else if (pd.Startup == null && IsMainComponent(t.Definition))
                        pd.Startup = t;
                    else
                        pd.RegularComponents.Add(t);
                }
                else
                    pd.UnknownTargets.Add(t);
            }

            // With no component matching IsMainComponent, the first regular component becomes the
            // startup one; with none at all, the whole model falls back to the base behavior.
            if (pd.Startup == null)
            {
                if (pd.RegularComponents.Items.Count > 0)
                {
                    pd.Startup = pd.RegularComponents.Items[0];
                    pd.RegularComponents.Items.RemoveAt(0);
                }
                else
                    throw new Exception("Could not find any components outside the ESP-IDF folder");
            }

            var pm = RootNode as EspIdfRootNode;
            // The existing root node is reused when it accepts the new model; otherwise a new one
            // replaces it.
            if (pm?.Refresh(pd) != true)
                RootNode = pm = new EspIdfRootNode(this, pd);

            CurrentModel = pd;

            try
            {
                // The check can set SuppressTestPrerequisiteChecks through the out parameter,
                // which stops it from running on later reloads. Its errors are shown to the user
                // but do not abort building the model.
                if (IsUnitTestBuild && CachedInfo != null && ((CMakeProjectModel)this).Options.AllowCheckingRequiredIDFPackages && !espIdfSettings.SuppressTestPrerequisiteChecks)
                    EspIdfTestPrerequisites.Check(this, out espIdfSettings.SuppressTestPrerequisiteChecks);
            }
            catch (Exception ex)
            {
                Dialogs2.ReportException(ex);
            }


            pm?.UpdateChildren(showErrors);

            return pm;
        }
        catch (Exception ex)
        {
            LoggingHub.Instance.Error(ex, "Failed to build ESP-IDF-specific CMake target model");
            return base.FindOrCreateTargetNode(c, showErrors, configurationProvider);
        }
    }

    /// <summary>
    /// A configured name must match the target name exactly. Otherwise the default names main and
    /// idf_component_main, or the library file libmain.a, are accepted.
    /// </summary>
    private bool IsMainComponent(TargetBase t)
    {
        if (!string.IsNullOrEmpty(espIdfSettings.MainComponentName))
            return t.name == espIdfSettings.MainComponentName;
        else
            return t.name == "main" || t.name == "idf_component_main" || t.nameOnDisk == "libmain.a";
    }

    /// <summary>
    /// The model is reloaded before reconfiguring so that FindOrCreateTargetNode picks the startup
    /// component using the new name.
    /// </summary>
    public void SetMainComponentName(string projectName)
    {
        espIdfSettings.MainComponentName = projectName;
        ReloadCMakeFullProjectModel();
        Reconfigure(ReloadMode.ReloadModeDefault, 0);
    }

    public string ToGdbSourcePath(string localPath)
    {
        return Context.Backend.LocalSourcePathToGDBSourcePath(localPath, Context.Host, false);
    }

    /// <summary>
    /// Flashing is offered only at project level, where node is null. The terminal needs both
    /// terminal settings and the global setting that also adds the extra ESP-IDF configurations.
    /// </summary>
    public bool? GetFeatureEnabled(GlobalSubsystemFunctionality feature, CMakeTargetItem node)
    {
        switch (feature)
        {
            case GlobalSubsystemFunctionality.FlashDevice:
                return node == null;
            case GlobalSubsystemFunctionality.OpenSdkConfiguration:
                var espInfo = EspressifToolchainInfo.FromToolchain(Context?.Toolchain);
                if (espInfo.UsesStandAloneTools)
                    return false;

                return true;
            case GlobalSubsystemFunctionality.OpenMainCMakeFile:
                return true;
            case GlobalSubsystemFunctionality.OpenDeviceTerminal:
                return ProjectSettings.DeviceTerminalSettings != null && GlobalConfiguration.GetBooleanSetting(GlobalConfiguration.Settings.ShowESPIDFBuildConfigurations, false);
            default:
                return false;
        }
    }

    public void HandleFeatureAction(GlobalSubsystemFunctionality feature, CMakeTargetItem node)
    {
        switch (feature)
        {
            case GlobalSubsystemFunctionality.OpenSdkConfiguration:
                var configTool = Context?.FindSubsystem<IDFConfigOpenerSubsystem>();
                if (configTool == null)
                    throw new Exception("Failed to locate ESP-IDF project subsystem");
                var cmake = Context?.OptionalGetSubsystem<CMakeBuildSubsystem>(false);
                if (cmake == null)
                    throw new Exception("Failed to locate CMake build subsystem");
                // The configuration tool is opened on sdkconfig, using the CMake binary directory
                // converted to the path form the debug host uses.
                var output = configTool.Open(Context, espIdfSettings.IDFCheckout, "sdkconfig", Context.Host.ConvertLocalSourcePathToGDBSourcePath(cmake.Settings.BinaryDirectory), false, "");
                string toolchainProfile = null;
                output.StartProcess(toolchainProfile);
                break;
            case GlobalSubsystemFunctionality.FlashDevice:
                BuildFlashTarget(true);
                break;
            case GlobalSubsystemFunctionality.OpenMainCMakeFile:
                var fileService = ((CMakeProjectModel)this).FileService;
                // Falls back to the startup component when no node is given; if both are missing,
                // the path becomes just "/CMakeLists.txt".
                var toOpen = node?.Model ?? CurrentModel?.Startup;
                fileService.OpenExternalDocument(ResolveLocalFile(toOpen?.SourceDirectory + "/CMakeLists.txt").GetFullPath(), false);
                break;
            case GlobalSubsystemFunctionality.OpenDeviceTerminal:
                OpenTerminal();
                break;
        }
    }

    /// <summary>
    /// Opening the executable is redirected to the startup component, because the executable itself
    /// has no component folder of its own.
    /// </summary>
    public override string MatchesTarget(ProjectModel2.ProjectTarget toOpen, string projectName, bool flag)
    {
        if (toOpen == CurrentModel?.MainTarget)
            toOpen = CurrentModel.Startup ?? throw new Exception("Could not find main component for ESP-IDF project.");

        return base.MatchesTarget(toOpen, projectName, flag);
    }

    public void BuildFlashTarget(bool? option)
    {
        // The target named "flash" is expected to be produced by ESP-IDF's CMake scripts; if the
        // code model lacks it, an exception is thrown.
        var flashTarget = CurrentCodeModel.Model?.Targets?.FirstOrDefault(t => t.Definition.name == "flash");
        if (flashTarget == null)
            throw new Exception("Failed to locate the 'flash' target");
        BuildTarget(flashTarget, VirtualProjectBuildType.Build, false, true);
    }

    /// <summary>
    /// Replaces ESP-IDF root wrappers in the array returned by the base getter with the nodes they
    /// wrap.
    /// </summary>
    public override CMakeTargetItem[] TargetNodes
    {
        get
        {
            var v = base.TargetNodes;
            for (int i = 0; i < v.Length; i++)
            {
                if (v[i] is EspIdfRootNode t)
                    v[i] = t.InnerNode;
            }
            return v;
        }
    }

    protected override bool IsBuildableTarget(ProjectModel2.ProjectTarget t)
    {
        // The application executable is excluded; every other target, including a null one, is
        // left to the base check.
        return t?.Definition.type != "EXECUTABLE" && base.IsBuildableTarget(t);
    }

    public bool IsUnitTestBuild
    {
        get => ActiveConfigurationInfo is EspIdfConfigurationEntry;
    }

    public string ProjectModeSettings
    {
        get
        {
            var cmake = (ProjectSettings.Build as CMakeBuildSubsystemSettings) ?? throw new Exception("Missing CMake settings");
            ESPIDFProjectDescription d;
            return ResolveConfigFile(Context, cmake, out d);
        }
    }

    /// <summary>
    /// A relative config_file from project_description.json is resolved against the checkout base
    /// folder rather than the build folder.
    /// </summary>
    public static string ResolveConfigFile(ProjectBuildContext context, CMakeBuildSubsystemSettings settings, out ESPIDFProjectDescription description)
    {
        string buildFolder = context.Host.ConvertLocalSourcePathToGDBSourcePath(Path.Combine(context.CheckoutBaseFolder, settings.BinaryDirectory));
        description = ReadProjectDescription(buildFolder);
        string configFolder = description.config_file;
        if (!Path.IsPathRooted(configFolder))
            configFolder = Path.Combine(context.CheckoutBaseFolder, configFolder);

        return configFolder;
    }

    /// <summary>
    /// Test names are the component folder names. CMake is reconfigured only when the enabled list
    /// actually changed.
    /// </summary>
    public void UpdateTestComponents(ProjectModel2.ProjectTarget[] newTargets, bool enabled)
    {
        if (!UpdateEnabledUnitTests(newTargets.ArraySelect(t => Path.GetFileName(t.SourceDirectory)), enabled))
            Dialogs2.ShowWarning("Could not find any test components to update");
        else
        {
            UpdateCMakeConfiguration();
            Reconfigure(ReloadMode.ReloadModeDefault, 0);
        }
    }

    /// <summary>
    /// Returns whether the number of enabled tests changed. Enabling [a, b] over [a] gives [a, b],
    /// 1 to 2, which is true. Disabling [c] from [a, b] leaves 2 and returns false.
    /// </summary>
    public bool UpdateEnabledUnitTests(string[] newTargets, bool enabled)
    {
        var t = espIdfSettings;
        int oldCount = t.EnabledUnitTests?.Length ?? 0;

        if (enabled)
            t.EnabledUnitTests = t.EnabledUnitTests.EnsureNotNull().Concat(newTargets).Distinct().ToArray();
        else
            t.EnabledUnitTests = t.EnabledUnitTests.EnsureNotNull().Except(newTargets).ToArray();

        return oldCount != t.EnabledUnitTests.Length;
    }

    public EspIdfCMakeEditManager BuildView { get => (EspIdfCMakeEditManager)EditManager; }

    /// <summary>
    /// Holds the fields read from project_description.json; only config_file is used, by
    /// ResolveConfigFile.
    /// </summary>
    public class ESPIDFProjectDescription
    {
        public string config_file;

        public ESPIDFProjectDescription()
        {
        }
    }

    /// <summary>
    /// Filled by ApplyProjectContext. FillDebugInfo reads the build folder from it and
    /// FindOrCreateTargetNode reads the IDF path from it.
    /// </summary>
    public class CachedProjectInfo
    {
        public string IDFPath { get; set; }
        public string CMakeProjectPath { get; set; }
        public string CMakeBuildFolder { get; set; }

        public CachedProjectInfo()
        {
        }
    }
}

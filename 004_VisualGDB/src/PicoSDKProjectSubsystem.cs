/*
 * Implements the Pico SDK project subsystem for CMake projects. LoadConfiguredMcu reads the Pico
 * extension from the CMake build settings and passes the SDK, board, platform and GDB override to
 * CreateConfiguredMcu. That method reads the board header to pick a device and its SVD file.
 * GetMcuDefinitionPath, CreateProjectInstance and the frameworks step of AddCMakeSettings all go
 * through it. AddCMakeSettings also fills CMake cache variables and a runtime PATH from the SDK,
 * toolchain and Python locations. Several debug hooks return null or do nothing.
 */
using BSPEngine;
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;
using LanlaLix.Logic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VendorSDKManager.Backend.PicoSDK;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.GUI.Portable.PropertyPages.Embedded;
using VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PropertyPages;
using VisualGDB.Integration.RaspberryPi.Project;
using VisualGDB.Integration.RaspberryPi.Subsystems;
using VisualGDB.Integration.RaspberryPi.Tools;

class PicoSDKSubsystem : EmbeddedProjectBase2, EmbeddedProject, ITestFrameworkSource, ISubsystem, INodeProcessor, IDisposable, DebugSessionProvider, ICMakeBuildSubsystemCallback
{
    public readonly PicoSDKProjectSubsystemSettings Settings;
    public const string SdkPathVariable = "PICO_SDK_PATH";

    public PicoSDKSubsystem(ProjectContext4 parent, ContextFlags buildContext) : base(parent)
    {
        // Throws at construction if the project configuration does not hold
        // PicoSDKProjectSubsystemSettings.
        Settings = parent.Configuration.Project as PicoSDKProjectSubsystemSettings ?? throw new Exception("Invalid settings object for PicoSDK project subsystem");
    }

    public override void OnProjectTypeChanged(ProjectTypeSummary summary)
    {
        summary.BspID = "com.visualgdb.project.external.raspberry_pi.pico";
        base.OnProjectTypeChanged(summary);
    }

    public static BSPEngine.LoadedBSP.ConfiguredMCU CreateConfiguredMcu(ToolchainInfo toolchain, PicoSDKReference sdk, string board, string platform, string debugOverride)
    {
        // If the SDK item cannot be found, sdkDir is null, board detection is skipped and the
        // rules' MCU template is used without a device ID or SVD change.
        var sdkDir = PicoSdkManager.FindSdkItem(sdk)?.Directory;
        var mcu = PicoSDKRules.Instance.MCUTemplate;

        if (sdkDir != null)
        {
            try
            {
                // Board header path is sdkDir/BoardSubdirectory/board.h; for example, board
                // "pico_w" gives .../pico_w.h, and a missing file leaves the template unchanged.
                var confFile = Path.Combine(Path.Combine(sdkDir, PicoSDKRules.Instance.BoardSubdirectory), board + ".h");
                if (File.Exists(confFile))
                {
                    var lines = File.ReadAllLines(confFile);

                    var devDefault = new PicoSDKRulesBase.PicoDeviceReference();
                    var dev = new PicoSDKRulesBase.PicoDeviceReference();
                    // A device with no regex is kept as the fallback, and the last such device
                    // wins. The first device whose regex matches any header line is chosen and
                    // ends the loop. Both variables start as empty references, so their fields
                    // stay null when nothing applies.
                    foreach (var d in PicoSDKRules.Instance.Devices ?? new PicoSDKRulesBase.PicoDeviceReference[0])
                    {
                        if (d.ConfigFileRegex == null)
                            devDefault = d;
                        else if (lines.Any(d.ConfigFileRegex.IsMatch))
                        {
                            dev = d;
                            break;
                        }
                    }

                    // The SVD comes from the matched device, or else from the fallback, and is
                    // resolved against sdkDir. DeviceID is taken only from a matched device.
                    string svd = dev.SVDFile ?? devDefault.SVDFile;
                    if (svd != null)
                        mcu.MCUDefinitionFile = Path.Combine(sdkDir, svd);
                    if (dev.DeviceID != null)
                        mcu.ID = dev.DeviceID;
                }
            }
            catch (Exception ex)
            {
                // Read or match failures are logged, and the MCU keeps whatever was set before the
                // failure.
                Diagnostics2.Log.Error(ex, "failed to build PicoSDK device");
            }
        }

        // The GDB override is set as a system variable only for an SDK-managed toolchain and only
        // when an override is given.
        if (toolchain?.Identity is PicoSdkToolchainProvider.PicoSdkManagedToolchain && debugOverride != null)
        {
            mcu.AdditionalSystemVars = new BSPEngine.SysVarEntry[] {
                new BSPEngine.SysVarEntry() { Key = "com.dravidor.visualgdb.gdb_override", Value = debugOverride}
            };
        }

        LoadedToolchain tc = toolchain?.ToolchainBinding;

        // Only for platforms whose name contains "risc" (case-sensitive). The toolchain is wrapped
        // again around a ShallowClone so the RISC-V GNU target is set on the clone. The MCU ID
        // gets "_RISCV" appended, so "X" becomes "X_RISCV".
        if (tc?.Toolchain != null && platform?.Contains("risc") == true)
        {
            tc = new LoadedToolchain(tc.Source, tc.Toolchain.ShallowClone(), false);
            tc.Toolchain.GNUTargetID = "riscv-32-unknown-elf";
            mcu.ID = mcu.ID + "_RISCV";
        }

        return BspConfigurator.CreateConfiguredMcu(mcu, tc, new BSPEngine.PropertyDictionary(), sdkDir, null, PicoSDKRules.Instance.BSPID, null);
    }

    public override LoadedBSP.ConfiguredMCU LoadConfiguredMcu(PathSegments project, object settings)
    {
        // Returns null unless the build subsystem is CMake with a PicoSDKSettingsExtension;
        // callers use null-conditional access on the result.
        var emb = (project.Configuration.Build as CMakeBuildSubsystemSettings)?.ProjectModeSettings?.Extension as PicoSDKSettingsExtension;
        if (emb != null)
            return CreateConfiguredMcu(project.Toolchain, emb.SDK, emb.Configuration.Board, emb.PicoPlatform, project.IdeInfo?.GDBExecutableOverride);

        return null;
    }

    public override string GetMcuDefinitionPath(PathSegments project)
    {
        return LoadConfiguredMcu(project, null)?.MCU?.MCUDefinitionFile;
    }

    public override void Process(PropertyPageList lst)
    {
        base.Process(lst);
        lst.Add(new PicoSDKProjectPropertyPage.Stub());
        lst.Add(new EmbeddedFrameworksPropertyPage.Stub());
    }

    public override ITemplateProvider CreateProjectInstance(PathSegments project, object settings)
    {
        return new EmbeddedMemoryContext(this, LoadConfiguredMcu(project, settings), project);
    }

    public IAdvancedProjectDebugContext GetAdvancedDebugContext()
    {
        return null;
    }

    public IAdvancedProjectDebugService GetAdvancedDebugService(AdvancedDebugServiceRequest request)
    {
        return null;
    }

    public DebugSession3 CreateStartupCommandCreator(ManagedToolchain toolchainInfo, BuildEnvironment environment) => null;

    public void PopulateDebugEntries(PathSegments project, List<CMakeConfiguration.CMakeVariable> variablesToSet, List<CMakeConfiguration.CMakeVariable> variablesToPassToVSBuild)
    {}

    public void AddCMakeSettings(ToolchainSetupContext context)
    {
        // Nothing is added when the context's extension is not a Pico SDK extension.
        var settings = context.Extension as PicoSDKSettingsExtension;
        if (settings != null)
        {
            // Collects directories that are later prepended to PATH as a runtime variable.
            List<string> path = new List<string>();

            var sdk = PicoSdkManager.FindSdkItem(settings.SDK);
            // SDK, compiler and tool variables are set only when the configured MCU has no
            // EmbeddedSDK of its own.
            if (context.Project.ConfiguredMCU?.EmbeddedSDK == null)
            {
                var embeddedSdk = sdk?.EmbeddedSDK;
                if (embeddedSdk != null)
                {
                    var sdkPath = PicoSdkToolchainProvider.GetPicoSdkPath(context.Project.Toolchain);
                    BuildEnvironment3 swFile = embeddedSdk.BuildCMakeEnvironment(settings.PicoPlatform, sdkPath);
                    // CMAKE_MAKE_PROGRAM is removed before populating from the environment built
                    // from the SDK item's embedded SDK for this platform and toolchain SDK path.
                    context.CacheVariables.RemoveAll(x => x.VariableName == "CMAKE_MAKE_PROGRAM");
                    context.PopulateSDKReferenceFromSoftwareFile(swFile, path);
                }
                else
                {
                    var dir = sdk?.Directory;
                    if (dir != null)
                        context.CacheVariables.Add(new CMakeConfiguration.CMakeVariable(PicoSDKSubsystem.SdkPathVariable, dir.Replace('\\', '/')));

                    var toolchain = context.Project.Toolchain;
                    if (toolchain != null)
                    {
                        context.CacheVariables.Add(new CMakeConfiguration.CMakeVariable("CMAKE_C_COMPILER", toolchain.GetToolPath(KnownToolchainTool.GCC, true).Replace('\\', '/')));
                        context.CacheVariables.Add(new CMakeConfiguration.CMakeVariable("CMAKE_CXX_COMPILER", toolchain.GetToolPath(KnownToolchainTool.GXX, true).Replace('\\', '/')));
                        context.CacheVariables.Add(new CMakeConfiguration.CMakeVariable("CMAKE_TRY_COMPILE_TARGET_TYPE", "STATIC_LIBRARY")); //Just in case
                    }

                    // Marks these SDK tools as already found so the SDK's CMake scripts do not
                    // look for or build them.
                    context.CacheVariables.Add(new CMakeConfiguration.CMakeVariable("ELF2UF2_FOUND", "1")); //Prebuilt binaries for tools are delivered as part of the main SDK
                    context.CacheVariables.Add(new CMakeConfiguration.CMakeVariable("Pioasm_FOUND", "1")); //It will fail with an incomprehensible error if we do not override it.

                    // Prefers the prebuilt tool directory under the SDK and only falls back to
                    // GetPackageUrl(false) when none is returned.
                    var pioasm = PicoSdkManager.GetPrebuiltPath(sdk?.Directory);
                    if (pioasm != null)
                        path.Add(pioasm);
                    else
                    {
                        var native = PicoSdkManager.GetPackageUrl(false);
                        if (native != null)
                            path.Add(native);
                    }

                    // The Python root is added to PATH only when EnsurePython returns an
                    // installation.
                    var swfs = PythonLocator.Instance.EnsurePython(new PicoSdkPythonClient(settings?.SDK.Version));
                    if (swfs != null)
                        path.Add(swfs.RootPath);
                }
            }

            if (path.Count > 0)
                context.RuntimeVariables.Add(new CMakeConfiguration.CMakeVariable("PATH", string.Join(";", path.ToArray()) + ";%PATH%"));

            if (settings.UnoptimizeDebugBuilds)
                context.CacheVariables.Add(new CMakeConfiguration.CMakeVariable("PICO_DEOPTIMIZED_DEBUG", "1"));

            if (!ArrayComparer.IsNullOrEmpty<string>(settings.ReferencedFrameworks?.IDs))
            {
                // The frameworks file is generated only when at least one framework ID is
                // referenced and the configured MCU loads. DRAVIDOR_FRAMEWORKS_FILE is then set to
                // the path under BinaryDirectory.
                var frameworksPath = context.Settings.BinaryDirectory + "/DravidorFrameworks.cmake";
                var model = context.Project.GetSubsystem<PicoSDKSubsystem>(false)?.LoadConfiguredMcu(context.Project, null);
                if (model != null)
                {
                    var cmake = context.LocalSourcesDirectory + "/DravidorFrameworks.cmake";
                    new ProfilerLinkFramework().PopulateFrameworksFile(model, settings.ReferencedFrameworks, cmake);
                    context.CacheVariables.Add(new CMakeConfiguration.CMakeVariable("DRAVIDOR_FRAMEWORKS_FILE", frameworksPath));
                }
            }

            // Board, Wi-Fi SSID and password are passed to CMake only when IsNonTrivial holds for
            // each value.
            if (settings.Configuration.Board.IsNonTrivial())
                context.CacheVariables.Add(new CMakeConfiguration.CMakeVariable("PICO_BOARD", settings.Configuration.Board));

            if (settings.Configuration.SSID.IsNonTrivial())
                context.CacheVariables.Add(new CMakeConfiguration.CMakeVariable("WIFI_SSID", settings.Configuration.SSID));

            if (settings.Configuration.Password.IsNonTrivial())
                context.CacheVariables.Add(new CMakeConfiguration.CMakeVariable("WIFI_PASSWORD", settings.Configuration.Password));
        }
    }

    public LoadedBSP.LoadedDebugMethod FindDebugMethodByID(DebugMethodReference method)
    {
        return null;
    }

    public void PrepareCMakeBuild(CMakeBuild build, PathSegments project, CMakeConfiguration configuration, CMakeBuildSubsystemSettings settings)
    {
    }

    public override CodeCoverageMode EmbeddedContextTypes
    {
        get
        {
            return CodeCoverageMode.CodeCoverageSupport;
        }
    }
    public override NonInstrumentableFunctionCollection NonInstrumentableFunctions
    {
        get
        {
            return PicoSDKRules.Instance.NonInstrumentableFunctions;
        }
    }

    /// <summary>
    /// Writes the CMake frameworks file. For the semihosting-and-profiler framework it also links
    /// the rules' profiler references into the target as INTERFACE, with -Wl,-q so the linker keeps
    /// relocations in the output.
    /// </summary>
    private class ProfilerLinkFramework : FrameworkNames
    {
        public ProfilerLinkFramework() : base(FrameworkNames.FrameworkUsageMode.CMake)
        {
        }

        protected override void AddFrameworkLinkFlags(BSPEngine.EmbeddedFramework framework, string cmakeTargetName)
        {
            base.AddFrameworkLinkFlags(framework, cmakeTargetName);
            if(framework.ID =="com.dravidor.embedded.semihosting_and_profiler")
                Content("target_link_libraries(" + cmakeTargetName + " INTERFACE " + PicoSDKRules.Instance.ProfilerReferences + " -Wl,-q)");
        }
    }
}

/*
 * Produces the project settings a debug session launches with, and the IDE-side project
 * information that goes with them. CreateProjectSettings picks the source in a fixed order. It
 * returns ready-made settings first. Otherwise it loads the main settings file. If that file is
 * missing, it builds settings from the first quick-debug preset or Android project file present.
 * Each builder fills the Project, Build and Debug subsystems of a new settings object with local,
 * remote, Android or embedded variants. The two CreateProjectInfo overloads share FillFromProject,
 * which only fills fields that are still empty.
 */
using System;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Wizard.Toolchains;
using BSPEngine;
using VisualGDBExtensibility;
using ZalmeZa.Commands;

/// <summary>
/// Holds no state. Each call builds new objects, except that CreateProjectSettings hands back the
/// caller's CookedSettings instance itself.
/// </summary>
static class LaunchSettingsFactory
{
    /// <exception cref="System.Exception">Thrown if any of the settings files are invalid</exception>

    public static VisualGDBProjectSettings2 CreateProjectSettings(GDBSessionLaunchOptions options)
    {
        // A missing options object raises the same general Exception type as a bad settings file,
        // so callers handle both cases the same way.
        if (options == null)
            throw new Exception("Launch options not specified!");
        // Pre-built settings win over everything else, even over a settings file that exists on
        // disk.
        if (options.CookedSettings != null)
            return options.CookedSettings;

        // Presets are only consulted when the main settings file does not exist. If it exists, any
        // presets are ignored.
        if (!options.MainSettingsFile.SettingsFileExists)
        {
            // The order of these checks decides precedence. For example, if both a CMake preset
            // and a plain quick-debug preset are set, only the CMake one is used.
            if (options.CMakeQuickDebugPreset != null)
                return ProcessCMakeQuickDebugPreset(options.CMakeQuickDebugPreset);
            if (options.QuickDebugPreset != null)
                return ProcessQuickDebugPreset(options.QuickDebugPreset);
            if (options.AndroidQuickDebugPreset != null)
                return ProcessAndroidQuickDebugPreset(options.AndroidQuickDebugPreset);
            if (options.ExternalAndroidProjectFile != null)
                return CreateFromAndroidProjectFile(options.ExternalAndroidProjectFile);

            throw new Exception("No settings files specified");
        }

        return VisualGDBProjectSettings2.Load(options.MainSettingsFile);
    }



    private static VisualGDBProjectSettings2 ProcessQuickDebugPreset(VisualGDB.Add_In.QuickDebugPreset options)
    {
        VisualGDBProjectSettings2 ret;
        // Dispatches on the runtime type of Settings. Only program and embedded settings are
        // handled, and any other type throws.
        if (options.Settings is VisualGDB.Add_In.ProgramQuickDebugSettings)
            ret = BuildSettingsForExternalProgram(options, (VisualGDB.Add_In.ProgramQuickDebugSettings)options.Settings);
        else if (options.Settings is VisualGDB.Add_In.EmbeddedQuickDebugSettings)
            ret = BuildSettingsForEmbeddedBinary(options, (VisualGDB.Add_In.EmbeddedQuickDebugSettings)options.Settings);
        else
            throw new Exception("Unknown Quick Debug settings");

        // The preset's GDB settings replace the default object as a whole rather than being merged
        // into it.
        if (options.GDBSettings != null)
            ret.Debug.AdditionalGDBSettings = options.GDBSettings;
        // Runs after the optional replacement, so the entry is cleared on whichever GDB settings
        // object ends up in use.
        ret.Debug.AdditionalGDBSettings.StepIntoNewInstanceEntry = null;
        return ret;
    }

    /// <summary>
    /// Reads nothing from the preset except its remote host.
    /// </summary>
    private static VisualGDBProjectSettings2 ProcessCMakeQuickDebugPreset(CMakeQuickDebugPreset options)
    {
        VisualGDBProjectSettings2 ret = new VisualGDBProjectSettings2();
        // An invalid remote host selects a local Windows project with local debugging. A valid one
        // becomes the Linux build host, with remote debugging.
        if (!RemoteHostSettings.IsValid(options.RemoteHost))
        {
            ret.Project = new WindowsProjectSubsystemSettings();
            ret.Debug = new LocalDebugSubsystemSettings();
        }
        else
        {
            ret.Project = new LinuxProjectSubsystemSettings() { BuildHost = options.RemoteHost };
            ret.Debug = new RemoteDebugSubsystemSettings();
        }

        // The dummy build subsystem means nothing is built before the session starts.
        ret.Build = new DummyBuildSubsystemSettings();
        
        return ret;
    }

    public static VisualGDBProjectSettings2 CreateFromAndroidProjectFile(string projectFile)
    {
        // The settings path is derived from the project file but not loaded. For example,
        // "C:\App\App.androidproj" gives "C:\App\App.vgdbsettings".
        VisualGDBProjectSettings2 ret = new VisualGDBProjectSettings2(Path.ChangeExtension(projectFile, ".vgdbsettings"));
        // The extension is compared case-insensitively, so ".AndroidProj" takes this branch too.
        if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetExtension(projectFile), ".androidproj") == 0)
        {
            ret.Project = new AndroidProjectSubsystemSettings { AndroidProjectPath = "$(ProjectDir)" };
            ret.Build = new MSAndroidBuildSubsystemSettings {ProjectFileName = Path.GetFileName(projectFile)};
        }
        else
        {
            // For any other extension, the Android project is looked for in a subdirectory of the
            // project directory. That subdirectory's name comes from the global Android
            // integration settings.
            ret.Project = new AndroidProjectSubsystemSettings { AndroidProjectPath = "$(ProjectDir)\\" + AppHost.ActionRunner.Settings.Android.Integration.VSAndroidDirectoryName };
            ret.Build = new VSAndroidBuildSubsystemSettings { IsDebugConfiguration = true };
        }
        ret.Debug = new VisualGDB.Backend.Subsystems.Debugging.AndroidDebugSubsystemSettings();
        
        // Set after either branch has chosen the Project object, so it applies in both cases.
        ret.Project.CustomSourceDirectories.PathStyle = VisualGDBProjectHelpers.GDBPathStyle.MinGWUnixSlash;
        return ret;
    }

    private static VisualGDBProjectSettings2 ProcessAndroidQuickDebugPreset(VisualGDB.Add_In.AndroidQuickDebugPreset options)
    {
        VisualGDBProjectSettings2 ret = new VisualGDBProjectSettings2();
        // The project path is the APK's folder. For example, "D:\out\app.apk" gives "D:\out".
        ret.Project = new AndroidProjectSubsystemSettings { AndroidProjectPath = Path.GetDirectoryName(options.APKFile) };
        ret.Build = new AndroidBuildSubsystemSettings { IsDebugConfiguration = true };
        ret.Debug = new VisualGDB.Backend.Subsystems.Debugging.AndroidDebugSubsystemSettings
        {
            CustomDebugPreset = options,
            SharedLibraryBreakpointWorkaroundMode = options.LinkerBreakpointWorkaroundMode,
            EnableRunAsWorkaround = options.EnableRunAsWorkaround
        };
        // Turning source listing off is expressed as using relative paths only.
        ret.Debug.AdditionalGDBSettings.UseRelativePathsOnly = options.DisableSourceListing;
        ret.Debug.AdditionalStartupCommands = options.AdditionalGDBCommands;
        return ret;
    }

    /// <summary>
    /// Resolves a toolchain and a working directory, then picks one GDB launch scheme. In order of
    /// precedence these are Python, core dump, new instance, command line with run, or bare GDB. It
    /// then picks cross, local or remote project and debug subsystems.
    /// </summary>
    static VisualGDBProjectSettings2 BuildSettingsForExternalProgram(VisualGDB.Add_In.QuickDebugPreset preset, VisualGDB.Add_In.ProgramQuickDebugSettings settings)
    {
        // Saves the preset before building when the host resolver asks for it. Presets with no
        // file name are never saved.
        if (HostResolver.RequiresPresetSave(settings) && preset.SavedFileName != null)
            preset.Save();
        
        VisualGDBProjectSettings2 ret = new VisualGDBProjectSettings2 { ProjectExtension = preset.ProjectExtension, DebuggerSetups = preset.CustomDebug };

        // No program gives null. Otherwise an explicit working directory wins. Failing that, the
        // program's directory is used: PathUtil2 for a remote host, Path.GetDirectoryName locally,
        // so "C:\bin\app.exe" gives "C:\bin".
        string runningDirectory = settings.DebuggedProgram == null ? null
            : !string.IsNullOrEmpty(settings.DebuggedProgram.WorkingDirectory) ? settings.DebuggedProgram.WorkingDirectory
            : RemoteHostSettings.IsValid(settings.RemoteHost) ? PathUtil2.ParentDirectory(settings.DebuggedProgram.Command)
            : Path.GetDirectoryName(settings.DebuggedProgram.Command);

        ToolchainDefinition toolchain;
        // Starts as the debugged command. In the cross case with a program, it is replaced by the
        // local program copy.
        string mainBinaryToBuild = settings.DebuggedProgram?.Command;
        if (RemoteHostSettings.IsValid(settings.RemoteHost))
        {
            // For a valid remote host, the default toolchain of that host is used. Its GDB is then
            // replaced by GDBBinaryOverride when one is set.
            toolchain = DefaultToolchainFactory.CreateDefaultToolchain(settings.RemoteHost.HostName, false).Toolchain;
            toolchain.GDB = settings.GDBBinaryOverride ?? toolchain.GDB;
        }
        else
        {
            // For a local host the toolchain comes from the catalog by ID, and GDBBinaryOverride
            // is not applied.
            toolchain = AppHost.FrameworkCatalog.Toolchains.CreateToolchainByID(settings.RemoteHost, null, settings.ToolchainID, default(BSPEngine.ToolchainType), ContextFlags.Default).ComputedToolchain;
        }

        ToolchainInfo toolchainInfo = ToolchainInfo.Create(toolchain, settings.RemoteHost);
        // The toolchain environment merged with the program's own. The command-line launches below
        // pass this to GDB, while the new-instance launch uses only the toolchain environment.
        ModifiedEnvirionment gdbEnvironment = ModifiedEnvirionment.Merge(toolchainInfo.GetEnvironment(), settings.DebuggedProgram?.Environment, true);

        VisualGDBProjectHelpers.GDBLaunchParameters gdbScheme;

        // Python settings take precedence over every other mode. A core dump file, if any, is
        // passed to the Python launcher instead.
        if (settings.PythonSettings != null)
        {
            gdbScheme = new VisualGDBProjectHelpers.GDBLaunchParametersPython
            {
                DebuggedProgram = settings.DebuggedProgram?.Command,
                WorkingDirectory = settings.DebuggedProgram?.WorkingDirectory,
                ProgramArguments = settings.DebuggedProgram?.Arguments,
                ProgramEnvironment = settings.DebuggedProgram?.Environment?.ToString(),
                PythonExecutable = settings.PythonSettings.PythonExecutable,
                PythonExeOnGDBMachine = settings.PythonSettings.PythonExeOnGDBMachine,
                PythonSymbolsOnGDBMachine = settings.PythonSettings.PythonSymbolsOnGDBMachine,
                StepAndBreakpointSupport = settings.PythonSettings.StepAndBreakpointSupport,
                StopAtExceptions = settings.PythonSettings.StopAtExceptions,
                CoreDumpFile = settings.CoreDumpFile,
                StopAtFirstPythonStatement = settings.PythonSettings.StopAtFirstStatement
            };
        }
        else
        {
            // With a core dump, GDB loads the core against the program and does not start it
            // (NoAutoStart). For example, core "core.1" with program "/app" gives --interpreter mi
            // -c "core.1" "/app".
            if (!string.IsNullOrEmpty(settings.CoreDumpFile))
            {
                // The cross case uses the local program copy. It sets no working directory or
                // remote host, unlike the branch below.
                if (settings.CrossSettings != null)
                    gdbScheme = VisualGDBProjectHelpers.GDBLaunchParametersCustom.FromCommandLineAction(new CommandLineAction()
                    {
                        Command = toolchain.GDB,
                        Arguments = string.Format("--interpreter mi -c \"{1}\" \"{0}\"", settings.CrossSettings.LocalProgramCopy, settings.CoreDumpFile),
                        Environment = gdbEnvironment
                    }, VisualGDBProjectHelpers.SessionStartMode.NoAutoStart);
                else
                    gdbScheme = VisualGDBProjectHelpers.GDBLaunchParametersCustom.FromCommandLineAction(new CommandLineAction()
                    {
                        Command = toolchain.GDB,
                        Arguments = string.Format("--interpreter mi -c \"{1}\" \"{0}\"", settings.DebuggedProgram?.Command ?? "", settings.CoreDumpFile),
                        WorkingDirectory = runningDirectory,
                        RemoteHost = settings.RemoteHost,
                        Environment = gdbEnvironment
                    }, VisualGDBProjectHelpers.SessionStartMode.NoAutoStart);
            }
            else if (!string.IsNullOrEmpty(settings.DebuggedProgram?.Command))
            {
                // In the cross case the debugger launches the local copy of the program, with the
                // working directory computed above.
                if (settings.CrossSettings != null)
                {
                    gdbScheme = new VisualGDBProjectHelpers.GDBLaunchParametersNewInstance
                    {
                        DebuggedProgram = settings.CrossSettings.LocalProgramCopy,
                        GDBExe = toolchain.GDB,
                        GDBEnvironment = toolchainInfo.GetEnvironment(),
                        ProgramEnvironment = settings.DebuggedProgram?.Environment?.ToString(),
                        ProgramArguments = settings.DebuggedProgram?.Arguments,
                        WorkingDirectory = runningDirectory,
                    };
                    mainBinaryToBuild = settings.CrossSettings.LocalProgramCopy;
                }
                else
                {
                    // Program arguments are appended unquoted after the quoted program. For
                    // example, "/app" with "-v 1" gives --interpreter mi --args "/app" -v 1.
                    gdbScheme = VisualGDBProjectHelpers.GDBLaunchParametersCustom.FromCommandLineAction(new CommandLineAction()
                    {
                        Command = toolchain.GDB,
                        Arguments = string.Format("--interpreter mi --args \"{0}\" {1}", settings.DebuggedProgram?.Command, settings.DebuggedProgram?.Arguments),
                        WorkingDirectory = runningDirectory,
                        RemoteHost = settings.RemoteHost,
                        Environment = gdbEnvironment
                    }, VisualGDBProjectHelpers.SessionStartMode.UsingRun);
                }
            }
            else
            {
                // Neither a core dump nor a program: GDB starts in MI mode with nothing loaded.
                gdbScheme = VisualGDBProjectHelpers.GDBLaunchParametersCustom.FromCommandLineAction(new CommandLineAction()
                {
                    Command = toolchain.GDB,
                    Arguments = "--interpreter mi",
                    WorkingDirectory = runningDirectory,
                    RemoteHost = settings.RemoteHost,
                    Environment = gdbEnvironment
                }, VisualGDBProjectHelpers.SessionStartMode.UsingRun);
            }
        }

        // Cross settings take precedence over the remote host check.
        if(settings.CrossSettings != null)
        {
            // Deployment only targets the remote host when no core dump is being opened. The debug
            // settings below never deploy, and their target path is the remote program command.
            ret.Project = new LinuxProjectSubsystemSettings
            {
                DeploymentHost = string.IsNullOrEmpty(settings.CoreDumpFile) ? settings.RemoteHost : null,
                CustomSourceDirectories = (settings.SourceDirMappings ?? new VisualGDBProjectHelpers.SourceDirMapping()).CombineWithBase(toolchain.SourceDirMapping)
            };
            ret.Debug = new RemoteDebugSubsystemSettings
            {
                LaunchGDBSettings = gdbScheme,
                RunGDBUnderSudo = settings.RunGDBUnderSudo,
                DeploymentMode = RemoteDebugSubsystemSettings.DeploymentCondition.Never,
                DeploymentTargetPath = settings.DebuggedProgram?.Command
            };
        }
        else if (!RemoteHostSettings.IsValid(settings.RemoteHost))
        {
            // An invalid remote host means GDB and the program run locally.
            ret.Project = new WindowsProjectSubsystemSettings
            {
                CustomSourceDirectories = (settings.SourceDirMappings ?? new VisualGDBProjectHelpers.SourceDirMapping()).CombineWithBase(toolchain.SourceDirMapping)
            };
            ret.Debug = new LocalDebugSubsystemSettings
            {
                LaunchGDBSettings = gdbScheme,
                GenerateCtrlBreakInsteadOfCtrlC = settings.GenerateCtrlBreakInsteadOfCtrlC,
            };
        }
        else
        {
            // A valid host with no cross settings serves as the build host, and GDB runs there.
            ret.Project = new LinuxProjectSubsystemSettings
            {
                BuildHost = settings.RemoteHost,
                CustomSourceDirectories = (settings.SourceDirMappings ?? new VisualGDBProjectHelpers.SourceDirMapping()).CombineWithBase(toolchain.SourceDirMapping),
            };
            ret.Debug = new RemoteDebugSubsystemSettings
            {
                LaunchGDBSettings = gdbScheme,
                RunGDBUnderSudo = settings.RunGDBUnderSudo
            };
        }

        // The target path is null when no program was given. In the cross case it is the local
        // copy.
        ret.Build = new DummyBuildSubsystemSettings
        {
            AbsoluteTargetPath = mainBinaryToBuild,
            ToolchainID = settings.ToolchainID
        };
        return ret;
    }

    /// <summary>
    /// Describes the device inline through a quick-debug profile rather than a profile file.
    /// </summary>
    static VisualGDBProjectSettings2 BuildSettingsForEmbeddedBinary(VisualGDB.Add_In.QuickDebugPreset preset, VisualGDB.Add_In.EmbeddedQuickDebugSettings settings)
    {
        VisualGDBProjectSettings2 ret = new VisualGDBProjectSettings2 { ProjectExtension = preset.ProjectExtension };
        ret.Project = new EmbeddedProjectSubsystemSettings
        {
            EmbeddedProfileFile = null,
            QuickDebugProfile = new EmbeddedProfile
            {
                BspID = settings.BSPID,
                McuID = settings.MCUID,
                ToolchainID = settings.ToolchainID,
                ToolchainVersion = settings.ToolchainVersion,
                MCUDefinitionFile = settings.MCUDefinitionFile
            },
            CustomSourceDirectories = settings.SourceDirMappings
        };

        // The toolchain ID and version are combined into one key.
        ret.Build = new DummyBuildSubsystemSettings
        {
            AbsoluteTargetPath = settings.DebuggedELFFile,
            ToolchainID = new BSPEngine.ToolchainKey { ID = settings.ToolchainID, Version = settings.ToolchainVersion },
        };

        // RTOS detection is on exactly when no thread plugin is named.
        ret.Debug = new EmbeddedDebugSubsystemSettings
        {
            DebugMethod = settings.DebugMethod,
            StepIntoEntryPoint = settings.StopAtEntryPoint,
            EmbeddedThreadPlugin = settings.ThreadPlugin,
            AutoDetectRTOS = string.IsNullOrEmpty(settings.ThreadPlugin),
            FLASHPatcher = settings.FLASHPatcher,
            SoftwareTracingSettings = settings.SoftwareTracingSettings
        };
        if (preset.GDBSettings != null)
            ret.Debug.AdditionalGDBSettings = preset.GDBSettings;
        ret.Debug.AdditionalGDBSettings.StepIntoNewInstanceEntry = null;
        return ret;
    }

    /// <summary>
    /// What the IDE tells a session about one of its projects, from the project alone: the
    /// configuration and platform the IDE has selected and, for a VisualGDB-platform configuration
    /// that is not a makefile one, its target file, solution and linker script as the project
    /// property pages see them (DebugInfoBuilder.GetPropertyEditingInfo's rule). forDebugging also
    /// collects the project's .natvis files for the debugger.
    /// </summary>
    public static IDELevelProjectInfoForDebugging CreateProjectInfo(IProjectInfo project, bool forDebugging)
    {
        // Null when there is no action runner or no solution manager. FillFromProject then falls
        // back to the configuration's $(SolutionPath).
        var info = new IDELevelProjectInfoForDebugging { SolutionFile = AppHost.ActionRunner?.SolutionManager?.SolutionFilePath };
        FillFromProject(info, project, forDebugging);
        return info;
    }

    /// <summary>
    /// What the IDE tells a session about a project launched with these settings:
    /// DebugInfoBuilder.GetDebuggingInfo's (the build system's and debugger's parts, referenced
    /// projects, coverage) over the project's file, then what the project itself gives
    /// (CreateProjectInfo) where those left a gap.
    /// </summary>
    public static IDELevelProjectInfoForDebugging CreateProjectInfo(IProjectInfo project, VisualGDBProjectSettings2 settings)
    {
        // The debugging info is derived from the project's full path and its adapted native
        // project. FillFromProject then only fills what this left empty.
        var info = DebugInfoBuilder.GetDebuggingInfo(new BuildTarget3(project.FullName, VCProjectAdapter.FromNativeProject(project.NativeProject)), settings);
        FillFromProject(info, project, true);
        return info;
    }

    /// <summary>
    /// Every field is written only if still null, empty or default, so values set earlier by the
    /// caller are kept.
    /// </summary>
    static void FillFromProject(IDELevelProjectInfoForDebugging info, IProjectInfo project, bool forDebugging)
    {
        ConfigurationIdentifier selected = project.ActiveConfiguration;
        if (info.ConfigurationNameOverride == null)
            info.ConfigurationNameOverride = selected.Name;
        if (info.ExplicitPlatformName == null)
            info.ExplicitPlatformName = selected.Platform;

        // The lookup may return no configuration, in which case target path, solution and linker
        // script stay as they were.
        IVCConfiguration configuration = project.GetConfiguration(selected, false)?.Configuration;
        // The platform name must match exactly, including case.
        if (configuration != null && !configuration.IsMakefileConfiguration && configuration.PlatformName == "VisualGDB")
        {
            if (info.TargetPath == null)
                info.TargetPath = configuration.ExpandMacros("$(TargetPath)");
            if (string.IsNullOrEmpty(info.SolutionFile))
                info.SolutionFile = configuration.ExpandMacros("$(SolutionPath)");
            // As on the property pages, a linker script that cannot be resolved is left out.
            if (info.KnownLinkerScript.Equals(default(LinkerScriptInfo)))
            {
                try
                {
                    // An explicit linker script property wins, then the default-script macro. A
                    // relative result is joined to the project file's folder. For example, project
                    // "C:\p\a.vcxproj" with "link.ld" gives "C:\p\link.ld".
                    string linkerScript = configuration.GetCustomPropertyValue("Ld", "LinkerScript", true);
                    if (string.IsNullOrEmpty(linkerScript))
                        linkerScript = configuration.ExpandMacros("$(DefaultLinkerScript)");
                    if (!string.IsNullOrEmpty(linkerScript))
                    {
                        if (!Path.IsPathRooted(linkerScript))
                            linkerScript = Path.Combine(Path.GetDirectoryName(project.FullName), linkerScript);
                        info.KnownLinkerScript = new LinkerScriptInfo(linkerScript, null);
                    }
                }
                catch
                {
                }
            }
        }

        // Natvis files are only collected for debugging, and only when the list is null or empty.
        if (forDebugging && (info.AllNatvisFiles?.Length ?? 0) == 0)
            info.AllNatvisFiles = project.GetPropertyValues(".natvis");
    }
}

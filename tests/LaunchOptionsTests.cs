/*
 * Checks that debug launch options and project settings keep their values through an XML round
 * trip or a save and reload. It also checks that LaunchSettingsFactory.CreateProjectSettings takes
 * project settings from the settings file when it exists. With no file, the settings come from a
 * quick-debug preset or an external Android project, and with none of these the call throws. Tests
 * that write files use random temp names and delete them in finally blocks.
 * LaunchSettingsFactoryTests swaps the static AppHost.ActionRunner and restores it.
 */
using System.IO;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDBProjectHelpers;
using Xunit;

public class LaunchOptionsTests
{
    [Fact]
    public void LaunchOptionsSurviveTheXmlTheDebugEngineReceives()
    {
        // The options nest project info, a settings file, a start mode and a derived
        // HighLevelParameters object with a breakpoint array, so every level has to survive
        // serialization.
        var options = new GDBSessionLaunchOptions(new IDELevelProjectInfoForDebugging { TargetPath = "/tmp/app" })
        {
            MainSettingsFile = new ProjectSettingsFileInfo("app.vgdbsettings"),
            SpecialStartMode = ZalmeZa.Debugging.DebugSessionStartMode.Attach,
            HighLevelParameters = new GDBSessionLaunchOptions.DAPCMakeDebugParameters
            {
                Endpoint = "cmake-pipe",
                InitialBreakpoints = new[] { new GDBSessionLaunchOptions.DAPCMakeDebugParameters.SimpleBreakpointRequest { File = "CMakeLists.txt", OneBasedLine = 3 } },
            },
        };

        // The options are saved to an XML string and a new object is loaded from it. Every assert
        // below reads the copy, so a property the serializer drops fails the test.
        var copy = XmlTools.LoadObjectFromString<GDBSessionLaunchOptions>(XmlTools.SaveObjectToString(options));

        Assert.Equal("/tmp/app", copy.ProjectInfo.TargetPath);
        Assert.Equal("app.vgdbsettings", copy.MainSettingsFile.SettingsFile);
        Assert.Equal(ZalmeZa.Debugging.DebugSessionStartMode.Attach, copy.SpecialStartMode);
        // Assert.IsType fails on a subclass as well as on another type, and it returns the typed
        // value that the next asserts read.
        var dap = Assert.IsType<GDBSessionLaunchOptions.DAPCMakeDebugParameters>(copy.HighLevelParameters);
        Assert.Equal("cmake-pipe", dap.Endpoint);
        // Assert.Single fails unless exactly one breakpoint came back, and it returns that
        // breakpoint so its line can be compared.
        Assert.Equal(3, Assert.Single(dap.InitialBreakpoints).OneBasedLine);
    }
    [Fact]
    public void ProjectFileKeepsTheGDBLaunchScheme()
    {
        // A random name in the temp folder keeps repeated or parallel runs from sharing a file.
        string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".vgdbsettings");
        try
        {
            var settings = new VisualGDBProjectSettings2
            {
                Debug = new LocalDebugSubsystemSettings
                {
                    GenerateCtrlBreakInsteadOfCtrlC = true,
                    LaunchGDBSettings = new GDBLaunchParametersNewInstance { DebuggedProgram = "$(TargetPath)", ProgramArguments = "-v", GDBServerPort = 3000 },
                },
            };
            // The settings are written to disk and read back through
            // VisualGDBProjectSettings2.Load, so this checks the file format rather than an
            // in-memory copy.
            settings.SaveAsOrThrow(file, true);

            var debug = Assert.IsType<LocalDebugSubsystemSettings>(VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(file)).Debug);
            Assert.True(debug.GenerateCtrlBreakInsteadOfCtrlC);
            var launch = Assert.IsType<GDBLaunchParametersNewInstance>(debug.LaunchGDBSettings);
            Assert.Equal("$(TargetPath)", launch.DebuggedProgram);
            Assert.Equal("-v", launch.ProgramArguments);
            Assert.Equal(3000, launch.GDBServerPort);

            // FromCommandLineAction builds custom launch parameters from a command line; only the
            // command and the start mode are checked, not the arguments.
            var custom = GDBLaunchParametersCustom.FromCommandLineAction(new ZalmeZa.Commands.CommandLineAction { Command = "gdb", Arguments = "--interpreter mi" }, SessionStartMode.NoAutoStart);
            Assert.Equal("gdb", custom.GDBExe);
            Assert.Equal(SessionStartMode.NoAutoStart, custom.StartMode);
        }
        finally
        {
            // File.Delete does not throw when the file is absent, so a failed save is not hidden
            // by a second exception here.
            File.Delete(file);
        }
    }
}

/// <summary>
/// xUnit does not run tests of one collection in parallel, which matters because this class
/// replaces the static AppHost.ActionRunner that other classes in the "AppHost" collection also
/// set.
/// </summary>
[Collection("AppHost")]
public class LaunchSettingsFactoryTests
{
    [Fact]
    public void SettingsComeFromTheFileOrElseFromThePresetOrAndroidProject()
    {
        string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".vgdbsettings");
        try
        {
            // The saved settings hold only a build subsystem with a target path, and that path is
            // how the result is recognised as coming from the file.
            new VisualGDBProjectSettings2 { Build = new VisualGDB.Backend.Subsystems.Build.DummyBuildSubsystemSettings { AbsoluteTargetPath = "/tmp/app" } }.SaveAsOrThrow(file, true);
            // The file exists, so it is used even though a CMake quick-debug preset is passed as
            // well.
            var fromFile = LaunchSettingsFactory.CreateProjectSettings(new GDBSessionLaunchOptions { MainSettingsFile = new ProjectSettingsFileInfo(file), CMakeQuickDebugPreset = new CMakeQuickDebugPreset() });
            Assert.Equal("/tmp/app", Assert.IsType<VisualGDB.Backend.Subsystems.Build.DummyBuildSubsystemSettings>(fromFile.Build).AbsoluteTargetPath);
        }
        finally
        {
            File.Delete(file);
        }

        // This name is never created, so every call below has to fall back to a source other than
        // the file.
        var missing = new ProjectSettingsFileInfo(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".vgdbsettings"));
        // With no file, the CMake preset's SSH host becomes the build host of Linux project
        // settings, paired with a dummy build subsystem.
        var remote = LaunchSettingsFactory.CreateProjectSettings(new GDBSessionLaunchOptions
        {
            MainSettingsFile = missing,
            CMakeQuickDebugPreset = new CMakeQuickDebugPreset { RemoteHost = new ZalmeZa.Commands.RemoteHostSettings { HostName = "pi", Transport = ZalmeZa.Commands.TransportType.SSH } },
        });
        Assert.Equal("pi", Assert.IsType<VisualGDB.Backend.Subsystems.Project.LinuxProjectSubsystemSettings>(remote.Project).BuildHost.HostName);
        Assert.IsType<VisualGDB.Backend.Subsystems.Build.DummyBuildSubsystemSettings>(remote.Build);

        // For an .AndroidProj file, the settings file name swaps the extension in the same folder
        // ("/src/App.AndroidProj" gives "/src/App.vgdbsettings"). The build subsystem keeps only
        // the bare file name.
        var msProject = LaunchSettingsFactory.CreateProjectSettings(new GDBSessionLaunchOptions { MainSettingsFile = missing, ExternalAndroidProjectFile = "/src/App.AndroidProj" });
        Assert.Equal("/src/App.vgdbsettings", msProject.SavedFileName);
        Assert.Equal("App.AndroidProj", Assert.IsType<VisualGDB.Backend.Subsystems.Build.MSAndroidBuildSubsystemSettings>(msProject.Build).ProjectFileName);
        Assert.Equal("$(ProjectDir)", Assert.IsType<VisualGDB.Backend.Subsystems.Project.AndroidProjectSubsystemSettings>(msProject.Project).AndroidProjectPath);
        // The console runner with fresh VisualGDBSettings is installed only around the .vcxproj
        // call and restored in finally, so later tests see the previous runner.
        var previousRunner = AppHost.ActionRunner;
        AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
        try
        {
            var vsProject = LaunchSettingsFactory.CreateProjectSettings(new GDBSessionLaunchOptions { MainSettingsFile = missing, ExternalAndroidProjectFile = "/src/App.vcxproj" });
            Assert.True(Assert.IsType<VisualGDB.Backend.Subsystems.Build.VSAndroidBuildSubsystemSettings>(vsProject.Build).IsDebugConfiguration);
            // Unlike the .AndroidProj case, a .vcxproj gives an Android subfolder of the project
            // directory and a debug build configuration.
            Assert.Equal("$(ProjectDir)\\Android", ((VisualGDB.Backend.Subsystems.Project.AndroidProjectSubsystemSettings)vsProject.Project).AndroidProjectPath);
        }
        finally
        {
            AppHost.ActionRunner = previousRunner;
        }

        // With no file, no preset and no Android project, the call must throw. Assert.Throws
        // checks the exact type, so a subclass of System.Exception would fail this assert.
        Assert.Throws<System.Exception>(() => LaunchSettingsFactory.CreateProjectSettings(new GDBSessionLaunchOptions { MainSettingsFile = missing }));
    }

    /// <summary>
    /// A quick-debug preset for a program on an SSH host that names no GDB gets custom remote
    /// launch settings whose command is plain "gdb".
    /// </summary>
    [Fact]
    public void AQuickDebugPresetOnARemoteHostWithNoGDBGivenRunsTheHostsGDB()
    {
        var missing = new ProjectSettingsFileInfo(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".vgdbsettings"));
        var preset = new VisualGDB.Add_In.QuickDebugPreset
        {
            Settings = new VisualGDB.Add_In.ProgramQuickDebugSettings
            {
                RemoteHost = new ZalmeZa.Commands.RemoteHostSettings { HostName = "pi", Transport = ZalmeZa.Commands.TransportType.SSH },
                DebuggedProgram = new ZalmeZa.Commands.CommandLineAction { Command = "/home/pi/app" },
            },
        };
        var settings = LaunchSettingsFactory.CreateProjectSettings(new GDBSessionLaunchOptions { MainSettingsFile = missing, QuickDebugPreset = preset });
        // The nested IsType calls require remote debug settings whose launch settings are the
        // custom kind.
        var gdb = Assert.IsType<GDBLaunchParametersCustom>(Assert.IsType<RemoteDebugSubsystemSettings>(settings.Debug).LaunchGDBSettings);
        Assert.Equal("gdb", gdb.GDBCommandLine.Command);
    }
}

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

        var copy = XmlTools.LoadObjectFromString<GDBSessionLaunchOptions>(XmlTools.SaveObjectToString(options));

        Assert.Equal("/tmp/app", copy.ProjectInfo.TargetPath);
        Assert.Equal("app.vgdbsettings", copy.MainSettingsFile.SettingsFile);
        Assert.Equal(ZalmeZa.Debugging.DebugSessionStartMode.Attach, copy.SpecialStartMode);
        var dap = Assert.IsType<GDBSessionLaunchOptions.DAPCMakeDebugParameters>(copy.HighLevelParameters);
        Assert.Equal("cmake-pipe", dap.Endpoint);
        Assert.Equal(3, Assert.Single(dap.InitialBreakpoints).OneBasedLine);
    }
    [Fact]
    public void ProjectFileKeepsTheGDBLaunchScheme()
    {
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
            settings.SaveAsOrThrow(file, true);

            var debug = Assert.IsType<LocalDebugSubsystemSettings>(VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(file)).Debug);
            Assert.True(debug.GenerateCtrlBreakInsteadOfCtrlC);
            var launch = Assert.IsType<GDBLaunchParametersNewInstance>(debug.LaunchGDBSettings);
            Assert.Equal("$(TargetPath)", launch.DebuggedProgram);
            Assert.Equal("-v", launch.ProgramArguments);
            Assert.Equal(3000, launch.GDBServerPort);

            var custom = GDBLaunchParametersCustom.FromCommandLineAction(new ZalmeZa.Commands.CommandLineAction { Command = "gdb", Arguments = "--interpreter mi" }, SessionStartMode.NoAutoStart);
            Assert.Equal("gdb", custom.GDBExe);
            Assert.Equal(SessionStartMode.NoAutoStart, custom.StartMode);
        }
        finally
        {
            File.Delete(file);
        }
    }
}

using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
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
}

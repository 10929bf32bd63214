using System.Collections.Generic;
using System.IO;
using BSPEngine;
using VisualGDB.Backend;
using VisualGDBExtensibility;
using Xunit;

/// <summary>
/// The /testpatcher job without a probe or a board: its setup file, its debug method settings and
/// the GDB session it starts.
/// </summary>
public class FlashPatcherTests
{
    [Fact]
    public void TestSetupCarriesDebugMethodSettings()
    {
        string file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, @"<?xml version=""1.0""?>
<FLASHPatcherTestSetup xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <DebugMethod>
    <ID>com.example.probe</ID>
    <Configuration>
      <Entries>
        <KeyValue><Key>com.example.speed</Key><Value>4000</Value></KeyValue>
        <KeyValue><Key>com.example.reset</Key><Value>hard</Value></KeyValue>
      </Entries>
    </Configuration>
  </DebugMethod>
  <GDBExecutable>arm-none-eabi-gdb</GDBExecutable>
</FLASHPatcherTestSetup>");
            var setup = XmlTools.LoadObject<VisualGDB.Backend.Embedded.FLASHPatcherTestSetup>(file);
            Assert.Equal("com.example.probe", setup.DebugMethod.ID);

            var loaded = new LoadedBSP.LoadedDebugMethod(new DebugMethod { ID = setup.DebugMethod.ID }, null, null);
            var method = new ConfiguredDebugMethod(loaded, setup.DebugMethod, m => throw new System.NotSupportedException());
            var settings = (Dictionary<string, string>)method.LoadConfigurationObject(method.Context.Configuration);
            Assert.Equal("4000", settings["com.example.speed"]);
            Assert.Equal("hard", settings["com.example.reset"]);
            Assert.Throws<System.NotSupportedException>(() => method.Controller);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void GdbStartedForTheTestFindsNoStub()
    {
        var gdb = new GdbSession2(new GDBController.GDBSettings(), RegularExpressionCollection.BuildGDBSessionProfile(), GdbSession2.BreakpointMode.Default);
        var channel = CommandRunner2.CreateLocal().StartSessionProcess(gdb, "gdb", "-nx --interpreter mi", null, null, (CommandFlags)3);
        try
        {
            Assert.True(gdb.AttachTransport(channel, true));
            Assert.True(gdb.VersionInfo.IsValid);
            Assert.False(gdb.VersionInfo.IsLldb);

            // Port 1 has no stub behind it: the tester's "Failed to connect to target" case.
            var result = gdb.ExecuteMi("-target-select remote :1", default(CommandOptions2));
            Assert.Equal("^error", result.ResultClass);
        }
        finally
        {
            gdb.Dispose();
            channel.Dispose();
        }
    }

    /// <summary>
    /// Debug method plug-ins name the BSP engine's own assembly, which is compiled into the core.
    /// </summary>
    [Fact]
    public void PluginReferencesToTheEngineFindTheCore()
    {
        LoadedBSP.LoadedDebugMethod.InstallAssemblyResolver();
        Assert.Same(typeof(LoadedBSP).Assembly, System.Reflection.Assembly.Load("BSPEngine, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"));
    }
}

/*
 * Checks two pieces of the flash patcher test job that need no hardware. The XML setup file is
 * deserialized with XmlTools, and its DebugMethod entries are read back as a string dictionary
 * through a ConfiguredDebugMethod. The BSP engine's assembly resolver turns a load of the engine
 * assembly by name into the assembly already loaded.
 */
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using VisualGDB.Backend;
using VisualGDBExtensibility;
using Xunit;

/// <summary>
/// The /testpatcher job without a probe or a board: its setup file and its debug method settings.
/// </summary>
public class FlashPatcherTests
{
    [Fact]
    public void TestSetupCarriesDebugMethodSettings()
    {
        string file = Path.GetTempFileName();
        try
        {
            // The entries sit under DebugMethod/Configuration/Entries as key/value pairs; the IDs
            // and values are only test data.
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

            // Only the ID is set on the DebugMethod.
            var loaded = new LoadedBSP.LoadedDebugMethod(new DebugMethod { ID = setup.DebugMethod.ID }, null, null);
            // The controller factory throws NotSupportedException, so the final assert shows that
            // Controller is built through it when read.
            var method = new ConfiguredDebugMethod(loaded, setup.DebugMethod, m => throw new System.NotSupportedException());
            // The configuration loads as a dictionary keyed by the entry keys, with the values
            // kept as strings.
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

    /// <summary>
    /// Debug method plug-ins name the BSP engine's own assembly, which is compiled into the core.
    /// </summary>
    [Fact]
    public void PluginReferencesToTheEngineFindTheCore()
    {
        LoadedBSP.LoadedDebugMethod.InstallAssemblyResolver();
        // With the resolver installed, loading the engine by its full assembly name yields the
        // same Assembly that holds LoadedBSP.
        Assert.Same(typeof(LoadedBSP).Assembly, System.Reflection.Assembly.Load("BSPEngine, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null"));
    }
}

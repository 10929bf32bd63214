using System;
using System.IO;
using System.Linq;
using BSPEngine;
using Microsoft.Win32;
using Xunit;

public class ToolchainTests : IDisposable
{
    readonly string _Dir = Path.Combine(Path.GetTempPath(), "s08-tc-" + Guid.NewGuid().ToString("N"));

    public ToolchainTests()
    {
        Directory.CreateDirectory(_Dir);
    }

    public void Dispose()
    {
        Directory.Delete(_Dir, true);
    }

    [Fact]
    public void KnownLocationsFindTheSystemGcc()
    {
        var gccDir = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator).First(d => File.Exists(Path.Combine(d, "gcc")));
        string root = Path.GetDirectoryName(Path.GetFullPath(gccDir).TrimEnd('/'));

        string knownLocations = Path.Combine(_Dir, "KnownToolchains.xml");
        XmlTools.SaveObject(new ToolchainLoader[]
        {
            new Toolchain
            {
                ToolchainID = "test.system-gcc",
                ToolchainName = "System GCC",
                ToolchainType = ToolchainType.Linux,
                GCCVersion = "unknown",
                AutoDetectionRules = new[] { new ToolchainDetectionRule { ExecutableName = "gcc", PathStrip = 1 } },
            },
        }, knownLocations);

        var detector = new ToolchainDetector(knownLocations);

        Assert.True(detector.LoadedToolchains.TryGetValue(root, out var found), "no toolchain in " + root);
        Assert.Equal("test.system-gcc", found.Toolchain.ToolchainID);
        Assert.Equal(ToolchainType.Linux, found.Toolchain.ToolchainType);
        Assert.IsType<ToolchainSource.AutoDetectedAdvanced>(found.Source);
        Assert.True(File.Exists(Path.Combine(found.Directory, found.Toolchain.BinaryDirectory, "gcc")));
    }

    [Fact]
    public void ARegisteredToolchainTakesItsTypeFromTheValueName()
    {
        string tcDir = Path.Combine(_Dir, "sysroot-gcc");
        Directory.CreateDirectory(tcDir);
        XmlTools.SaveObject(new Toolchain { ToolchainID = "test.registered", GNUTargetID = "arm-linux-gnueabihf" }, Path.Combine(tcDir, LoadedToolchain.DefinitionFileName));
        string valueName = "SysLinGCC-" + Guid.NewGuid().ToString("N");

        using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\GNUToolchains"))
            key.SetValue(valueName, tcDir);
        try
        {
            var detector = new ToolchainDetector(null);

            var found = detector.LoadedToolchains[tcDir];
            Assert.Equal(ToolchainType.Linux, found.Toolchain.ToolchainType);
            Assert.Equal("test.registered", found.Toolchain.ToolchainID);
            Assert.Equal(@"$(ToolchainDir)\bin\arm-linux-gnueabihf-gdb" + Platform2.ExecutableExtension, found.MakeToolName("gdb", null));
        }
        finally
        {
            using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Dravidor\GNUToolchains", true))
                key.DeleteValue(valueName);
        }
    }

    [Fact]
    public void AnImportedToolchainIsFoundAgainThroughItsLink()
    {
        string tcDir = Path.Combine(_Dir, "imported-gcc");
        Directory.CreateDirectory(tcDir);
        var definition = new Toolchain { ToolchainID = "test.imported-" + Guid.NewGuid().ToString("N"), GCCVersion = "9.1" };
        XmlTools.SaveObject(definition, Path.Combine(tcDir, LoadedToolchain.DefinitionFileName));

        var key = new VisualGDB.WPF.Wizards.Toolchains.ImportedBSPToolchainContainer(LoadedToolchain.Load(new ToolchainSource.Imported(tcDir)), false).Save(false);
        try
        {
            var found = new ToolchainDetector(null).LoadedToolchains[tcDir];
            Assert.Equal(definition.ToolchainID, key.ID);
            Assert.Equal(key.ID, found.Toolchain.ToolchainID);
            Assert.IsType<ToolchainSource.Imported>(found.Source);
        }
        finally
        {
            Directory.Delete(Path.Combine(VisualGDB.Backend.NewToolchainEngine.ManagedToolchain.LinkDirectory, key.ID + "-9.1"), true);
        }
    }

    [Fact]
    public void ABspToolchainBecomesADefinitionOfItsTools()
    {
        var loaded = new LoadedToolchain(new ToolchainSource.Other(_Dir), new Toolchain
        {
            ToolchainID = "test.arm",
            ToolchainName = "ARM",
            GNUTargetID = "arm-none-eabi",
            GDBExecutable = "gdb-multiarch",
            Make = "make",
            Ninja = "/opt/ninja",
        }, false);

        var definition = loaded.CreateToolchainDefinition();

        string exe = Platform2.ExecutableExtension;
        Assert.Equal(_Dir, definition.Location);
        Assert.Equal(@"$(ToolchainDir)\bin\arm-none-eabi-gcc" + exe, definition.GCC);
        Assert.Equal(@"$(ToolchainDir)\bin\gdb-multiarch", definition.GDB);
        Assert.Equal(@"$(ToolchainDir)\bin\make", definition.Make);
        Assert.Equal("/opt/ninja", definition.Ninja);
        Assert.Equal(new[] { @"$(ToolchainDir)\bin" }, definition.AdditionalPathDirectories);
        Assert.Same(loaded, definition.BSPToolchainObject);
        Assert.Equal(VisualGDBProjectHelpers.GDBPathStyle.MinGWUnixSlash, definition.SourceDirMapping.PathStyle);
    }
}

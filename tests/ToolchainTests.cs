/*
 * Checks how toolchains are found and described. This covers the detector reading an XML file of
 * known locations, registry values and links under the local data folder. It also covers turning a
 * loaded toolchain into a tool definition, importing a folder that already has a definition, and
 * the installer's checks before it starts. Each ToolchainTests instance works in its own temporary
 * folder, deleted in Dispose. Tests that change process-wide state (the action runner,
 * XDG_DATA_HOME or the link folder) belong to an xUnit collection so they do not run in parallel
 * with others in it, and they restore that state in finally.
 */
using System;
using System.IO;
using System.Linq;
using BSPEngine;
using Microsoft.Win32;
using Xunit;

// Toolchain links lie in the process-wide data folder that other tests move.
[Collection("AppHost")]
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
        // Requires a gcc on PATH; First throws otherwise. TrimEnd lets GetDirectoryName step up
        // one level even with a trailing slash: "/usr/bin/" gives "/usr", not "/usr/bin".
        var gccDir = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator).First(d => File.Exists(Path.Combine(d, "gcc")));
        string root = Path.GetDirectoryName(Path.GetFullPath(gccDir).TrimEnd('/'));

        string knownLocations = Path.Combine(_Dir, "KnownToolchains.xml");
        XmlTools.SaveObject(new ToolchainLoader[]
        {
            new Toolchain
            {
                // The detector is expected to report the toolchain at root, one folder above
                // gcc's, in line with PathStrip = 1.
                ToolchainID = "test.system-gcc",
                ToolchainName = "System GCC",
                ToolchainType = ToolchainType.Linux,
                GCCVersion = "unknown",
                AutoDetectionRules = new[] { new ToolchainDetectionRule { ExecutableName = "gcc", PathStrip = 1 } },
            },
        }, knownLocations);

        var detector = new ToolchainDetector(knownLocations);

        // LoadedToolchains is keyed by the toolchain's root folder.
        Assert.True(detector.LoadedToolchains.TryGetValue(root, out var found), "no toolchain in " + root);
        Assert.Equal("test.system-gcc", found.Toolchain.ToolchainID);
        Assert.Equal(ToolchainType.Linux, found.Toolchain.ToolchainType);
        Assert.IsType<ToolchainSource.AutoDetectedAdvanced>(found.Source);
        // BinaryDirectory is relative to Directory and leads back to the gcc that was found.
        Assert.True(File.Exists(Path.Combine(found.Directory, found.Toolchain.BinaryDirectory, "gcc")));
    }

    [Fact]
    public void ARegisteredToolchainTakesItsTypeFromTheValueName()
    {
        string tcDir = Path.Combine(_Dir, "sysroot-gcc");
        Directory.CreateDirectory(tcDir);
        // The definition sets no ToolchainType, so the Linux type asserted below has to come from
        // the registry value's name.
        XmlTools.SaveObject(new Toolchain { ToolchainID = "test.registered", GNUTargetID = "arm-linux-gnueabihf" }, Path.Combine(tcDir, LoadedToolchain.DefinitionFileName));
        // A GUID keeps the value apart from existing entries; it is deleted in finally.
        string valueName = "SysLinGCC-" + Guid.NewGuid().ToString("N");

        using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\GNUToolchains"))
            key.SetValue(valueName, tcDir);
        try
        {
            var detector = new ToolchainDetector(null);

            var found = detector.LoadedToolchains[tcDir];
            Assert.Equal(ToolchainType.Linux, found.Toolchain.ToolchainType);
            Assert.Equal("test.registered", found.Toolchain.ToolchainID);
            // The gdb name is GNUTargetID plus the tool name and the platform's executable
            // extension, under $(ToolchainDir)\bin.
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
        string tcDir = Path.Combine(_Dir, "read-only-gcc");
        Directory.CreateDirectory(tcDir);
        var definition = new Toolchain { ToolchainID = "test.imported-" + Guid.NewGuid().ToString("N"), GCCVersion = "9.9" };
        var imported = new VisualGDB.Backend.NewToolchainEngine.ManagedToolchain(new LoadedToolchain(new ToolchainSource.Imported(tcDir), definition, false));

        // Writes a link to tcDir under the shared link folder. A fresh detector then finds the
        // toolchain through it, keyed by tcDir, with its source still Imported.
        imported.CreateLinkUnderLocalAppData(true);
        try
        {
            var found = new ToolchainDetector(null).LoadedToolchains[tcDir];
            Assert.IsType<ToolchainSource.Imported>(found.Source);
            Assert.Equal(definition.ToolchainID, found.Toolchain.ToolchainID);
            Assert.True(new VisualGDB.Backend.NewToolchainEngine.ManagedToolchain(found).IsDeletable);
        }
        finally
        {
            // The link folder is named after the ID and GCCVersion, here the GUID-based ID
            // followed by "-9.9". It is removed so it does not outlive the test.
            Directory.Delete(Path.Combine(VisualGDB.Backend.NewToolchainEngine.ManagedToolchain.LinkDirectory, definition.ToolchainID + "-9.9"), true);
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

        // A tool named only by GNUTargetID gets the target prefix and the executable extension.
        // GDBExecutable and Make are taken as given under $(ToolchainDir)\bin, and the absolute
        // Ninja path is kept unchanged.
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

// Sets the process-wide action runner and data folder.
[Collection("Environment")]
public class ToolchainImportTests
{
    /// <summary>
    /// Discards every line the action runner writes.
    /// </summary>
    class Sink : ILineSink
    {
        public void WriteMessage(string line) { }
        public void OnFinished() { }
    }

    [Fact]
    public void ImportedToolchainFolderWithADefinitionIsLinkedWithoutAskingAgain()
    {
        string dataHome = Path.Combine(Path.GetTempPath(), "tcimport-" + Guid.NewGuid().ToString("N"));
        string root = Path.Combine(dataHome, "MinGW");
        Directory.CreateDirectory(Path.Combine(root, "bin"));
        File.WriteAllText(Path.Combine(root, "bin", "gcc.exe"), "");
        // The folder already holds a CustomToolchain.xml, so Load reports it as the existing
        // definition. Save(false) then keeps its UniqueID, and the linked copy keeps its name.
        XmlTools.SaveObject(new VisualGDB.Backend.NewToolchainEngine.CustomToolchain { Name = "Team MinGW", Toolchain = new VisualGDB.Wizard.Toolchains.ToolchainDefinition { UniqueID = "team-mingw", Location = root } }, Path.Combine(root, "CustomToolchain.xml"));

        string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var previousRunner = AppHost.ActionRunner;
        // Previous values are restored in finally; if XDG_DATA_HOME was unset, setting it back to
        // null removes it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        AppHost.ActionRunner = new AppHost.ConsoleActionRunner(new Sink(), new VisualGDB.VisualGDBSettings());
        try
        {
            var importer = new FileToolchainImporter(new MinGwToolchainProvider(), "MinGW", VisualGDB.Backend.NewToolchainEngine.ToolchainProviderIcon.OpenFile, ToolchainType.Windows);
            var token = importer.Load(Path.Combine(root, "bin", "gcc.exe"));

            Assert.Equal(Path.Combine(root, "CustomToolchain.xml"), token.ExistingDefinitionFile);
            var key = token.Toolchain.Save(false);
            Assert.Equal("team-mingw", key.ID);
            var linked = XmlTools.LoadObject<VisualGDB.Backend.NewToolchainEngine.CustomToolchain>(Path.Combine(VisualGDB.Backend.NewToolchainEngine.ManagedToolchain.LinkDirectory, "team-mingw", "CustomToolchain.xml"));
            Assert.Equal("Team MinGW", linked.Name);
        }
        finally
        {
            AppHost.ActionRunner = previousRunner;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
        }
    }
}

public class ToolchainInstallerTests
{
    [Fact]
    public void InstallStartsOnlyWithTheLicenceAcceptedAndAFolder()
    {
        // When no folder is chosen, the default is C:\SysGCC followed by the target name.
        var installer = new ToolchainInstaller(null, new VisualGDB.Backend.Packages.DownloadablePackageCatalog.ToolchainSummary { Target = "arm-none-eabi" });
        Assert.Equal(@"C:\SysGCC\arm-none-eabi", installer.InstallationFolder);

        // The licence is checked before the folder: the first Install fails on it, and only after
        // it is accepted does the empty folder fail.
        Assert.Equal("Please accept the license before starting the installation", Assert.Throws<Exception>(() => installer.Install()).Message);
        installer.AcceptLicense = true;
        installer.InstallationFolder = "";
        Assert.Equal("Please select an installation folder", Assert.Throws<Exception>(() => installer.Install()).Message);
        // The failed attempts leave the controls enabled.
        Assert.True(installer.ControlsEnabled);
    }
}

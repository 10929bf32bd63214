/*
 * Checks that a debug method picked in the project's `.user` preferences wins over the one in the
 * project settings, and that it is resolved from a debug package stored in the device's BSP
 * folder. The test writes a package listing two methods into a temporary folder and builds a BSP
 * and configured MCU from that folder. It saves settings naming one method and preferences naming
 * the other, loads the settings back, and builds the subsystem over a stub project whose only real
 * answer is that MCU. It then checks the resolved method, the subsystem's method and the unchanged
 * loaded settings.
 */
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using Xunit;

/// <summary>
/// The embedded debug subsystem's choice of the debug method.
/// </summary>
public class EmbeddedDebugSubsystemTests
{
    /// <summary>
    /// The embedded project subsystem, reduced to its device.
    /// </summary>
    class Project : EmbeddedProject, ISubsystem
    {
        /// <summary>
        /// Must be set before the subsystem is built; `LoadConfiguredMcu` hands it back no matter
        /// what it is asked.
        /// </summary>
        public LoadedBSP.ConfiguredMCU MCU;
        public CodeCoverageMode EmbeddedContextTypes => CodeCoverageMode.RealTimeWatchSupport;
        public LoadedBSP.ConfiguredMCU LoadConfiguredMcu(PathSegments context, object toolSettings) => MCU;
        public IRemoteHostingContext GetDefaultConnectionParametersForEmbedded(DebugLaunchContext context) => null;
        public string MainSourceDirectoryExpression => null;
        public ToolchainType TargetPlatform => ToolchainType.Embedded;
        public ZalmeZa.Commands.RemoteHostSettings RemoteHostSettings => null;
        public ZalmeZa.Commands.RemoteHostSettings SecondaryRemoteHostSettings => null;
        public void OnPrepare(TestFrameworkSettings testFramework, VisualGDBProjectHelpers.SourceDirMapping sourceDirMapping) { }
        public ITemplateProvider CreateProjectInstance(PathSegments context, object settings) => null;
        public void ConfigureToolchainTarget(PathSegments context, ProjectConfiguration.ToolchainSelectionHolder holder, ToolchainKey key, LoadedToolchain toolchain) { }
        public IEnumerable<LaunchConfiguration> GetEmptyItems(PathSegments context) => null;
        public IEnumerable<ProjectTarget2> GetEmptyDescriptors(PathSegments context) => null;
        public void Process(PropertyPageList pages) { }
        public void Dispose() { }
    }

    /// <summary>
    /// The user's own debug method (the project's .user preferences) wins over the project's, and
    /// is found among the methods of the debug package in the device's BSP folder.
    /// </summary>
    [Fact]
    public void UserOverrideOfTheMethodIsFoundInTheDevicesBSP()
    {
        // A random folder name keeps repeated or parallel runs apart; the `finally` block removes
        // the folder.
        string dir = Path.Combine(Path.GetTempPath(), "embdbg-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            // The package goes into the same folder the BSP is synthesized from, so "probe-a" and
            // "probe-b" are the only methods the lookup can choose between.
            XmlTools.SaveObject(new EmbeddedDebugPackage
            {
                PackageID = "test.edp",
                SupportedDebugMethods = new[] { new DebugMethod { ID = "probe-a" }, new DebugMethod { ID = "probe-b" } },
            }, Path.Combine(dir, "EDP.xml"));
            var bsp = LoadedBSP.SynthesizeForToolchain(null, dir);
            var mcu = new LoadedBSP.ConfiguredMCU(new LoadedBSP.LoadedMCU { BSP = bsp }, null);

            // The project-level choice; the last assertion checks that it is still "probe-a" after
            // loading.
            var settings = new EmbeddedDebugSubsystemSettings { DebugMethod = new DebugMethodReference { ID = "probe-a" } };
            string file = Path.Combine(dir, "prog.vgdbsettings");
            new VisualGDBProjectSettings2 { Debug = settings }.SaveAsOrThrow(file, true);
            // The preferences are saved as `prog.vgdbsettings.user`, beside the settings file, and
            // name "probe-b", the method the test expects to win.
            XmlTools.SaveObject(new EmbeddedDebugSubsystemPreferences
            {
                OverriddenSettings = new EmbeddedDebugSubsystemPreferences.SettingsOverride { DebugMethod = new DebugMethodReference { ID = "probe-b" } },
            }, file + ".user");

            // Reloading from disk, rather than reusing `settings`, is what brings the `.user`
            // override into play.
            var loaded = VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(file));
            using (var context = new DebugLaunchContext(loaded, null, new GDBSessionLaunchOptions(new IDELevelProjectInfoForDebugging()), null, LaunchMode.Default, PathSegments.ContextKind.Default))
            {
                // The subsystem receives the loaded debug settings and a stub project carrying the
                // same MCU that is passed to the lookup below.
                var subsystem = new EmbeddedDebugSubsystem(context, (EmbeddedDebugSubsystemSettings)loaded.Debug, new Project { MCU = mcu }, null, null);
                var method = subsystem.FindConfiguredDebugMethod(context, mcu);

                // Both the looked-up method and the subsystem's own `DebugMethod` must be the
                // override "probe-b", while the loaded settings object keeps "probe-a", so the
                // override is not written back into the project settings.
                Assert.Equal("probe-b", method.LoadedMethod.Method.ID);
                Assert.Equal("probe-b", subsystem.DebugMethod.ID);
                Assert.Equal("probe-a", ((EmbeddedDebugSubsystemSettings)loaded.Debug).DebugMethod.ID);
            }
        }
        finally
        {
            // Recursive, so the package, settings and `.user` files all go with the folder.
            Directory.Delete(dir, true);
        }
    }
}

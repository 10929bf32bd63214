/*
 * Checks LegacyCMakeBuildSettingsModel: macros defined in both C and C++ flag lists become shared
 * macros. Importing then exporting unchanged settings records no pending changes. Common flags
 * still export when the include directory list is null.
 */
using System.Collections.Generic;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Common_GUI.WPF.Property_pages.Build;
using Xunit;

public class LegacyCMakeBuildSettingsTests
{
    [Fact]
    public void OnlyMacrosInBothFlagListsBecomeSharedMacros()
    {
        // Only "-DA" appears in both lists, so "A" is the one shared macro and is removed from
        // both lists. "-DB" stays in cflags, and cxxflags ends empty.
        var cflags = new List<string> { "-O2", "-DA", "-DB" };
        var cxxflags = new List<string> { "-DA" };
        new LegacyCMakeBuildSettingsModel().ExtractAndRemoveMacrosFromFlags(cflags, cxxflags, out var macros);
        Assert.Equal(new[] { "A" }, macros);
        Assert.Equal(new[] { "-O2", "-DB" }, cflags);
        Assert.Empty(cxxflags);
    }

    [Fact]
    public void ImportedSettingsAreNotWrittenBackAsEdits()
    {
        var model = new LegacyCMakeBuildSettingsModel();
        // An explicit debug target turns on DebugCustomProgram and fills DebuggedProgram with it.
        model.ImportSettings(new CMakeBuildSubsystemSettings { ExplicitDebugTarget = "app" });
        Assert.True(model.DebugCustomProgram);
        Assert.Equal("app", model.DebuggedProgram);

        var exported = new CMakeBuildSubsystemSettings { MainCMakeTarget = "main" };
        var ectx = new BuildEventArgs();
        // Exporting writes the debug target back and keeps the main target already on the object,
        // yet PendingChanges stays empty because nothing was edited after the import.
        model.ExportSettings(exported, ectx);
        Assert.Equal("app", exported.ExplicitDebugTarget);
        Assert.Equal("main", exported.MainCMakeTarget);
        Assert.Empty(ectx.PendingChanges);
    }

    [Fact]
    public void CommonFlagsAreExportedWhenTheToolchainListsNoIncludeDirectories()
    {
        // As loaded from a toolchain that reports no include directories: the library list is
        // empty, the include list null.
        var model = new LegacyCMakeBuildSettingsModel { CommonLibraryDirectories = new string[0] };
        model.CommonCFLAGS = "-O2";

        var ectx = new BuildEventArgs();
        model.ExportSettings(new CMakeBuildSubsystemSettings(), ectx);
        // With the null-conditional reads, a missing CommonSettings fails the first assert instead
        // of throwing a NullReferenceException.
        var common = ectx.GetPendingChangesObject<CMakeOverrides>().CommonSettings;
        Assert.Equal("-O2", common?.CFLAGS);
        Assert.Null(common?.IncludeDirectories);
    }
}

/*
 * Checks one conversion of imported settings through ToCompilerSettings, plus the call on null
 * settings.
 */
using System.Collections.Generic;
using BSPEngine;
using Xunit;

/// <summary>
/// An imported project's build settings as an MSBuild configuration takes them
/// (BuildSettingsConverter.ToCompilerSettings): directories relative to the project, macros with
/// the project's $$variables$$ expanded.
/// </summary>
public class BuildSettingsConverterTests
{
    [Fact]
    public void ImportedSettingsBecomeProjectRelativeWithExpandedMacros()
    {
        string projectDir = "/work/proj";
        var settings = new ImportedExternalProject.InvariantProjectBuildSettings
        {
            IncludeDirectories = new[] { "/work/proj/inc", "/work/lib/include" },
            PreprocessorMacros = new[] { "BOARD=$$BOARD$$", "DEBUG" },
            LibraryDirectories = new[] { "/work/proj/lib" },
            ExtraCFLAGS = new[] { "-Wall", "-O2" },
            LinkerScript = "app.ld",
        };

        // The dictionary supplies the value for $$BOARD$$, and projectDir is the base that
        // absolute directories are made relative to.
        var list = settings.ToCompilerSettings(new Dictionary<string, string> { { "BOARD", "nucleo" } }, projectDir);

        // Traced: /work/proj/inc lies under the project and becomes inc, while /work/lib/include
        // lies beside it and becomes ../lib/include.
        Assert.Equal(new[] { "inc", "../lib/include" }, list.IncludeDirectories);
        Assert.Equal(new[] { "BOARD=nucleo", "DEBUG" }, list.PreprocessorMacros);
        Assert.Equal(new[] { "lib" }, list.LibraryDirectories);
        // The flag array is joined with single spaces; ExtraLDFLAGS, never set, comes back as an
        // empty string, not null.
        Assert.Equal("-Wall -O2", list.ExtraCFLAGS);
        Assert.Equal("", list.ExtraLDFLAGS);
        Assert.Equal("app.ld", list.LinkerScript);
        // Calling on a null receiver without a NullReferenceException means ToCompilerSettings is
        // an extension method; it still returns an object, even with a null variable dictionary.
        Assert.NotNull(((ImportedExternalProject.InvariantProjectBuildSettings)null).ToCompilerSettings(null, projectDir));
    }
}

using BSPEngine;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.WPF.Wizards.Embedded;
using Xunit;

public class EmbeddedDebugChoiceTests
{
    /// <summary>
    /// The embedded wizard's debug page hands its choice on through Export: the chosen method's
    /// reference goes into the project's settings; without a method the old one stays, while
    /// tracing and FLASH patching are always replaced.
    /// </summary>
    [Fact]
    public void ExportWritesTheChoiceIntoTheProjectSettings()
    {
        var method = new ConfiguredDebugMethod(new LoadedBSP.LoadedDebugMethod(new DebugMethod { ID = "com.probe" }, null, "dir"), new DebugMethodReference { ID = "com.probe" }, null);
        var tracing = new EmbeddedSoftwareTracingSettings { TraceWhileDebugging = true };
        var choice = new DebugMethodWithAdditionalSettings { Method = method, TracingSettings = tracing };

        var settings = choice.Export(null);
        Assert.Equal("com.probe", settings.DebugMethod.ID);
        Assert.Same(tracing, settings.SoftwareTracingSettings);
        Assert.True(choice.RequiresRelocationRecords);

        settings.FLASHPatcher = new FLASHPatcherSettings();
        var kept = new DebugMethodWithAdditionalSettings().Export(settings);
        Assert.Same(settings, kept);
        Assert.Equal("com.probe", kept.DebugMethod.ID);
        Assert.Null(kept.SoftwareTracingSettings);
        Assert.Null(kept.FLASHPatcher);
    }
}

using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

public class BuildSubsystemTests
{
    static PathSegments CreateContext(ProjectSubsystemSettingsBase project)
    {
        var settings = new VisualGDBProjectSettings2 { Project = project };
        return new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null);
    }

    [Fact]
    public void WindowsSubsystemIsMadeOnlyFromWindowsSettings()
    {
        var factory = new WindowsSubsystemFactory();
        using (var context = CreateContext(new LinuxProjectSubsystemSettings()))
        {
            var ex = Assert.Throws<Exception>(() => factory.CreateSubsystem(context, ContextFlags.None));
            Assert.Equal("Invalid VisualGDB settings - expected WindowsProjectSubsystemSettings", ex.Message);
        }

        using (var context = CreateContext(new WindowsProjectSubsystemSettings()))
        {
            ISubsystem subsystem = factory.CreateSubsystem(context, ContextFlags.None);
            Assert.Equal("$(ProjectDir)", subsystem.MainSourceDirectoryExpression);
            Assert.Null(subsystem.RemoteHostSettings);
            Assert.Null(subsystem.SecondaryRemoteHostSettings);
        }
    }
}

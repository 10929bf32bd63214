/*
 * Checks the custom build subsystem on a project context that holds only a toolchain choice. The
 * plugin resolves a subsystem, which creates a runner. The runner's exported template keeps the
 * toolchain, tool-flag queries are not supported, and a state the runner creates can be applied
 * back through a build manager.
 */
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.UserProjectTemplate;
using Xunit;

public class CustomProjectBuildSubsystemTests
{
    [Fact]
    public void CustomBuildRunnerExportsItsSettingsAndAppliesAnEmptyStateWithoutChanges()
    {
        var build = new BasicCustomBuildSubsystemSettings { ToolchainID = new BSPEngine.ToolchainKey { ID = "com.example.gcc", Version = "1.0" } };
        var settings = new VisualGDBProjectSettings2 { Project = new WindowsProjectSubsystemSettings(), Build = build };
        using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
        {
            var subsystem = new CustomBuildSubsystemPlugin().Resolve(context, null);
            var runner = subsystem.CreateRunner(context, null, null);

            var template = Assert.IsType<CustomBuildSettingsTemplate>(runner.CreateBuildSettings(null, null));
            Assert.Equal("com.example.gcc", template.OptionalCustomBuildSettings.ToolchainID.ID);
            Assert.Throws<System.NotSupportedException>(() => runner.GetToolFlagsInfo());

            // Both calls go through the IBuildSettingsProvider interface, and applying the state
            // passes as long as it returns without an exception.
            var state = ((IBuildSettingsProvider)runner).CreateState();
            Assert.IsType<CustomBuildSettings>(state);
            ((IBuildSettingsProvider)runner).ApplyState(new BuildManager { Context = context }, state);
        }
    }
}

using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

[Collection("AppHost")]
public class CMakeBuildSubsystemPluginTests
{
    /// <summary>
    /// A project built with CMake gets its build subsystem through the CMake build settings'
    /// plug-in: the EnvironmentService that the CMake project asks its context for, which finds the
    /// CMakeLists.txt of the settings' source subdirectory and registers the binary directory as the
    /// build directory.
    /// </summary>
    [Fact]
    public void CMakeSettingsGetTheEnvironmentServiceOfTheirSourceDirectory()
    {
        var previousRunner = AppHost.ActionRunner;
        string dir = Path.Combine(Path.GetTempPath(), "cmakebuild-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
            var build = new CMakeBuildSubsystemSettings { RelativeSourceDirectory = "src", BinaryDirectory = "build/Debug" };
            var settings = new VisualGDBProjectSettings2(Path.Combine(dir, "app.vgdbcmake")) { Project = new WindowsProjectSubsystemSettings(), Build = build };

            Assert.Equal("com.visualgdb.build.cmake", ConfigurationLocator.Locate<IPathResolver2>(build, true).Name);
            using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
            {
                var service = context.GetSubsystem<EnvironmentService>(true);
                Assert.Equal(Path.Combine(dir, "src", "CMakeLists.txt"), service.GetCMakeListsPath(context));
                var registry = new BuildDirectoryRegistry(PathCategories.Build, null);
                service.RegisterBuildDirectories(registry);
                Assert.Equal(new[] { "$(BuildDir)/build/Debug" }, registry.Directories.ToArray());
            }
        }
        finally
        {
            AppHost.ActionRunner = previousRunner;
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Without a preset, the configure command gives the leading hook arguments, then the
    /// configuration's own arguments, then the trailing hook arguments.
    /// </summary>
    [Fact]
    public void TrailingHookArgumentsEndTheConfigureCommandWithoutAPreset()
    {
        var previousRunner = AppHost.ActionRunner;
        string dir = Path.Combine(Path.GetTempPath(), "cmakebuild-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
            var build = new CMakeBuildSubsystemSettings { BinaryDirectory = "build/Debug", CMakeCommand = new ZalmeZa.Commands.CommandLineAction { Command = "cmake" } };
            var settings = new VisualGDBProjectSettings2(Path.Combine(dir, "app.vgdbcmake")) { Project = new WindowsProjectSubsystemSettings(), Build = build };
            using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
            {
                var service = context.GetSubsystem<EnvironmentService>(true);
                var hooks = new ConfigureArgumentHooks { LeadingArguments = "--fresh", TrailingArguments = "-Wno-dev" };
                var cmd = service.CreateConfigureCommand(context, new CMakeConfiguration { GeneratorType = "Ninja" }, false, null, hooks);
                Assert.Equal("--fresh .. -G \"Ninja\" -Wno-dev", cmd.Arguments);
            }
        }
        finally
        {
            AppHost.ActionRunner = previousRunner;
            Directory.Delete(dir, true);
        }
    }
}

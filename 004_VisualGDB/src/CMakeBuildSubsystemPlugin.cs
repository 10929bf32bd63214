using System;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;

/// <summary>
/// Plug-in for the build subsystem of CMake projects (CMakeBuildSubsystemSettings): makes the
/// EnvironmentService that CMakeProject and the Pico SDK subsystem ask the project context for.
/// </summary>
internal class CMakeBuildSubsystemPlugin : IPathResolver2, IConverterInfo
{
    public const string PluginId = "com.visualgdb.build.cmake";

    public BuildSubsystemBase Resolve(ProjectContext4 context, ISubsystem subsystem)
    {
        var settings = context.Configuration.Build as CMakeBuildSubsystemSettings;
        if (settings == null)
            throw new Exception("Invalid VisualGDB settings - expected " + typeof(CMakeBuildSubsystemSettings).Name);
        return new EnvironmentService(context, settings, subsystem);
    }

    public string Name => PluginId;

    public Type[] SupportedTypes => new[] { typeof(CMakeBuildSubsystemSettings) };

    public Type ResultType => null;

    public object Convert(object source) => new CMakeBuildSubsystemSettings();

    public override string ToString() => "CMake build";
}

using System;
using VisualGDB.Backend.Subsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

/// <summary>
/// Plug-in for the build subsystem of mbed projects (MbedBuildSubsystemSettings): makes the
/// MbedService that the mbed project and its code-model query ask the project context for.
/// </summary>
internal class MbedBuildSubsystemPlugin : IPathResolver2, IConverterInfo
{
    public const string PluginId = "com.visualgdb.build.external.mbed";

    public BuildSubsystemBase Resolve(ProjectContext4 context, ISubsystem subsystem)
    {
        var settings = context.Configuration.Build as MbedBuildSubsystemSettings;
        if (settings == null)
            throw new Exception("Invalid VisualGDB settings - expected " + typeof(MbedBuildSubsystemSettings).Name);
        return new MbedService(context, settings, subsystem);
    }

    public string Name => PluginId;

    public Type[] SupportedTypes => new[] { typeof(MbedBuildSubsystemSettings) };

    public Type ResultType => null;

    public object Convert(object source) => new MbedBuildSubsystemSettings();

    public override string ToString() => "mbed build";
}

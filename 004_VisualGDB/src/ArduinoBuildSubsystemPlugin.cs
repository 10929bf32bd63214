using System;
using VisualGDB.Backend.Subsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

/// <summary>
/// Plug-in for the build subsystem of Arduino projects (ArduinoBuildSubsystemSettings): makes the
/// ImageBuilder that builds the sketch, which the Arduino project asks the project context for.
/// </summary>
internal class ArduinoBuildSubsystemPlugin : IPathResolver2, IConverterInfo
{
    public const string PluginId = "com.visualgdb.build.external.arduino";

    public BuildSubsystemBase Resolve(ProjectContext4 context, ISubsystem subsystem)
    {
        var settings = context.Configuration.Build as ArduinoBuildSubsystemSettings;
        if (settings == null)
            throw new Exception("Invalid VisualGDB settings - expected " + typeof(ArduinoBuildSubsystemSettings).Name);
        return new ImageBuilder(context, settings, subsystem);
    }

    public string Name => PluginId;

    public Type[] SupportedTypes => new[] { typeof(ArduinoBuildSubsystemSettings) };

    public Type ResultType => null;

    public object Convert(object source) => new ArduinoBuildSubsystemSettings();

    public override string ToString() => "Arduino build";
}

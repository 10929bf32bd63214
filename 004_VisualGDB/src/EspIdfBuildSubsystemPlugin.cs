using System;
using VisualGDB.Backend.Subsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

/// <summary>
/// Plug-in for the build subsystem of ESP-IDF projects built with make (ESPIDFBuildSubsystemSettings):
/// makes the SettingsProvider that EspIdfProject asks the project context for, on the ESP-IDF
/// project subsystem (CheckoutLocator) that finds the checkout.
/// </summary>
internal class EspIdfBuildSubsystemPlugin : IPathResolver2, IConverterInfo
{
    public const string PluginId = "com.visualgdb.build.external.esp-idf";

    public BuildSubsystemBase Resolve(ProjectContext4 context, ISubsystem subsystem)
    {
        var settings = context.Configuration.Build as ESPIDFBuildSubsystemSettings;
        if (settings == null)
            throw new Exception("Invalid VisualGDB settings - expected " + typeof(ESPIDFBuildSubsystemSettings).Name);
        var locator = subsystem as CheckoutLocator ?? throw new Exception("ESP-IDF build settings require the ESP-IDF project subsystem");
        return new SettingsProvider(context, settings, locator);
    }

    public string Name => PluginId;

    public Type[] SupportedTypes => new[] { typeof(ESPIDFBuildSubsystemSettings) };

    public Type ResultType => null;

    public object Convert(object source) => new ESPIDFBuildSubsystemSettings();

    public override string ToString() => "ESP-IDF (make) build";
}

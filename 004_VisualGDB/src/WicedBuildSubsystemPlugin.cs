using System;
using VisualGDB.Backend.Subsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.WICED;

/// <summary>
/// Plug-in for the build subsystem of WICED projects (WICEDBuildSubsystemSettings): makes the
/// WicedBuildSubsystem that WicedProject asks the project context for.
/// </summary>
internal class WicedBuildSubsystemPlugin : IPathResolver2, IConverterInfo
{
    public const string PluginId = "com.visualgdb.build.external.wiced";

    public BuildSubsystemBase Resolve(ProjectContext4 context, ISubsystem subsystem)
    {
        var settings = context.Configuration.Build as WICEDBuildSubsystemSettings;
        if (settings == null)
            throw new Exception("Invalid VisualGDB settings - expected " + typeof(WICEDBuildSubsystemSettings).Name);
        return new WicedBuildSubsystem(settings, context);
    }

    public string Name => PluginId;

    public Type[] SupportedTypes => new[] { typeof(WICEDBuildSubsystemSettings) };

    public Type ResultType => null;

    public object Convert(object source) => new WICEDBuildSubsystemSettings();

    public override string ToString() => "WICED build";
}

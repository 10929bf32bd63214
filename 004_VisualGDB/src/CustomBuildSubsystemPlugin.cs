/// <summary>
/// Resolves configurations whose build settings are BasicCustomBuildSubsystemSettings into a
/// CustomBuildSubsystem, and creates or converts to fresh settings of that type. Conversion ignores
/// its input, while CreateSettings copies only the configuration's toolchain ID.
/// </summary>
internal class CustomBuildSubsystemPlugin : IPathResolver2, IConverterInfo, IBuildSubsystemPlugin
{
    public const string PluginId = "com.visualgdb.build.custom";
    /// <summary>
    /// Any other build settings type causes an exception rather than a null result.
    /// </summary>
    public BuildSubsystemBase Resolve(ProjectContext4 context, ISubsystem subsystem)
    {
        VisualGDB.Backend.Subsystems.Build.BasicCustomBuildSubsystemSettings settings = context.Configuration.Build as VisualGDB.Backend.Subsystems.Build.BasicCustomBuildSubsystemSettings;
        if (settings == null)
        {
            throw new System.Exception("Invalid VisualGDB settings - expected " + typeof(VisualGDB.Backend.Subsystems.Build.BasicCustomBuildSubsystemSettings).Name);
        }
        return new CustomBuildSubsystem(context, settings, subsystem);
    }
    public string Name
    {
        get
        {
            return PluginId;
        }
    }
    public System.Type[] SupportedTypes
    {
        get
        {
            return new System.Type[]
            {
                typeof(VisualGDB.Backend.Subsystems.Build.BasicCustomBuildSubsystemSettings)
            };
        }
    }
    public System.Type ResultType
    {
        get
        {
            return null;
        }
    }
    /// <summary>
    /// The source object is ignored; conversion always yields default settings.
    /// </summary>
    public object Convert(object source)
    {
        return new VisualGDB.Backend.Subsystems.Build.BasicCustomBuildSubsystemSettings();
    }
    public VisualGDB.Backend.Subsystems.BuildSubsystemSettingsBase CreateSettings(ProjectConfiguration configuration, BuildTarget3 target, VisualGDB.Interfaces.Plugins.IMakeConfiguration makeConfiguration)
    {
        return new VisualGDB.Backend.Subsystems.Build.BasicCustomBuildSubsystemSettings
        {
            ToolchainID = configuration.ToolchainID
        };
    }
    public string Description
    {
        get
        {
            return "VisualGDB will run the specified commands to build or clean your project. The details of your build setup will be opaque to VisualGDB. You will need to manually configure IntelliSense and select the executable to debug.";
        }
    }
    public override string ToString()
    {
        return "Custom build";
    }
}

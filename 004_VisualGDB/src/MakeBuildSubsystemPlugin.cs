using VisualGDB.Backend.Subsystems.Build.Make;

/// <summary>
/// Plug-in for the make build subsystem, in which the project's own Makefile builds it with the
/// flags file of each configuration beside it.
/// </summary>
internal class MakeBuildSubsystemPlugin : IPathResolver2, IConverterInfo, IBuildSubsystemPlugin
{
	public const string PluginId = "com.visualgdb.build.make";

	/// <summary>
	/// Accepts only MakeBuildSubsystemSettings; any other settings type, or null, throws.
	/// </summary>
	public BuildSubsystemBase Resolve(ProjectContext4 context, ISubsystem subsystem)
	{
		var settings = context.Configuration.Build as MakeBuildSubsystemSettings;
		if (settings == null)
			throw new System.Exception("Invalid VisualGDB settings - expected " + typeof(MakeBuildSubsystemSettings).Name);
		return new MakeBuildSubsystem(context, settings, subsystem);
	}

	public string Name => PluginId;

	public System.Type[] SupportedTypes => new System.Type[] { typeof(MakeBuildSubsystemSettings) };

	public System.Type ResultType => null;

	public object Convert(object source)
	{
		return new MakeBuildSubsystemSettings();
	}

	/// <summary>
	/// The project's Makefile, built in the configuration's own name; the toolchain is the
	/// configuration's.
	/// </summary>
	public VisualGDB.Backend.Subsystems.BuildSubsystemSettingsBase CreateSettings(ProjectConfiguration configuration, BuildTarget3 target, VisualGDB.Interfaces.Plugins.IMakeConfiguration makeConfiguration)
	{
		return new MakeBuildSubsystemSettings
		{
			ToolchainID = configuration.ToolchainID,
			MakeFilePathRelativeToSourceDir = "Makefile",
			MakeConfigurationName = configuration.Configuration.ConfigurationName,
		};
	}

	public string Description => "VisualGDB will build your project with its Makefile, keeping the flags of each configuration in a separate file (e.g. debug.mak) that the VisualGDB Project Properties edit.";

	public override string ToString()
	{
		return "GNU Make";
	}
}

using VisualGDB.Backend.Subsystems.Build.MSBuild;

/// <summary>
/// Plug-in for the MSBuild build subsystem, in which MSBuild builds the project's .vcxproj and the
/// project file keeps the configurations with their toolchain and flags.
/// </summary>
internal class MSBuildBuildSubsystemPlugin : IPathResolver2, IConverterInfo
{
	public const string PluginId = "com.visualgdb.build.msbuild";

	/// <summary>
	/// Accepts only MSBuildSubsystemSettings; any other settings type, or null, throws.
	/// </summary>
	public BuildSubsystemBase Resolve(ProjectContext4 context, ISubsystem subsystem)
	{
		var settings = context.Configuration.Build as MSBuildSubsystemSettings;
		if (settings == null)
			throw new System.Exception("Invalid VisualGDB settings - expected " + typeof(MSBuildSubsystemSettings).Name);
		return new MSBuildBuildSubsystem(settings);
	}

	public string Name => PluginId;

	public System.Type[] SupportedTypes => new System.Type[] { typeof(MSBuildSubsystemSettings) };

	public System.Type ResultType => null;

	public object Convert(object source)
	{
		return new MSBuildSubsystemSettings();
	}

	public override string ToString()
	{
		return "MSBuild";
	}
}

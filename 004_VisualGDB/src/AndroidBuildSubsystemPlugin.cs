using VisualGDB.Backend.Subsystems.Build;

/// <summary>
/// Plug-in for the build subsystem of Android projects built with the NDK and Ant
/// (AndroidBuildSubsystemSettings), found like the other build subsystem plug-ins by
/// ConfigurationLocator.
/// </summary>
internal class AndroidBuildSubsystemPlugin : IPathResolver2, IConverterInfo
{
	public const string PluginId = "com.visualgdb.build.android";

	/// <summary>
	/// Accepts only AndroidBuildSubsystemSettings; any other settings type, or null, throws.
	/// </summary>
	public BuildSubsystemBase Resolve(ProjectContext4 context, ISubsystem subsystem)
	{
		var settings = context.Configuration.Build as AndroidBuildSubsystemSettings;
		if (settings == null)
			throw new System.Exception("Invalid VisualGDB settings - expected " + typeof(AndroidBuildSubsystemSettings).Name);
		return new AndroidNdkBuildSubsystem(settings, subsystem);
	}

	public string Name => PluginId;

	public System.Type[] SupportedTypes => new System.Type[] { typeof(AndroidBuildSubsystemSettings) };

	public System.Type ResultType => null;

	public object Convert(object source)
	{
		return new AndroidBuildSubsystemSettings();
	}

	public override string ToString()
	{
		return "Android (NDK and Ant)";
	}
}

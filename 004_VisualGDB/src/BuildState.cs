using BSPEngine;

/// <summary>
/// The compiler flags that a build subsystem gives the code sense of its configuration by default
/// (BuildSettingsProvider.GetDefaultBuildState), and the files whose change makes them stale.
/// default(BuildState) adds nothing.
/// </summary>
internal struct BuildState
{
	public string CFLAGS;
	public string CXXFLAGS;
	public string[] Dependencies;

	/// <summary>
	/// The C and C++ flags of a flag set, without its include directories and macros (the code
	/// sense takes those from the configuration's IntelliSense settings).
	/// </summary>
	public static BuildState Create(ToolFlags flags, string[] dependencies)
	{
		return new BuildState
		{
			CFLAGS = flags?.EffectiveCFLAGS,
			CXXFLAGS = flags?.EffectiveCXXFLAGS,
			Dependencies = dependencies,
		};
	}
}

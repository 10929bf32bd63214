using System;
using System.Collections.Generic;
using System.IO;
using VisualGDB;
using VisualGDB.ExternalProjectSubsystems.Embedded.WICED;

/// <summary>
/// Stand-in at the boundary of the WICED SDK build plug-in (in no part): the build subsystem of a
/// WICED project (WicedProject finds it among its context's subsystems). It knows the project's
/// build settings and where the application builds in the SDK.
/// </summary>
internal class WicedBuildSubsystem
{
	public readonly WICEDBuildSubsystemSettings Settings;

	public WicedBuildSubsystem(WICEDBuildSubsystemSettings settings)
	{
		Settings = settings ?? new WICEDBuildSubsystemSettings();
	}

	/// <summary>
	/// The configurations of a new WICED project: one for the platform (the project offers a Debug
	/// and a Release build of each).
	/// </summary>
	public static List<VisualGDBConfiguration> CreateConfigurations(string platform)
	{
		return new List<VisualGDBConfiguration> { new VisualGDBConfiguration { Name = "Debug", PlatformName = platform } };
	}

	/// <summary>
	/// The application is the project's directory under the SDK's apps folder (its path with dots,
	/// "snip/scan" giving "snip.scan"), built for the platform of the active configuration.
	/// </summary>
	public WicedEnvironment GetEnvironment(PathSegments context)
	{
		string sdk = Settings.SDKDirectory ?? throw new Exception("The WICED SDK directory is not set for the project");
		string projectDir = context.ProjectDirectory;
		string apps = Path.Combine(sdk, "apps");
		if (!projectDir.StartsWith(apps + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase))
			throw new Exception(projectDir + " is not an application of the WICED SDK in " + sdk);

		string application = projectDir.Substring(apps.Length + 1).Replace(Path.DirectorySeparatorChar, '.').Replace('/', '.');
		string platform = context.IdeInfo?.ExplicitPlatformName;
		string makefile = Path.Combine(projectDir, Path.GetFileName(projectDir) + ".mk");
		return new WicedEnvironment(sdk, makefile, platform == null ? application : application + "-" + platform);
	}
}

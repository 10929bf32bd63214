using System;
using System.Linq;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Debugging;

/// <summary>
/// The plug-in of the embedded debug subsystem ("com.visualgdb.debug.embedded"): makes the
/// EmbeddedDebugSubsystem of a project whose debug settings are EmbeddedDebugSubsystemSettings,
/// with the toolchain that its build settings name; the user's preferences of it are
/// EmbeddedDebugSubsystemPreferences.
/// </summary>
class EmbeddedDebugSubsystemFactory : DebugSettings, IConverterInfo
{
	public DebugSubsystemBase CreateSubsystem(ProjectContext4 context, ISubsystem subsystem, BuildSubsystemBase buildSubsystem)
	{
		if (!(context.Configuration.Debug is EmbeddedDebugSubsystemSettings settings))
			throw new Exception("Invalid VisualGDB settings - expected " + typeof(EmbeddedDebugSubsystemSettings).Name);

		ManagedToolchain toolchain = null;
		var key = buildSubsystem?.ToolchainKey;
		if (!string.IsNullOrEmpty(key?.ID))
			toolchain = AppHost.FrameworkCatalog.Toolchains.AllToolchains.FirstOrDefault(t => t.UniqueID == key.Value.ID && (string.IsNullOrEmpty(key.Value.Version) || t.Key.Version == key.Value.Version));

		return new EmbeddedDebugSubsystem(context, settings, subsystem, buildSubsystem, toolchain);
	}

	public string Name => "com.visualgdb.debug.embedded";
	public Type[] SupportedTypes => new[] { typeof(EmbeddedDebugSubsystemSettings) };
	public Type ResultType => typeof(EmbeddedDebugSubsystemPreferences);

	/// <summary>
	/// Ignores the input and returns default settings.
	/// </summary>
	public object Convert(object possiblyPartialSettings) => new EmbeddedDebugSubsystemSettings();
}

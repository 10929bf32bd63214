using System;

/// <summary>
/// The debug subsystem of a loaded project (remote Linux, embedded, Android, ...), made by its
/// plug-in (DebugSettings) for the project and build subsystems: it starts the project's debug
/// sessions and adds its property pages (INodeProcessor).
/// </summary>
internal interface DebugSubsystemBase : INodeProcessor, IDisposable
{
	/// <summary>
	/// The debug subsystem of one project configuration (ProjectConfiguration.ToolchainSubsystem),
	/// made for its project and build subsystems; settings are the pending debug settings, or null.
	/// </summary>
	TemplateOptions CreateDebugInfoProvider(ProjectConfiguration configuration, ITemplateProvider projectSubsystem, BuildSettingsProvider buildSubsystem, object settings);
}

/// <summary>
/// The debug subsystem of one project configuration (ProjectConfiguration.ToolchainSubsystem), made
/// by the project's DebugSubsystemBase for the configuration's project and build subsystems.
/// </summary>
internal interface TemplateOptions : IBuildSettingsProvider
{
}

/// <summary>
/// How ProjectWizardBase2.SetupMSBuild prepares each MSBuild configuration of a new project: the
/// updater that stores the toolchain (and the remote build host) in the configuration, and the C
/// language standard option (an MSBuild value such as "gnu99"; null keeps the project's default).
/// </summary>
internal class BuildConfigurationOptions
{
	public MSBuildSubsystem.ConfigurationUpdater Updater;
	public string LanguageStandard;
}

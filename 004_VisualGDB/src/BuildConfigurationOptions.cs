/// <summary>
/// How ProjectWizardBase2.SetupMSBuild prepares each MSBuild configuration of a new project: the
/// updater that stores the toolchain (and the remote build host) in the configuration, the kind of
/// output ("" or null: the template's executable; "StaticLibrary"), the C and C++ language
/// standard options (MSBuild values such as "gnu99"; null keeps the project's default), include
/// directories and macros of a sample, and the MSBuild properties of a user template. A value type:
/// the classic embedded wizard starts from default(...) and sets what it has.
/// </summary>
internal struct BuildConfigurationOptions
{
	public MSBuildSubsystem.ConfigurationUpdater Updater;
	public string ConfigurationType;
	public string LanguageStandard;
	public string CPPLanguageStandard;
	public string[] IncludeDirectories;
	public string[] PreprocessorMacros;
	public MSBuildTemplateSettings TemplateSettings;
}

using CppProjectEngine.Reconstructed;
using VisualGDB.Backend.UserProjectTemplate;

/// <summary>
/// The project subsystem of one project configuration (ProjectConfiguration.BuildSubsystem), made by
/// the project's ISubsystem: the compiler specs the project is configured with, and the template
/// that exports the configuration.
/// </summary>
internal interface ITemplateProvider : IBuildSettingsProvider
{
	RawGCCSpecs ReadGccSpecs(ConfigureOptions options);

	UserProjectTemplate CreateProjectTemplate(BuildConfig config, BuildSettingsProvider buildSubsystem, TemplateOptions debugSubsystem);
}

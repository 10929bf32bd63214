using System;

/// <summary>
/// A subsystem of one project configuration as its property pages edit it (the project-level
/// ITemplateProvider, the build-level BuildSettingsProvider): the pages fill the state object that
/// CreateState gives, and ApplyState writes it to the project's settings and files.
/// </summary>
internal interface IBuildSettingsProvider : IDisposable
{
	object CreateState();

	void ApplyState(BuildManager manager, object state);
}

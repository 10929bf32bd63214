using System;
using VisualGDB.Backend.Subsystems.Debugging;

/// <summary>
/// The debug subsystem of an Android project (made by AndroidDebugSubsystemFactory for the
/// project's Android debug settings): it adds the Android debug settings page after the pages that
/// every GDB-based subsystem shares. The APK launch itself is AndroidLaunchSession's.
/// </summary>
class AndroidDebugSubsystem : DebugSubsystemBase, INodeProcessor, IDisposable
{
	public AndroidDebugSubsystem(ProjectContext4 context, AndroidDebugSubsystemSettings settings, ISubsystem projectSubsystem, BuildSubsystemBase buildSubsystem)
	{
	}

	public void Process(PropertyPageList pages)
	{
		PropertyPageGuard.AddDebugPages(pages);
		pages.Add(new AndroidDebugPropertyPage.PropertyPageFactory());
	}

	public TemplateOptions CreateDebugInfoProvider(ProjectConfiguration configuration, ITemplateProvider templateProvider, BuildSettingsProvider buildSettings, object controlData)
	{
		return null;
	}

	public void Dispose()
	{
	}
}

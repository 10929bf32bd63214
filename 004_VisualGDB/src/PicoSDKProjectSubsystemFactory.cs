using System;
using VisualGDB.Integration.RaspberryPi.Subsystems;

/// <summary>
/// The Pico SDK kind of project subsystem (the XML type of PicoSDKProjectSubsystemSettings):
/// makes PicoSDKSubsystem for a project whose settings are PicoSDKProjectSubsystemSettings, and
/// checks on load that the SDK the project references is present (PicoSdkProjectCheck).
/// </summary>
class PicoSDKProjectSubsystemFactory : IProjectSubsystem, IConverterInfo, ISettingsResolver
{
	public string Name => "com.visualgdb.project.external.raspberry_pi.pico";

	public Type[] SupportedTypes => new Type[] { typeof(PicoSDKProjectSubsystemSettings) };

	public Type ResultType => null;

	public object Convert(object value)
	{
		return new PicoSDKProjectSubsystemSettings();
	}

	public ISubsystem CreateSubsystem(ProjectContext4 context, ContextFlags flags)
	{
		return new PicoSDKSubsystem(context, flags);
	}

	public IResolver2[] ResolveSettings(VisualGDB.VisualGDBProjectSettings2 settings)
	{
		return new IResolver2[] { new PicoSdkProjectCheck() };
	}
}

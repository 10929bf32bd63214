using System;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

/// <summary>
/// Plug-in for the project subsystem of Arduino projects (ArduinoProjectSubsystemSettings): makes
/// the ArduinoProjectSubsystem that the project context gives as its project subsystem, and
/// checks on load that the board packages and libraries the sketch uses are present
/// (ArduinoPackageRepairCheck).
/// </summary>
internal class ArduinoProjectSubsystemPlugin : IProjectSubsystem, IConverterInfo, ISettingsResolver
{
	public string Name => ArduinoProjectSubsystem.BSPID;

	public Type[] SupportedTypes => new[] { typeof(ArduinoProjectSubsystemSettings) };

	public Type ResultType => null;

	public object Convert(object source) => new ArduinoProjectSubsystemSettings();

	public ISubsystem CreateSubsystem(ProjectContext4 context, ContextFlags flags)
	{
		if (!(context.Configuration.Project is ArduinoProjectSubsystemSettings))
			throw new Exception("Invalid VisualGDB settings - expected " + typeof(ArduinoProjectSubsystemSettings).Name);
		return new ArduinoProjectSubsystem(context);
	}

	public IResolver2[] ResolveSettings(VisualGDB.VisualGDBProjectSettings2 settings)
	{
		return new IResolver2[] { new ArduinoPackageRepairCheck() };
	}
}

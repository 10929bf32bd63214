/*
 * Builds the Windows project subsystem and reports its converter details. CreateSubsystem throws
 * unless the project configuration is WindowsProjectSubsystemSettings, then wraps that
 * configuration with the backend in a WindowsProject.
 */
using System;
using VisualGDB.Backend.Subsystems.Project;

class WindowsSubsystemFactory : IProjectSubsystem, IConverterInfo
{
	public ISubsystem CreateSubsystem(ProjectContext4 backend, ContextFlags context)
	{
		var wsettings = (object)backend.Configuration.Project as WindowsProjectSubsystemSettings;
		if(wsettings == null)
			throw new Exception("Invalid VisualGDB settings - expected " + typeof(WindowsProjectSubsystemSettings).Name);
		return new WindowsProject(backend, wsettings);
	}

	public string Name => "com.visualgdb.project.windows";
	public Type[] SupportedTypes => new[] { typeof(WindowsProjectSubsystemSettings) };
	public Type ResultType => null;
	/// <summary>
	/// Any input yields fresh default settings; upgrades are never supported.
	/// </summary>
	public object Convert(object original)
	{
		return new WindowsProjectSubsystemSettings();
	}

	public bool SupportsUpgrade(object projectSettings)
	{
		return false;
	}
}

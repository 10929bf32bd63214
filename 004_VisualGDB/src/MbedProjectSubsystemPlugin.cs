using System;
using System.IO;
using VisualGDB;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

/// <summary>
/// Plug-in for the project subsystem of mbed projects (MbedProjectSubsystemSettings): makes the
/// MbedEmbeddedProject that the project context gives as its project subsystem, and the project's
/// load check (MbedPackageCheck: Python with the mbed scripts).
/// </summary>
internal class MbedProjectSubsystemPlugin : IProjectSubsystem, IConverterInfo, ISettingsResolver
{
	public string Name => MbedEmbeddedProject.BSPID;

	public Type[] SupportedTypes => new[] { typeof(MbedProjectSubsystemSettings) };

	public Type ResultType => null;

	public object Convert(object source) => new MbedProjectSubsystemSettings();

	public ISubsystem CreateSubsystem(ProjectContext4 context, ContextFlags flags)
	{
		if (!(context.Configuration.Project is MbedProjectSubsystemSettings))
			throw new Exception("Invalid VisualGDB settings - expected " + typeof(MbedProjectSubsystemSettings).Name);
		return new MbedEmbeddedProject(context);
	}

	public IResolver2[] ResolveSettings(VisualGDBProjectSettings2 settings)
	{
		string projectDirectory = settings.SavedFileName == null ? null : Path.GetDirectoryName(Path.GetFullPath(settings.SavedFileName));
		return new IResolver2[] { new MbedPackageCheck(new MbedPythonClient(settings.Build, projectDirectory)) };
	}
}

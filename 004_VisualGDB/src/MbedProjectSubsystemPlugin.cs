using System;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

/// <summary>
/// Plug-in for the project subsystem of mbed projects (MbedProjectSubsystemSettings): makes the
/// MbedEmbeddedProject that the project context gives as its project subsystem.
/// </summary>
internal class MbedProjectSubsystemPlugin : IProjectSubsystem, IConverterInfo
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
}

/*
 * Wraps WindowsProject for portable project settings, adding no behaviour of its own.
 */
using VisualGDB.Backend.Subsystems.Project;

class PortableProjectSubsystem : WindowsProject
{
	public PortableProjectSubsystem(ProjectContext4 context, PortableProjectSubsystemSettings settings) : base(context, settings)
	{
	}
}

/// <summary>
/// A kind of debug subsystem ("com.visualgdb.debug.remote" and the like): converts and recognizes
/// its settings (IConverterInfo) and makes the debug subsystem of a loaded project whose debug
/// settings are of its type, for the project and build subsystems made before it.
/// </summary>
internal interface DebugSettings : IConverterInfo
{
	/// <summary>
	/// Throws when the project's debug settings are not of the kind's type.
	/// </summary>
	DebugSubsystemBase CreateSubsystem(ProjectContext4 context, ISubsystem subsystem, BuildSubsystemBase buildSubsystem);
}

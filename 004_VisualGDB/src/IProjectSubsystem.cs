/// <summary>
/// A kind of project subsystem ("com.visualgdb.project.linux" and the like): converts and
/// recognizes its settings (IConverterInfo) and makes the subsystem of a loaded project whose
/// settings are of its type.
/// </summary>
internal interface IProjectSubsystem : IConverterInfo
{
	/// <summary>
	/// Throws when the project's settings are not of the kind's type.
	/// </summary>
	ISubsystem CreateSubsystem(ProjectContext4 context, ContextFlags flags);
}

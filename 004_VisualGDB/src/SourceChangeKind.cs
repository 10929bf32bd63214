/// <summary>
/// Why a target's source list is about to change (IProjectWriter.AddSource): Manual is a change
/// the user asked for from the project tree; Default is one that follows from another edit (files
/// moved between targets).
/// </summary>
public enum SourceChangeKind
{
	Manual,
	Default,
}

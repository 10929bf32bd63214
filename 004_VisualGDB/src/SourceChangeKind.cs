/// <summary>
/// Why a target's source list is about to change (IProjectWriter.AddSource): Manual is a change
/// the user asked for from the project tree.
/// </summary>
public enum SourceChangeKind
{
	Manual,
}

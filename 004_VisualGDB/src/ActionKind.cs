/// <summary>
/// What a jump to a source location is for: opening the code, or one of the go-to commands
/// (go to the definition, or to any declaration).
/// </summary>
public enum ActionKind
{
	None,
	Code,
	GoTo,
	Definition,
	Declaration,
}

/// <summary>
/// What a statement rule is called with: the values written after its label in the definition,
/// and the argument that the caller adds.
/// </summary>
public struct CommandArguments
{
	public string[] Values;
	public string Argument;
}

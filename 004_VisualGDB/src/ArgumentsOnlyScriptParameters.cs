/// <summary>
/// Scripts that are already on the target in a directory of their own: the session passes only
/// their arguments and copies nothing.
/// </summary>
internal class ArgumentsOnlyScriptParameters : IScriptParameters
{
	public readonly string ScriptDirectory;

	public ArgumentsOnlyScriptParameters(string scriptDirectory)
	{
		ScriptDirectory = scriptDirectory;
	}
}

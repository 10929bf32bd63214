/// <summary>
/// A CMake statement to be inserted into a file: the command name and its argument values.
/// </summary>
public struct BuildRequest
{
	public string Name;
	public string[] Arguments;

	public BuildRequest(string name, params string[] arguments)
	{
		Name = name;
		Arguments = arguments;
	}
}

/// <summary>
/// A CMake statement to be inserted into a file: the command name and its argument values.
/// </summary>
public struct BuildRequest
{
	public string Name;
	public string[] Arguments;

	/// <summary>
	/// The statement is written over several lines: the first keyword and its value after the
	/// command name, each further keyword with its value on an indented line of its own, as the
	/// embedded target templates lay out add_bsp_based_executable.
	/// </summary>
	public bool MultiLine;

	public BuildRequest(string name, params string[] arguments)
	{
		Name = name;
		Arguments = arguments;
		MultiLine = false;
	}
}

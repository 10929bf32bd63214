using System.Linq;

/// <summary>
/// Expands the build variables ($(...)) in the index locations of the Arduino settings with the
/// project's build environment; with no environment the locations stay as they are.
/// </summary>
internal class UrlExpander
{
	readonly BuildEnvironment _Environment;

	public UrlExpander(BuildEnvironment environment)
	{
		_Environment = environment;
	}

	public string[] Expand(string[] urls)
	{
		return urls?.Select(u => _Environment == null || u == null ? u : _Environment.ExpandVariables(u)).ToArray();
	}
}

using System.Collections.Generic;

/// <summary>
/// What the code-model query of an mbed program found: the code model of its build (the program
/// being the primary target, with its inputs and link arguments), the folder of the program's
/// sources when it is outside the project directory (null otherwise), the folders (relative to
/// the project directory) that the query's build wrote to and that the real build writes to, and
/// the preprocessor macros of the program's sources by name (mbed's configuration macros).
/// </summary>
internal class ExternalDirectoryResult : ProjectAnalysisResult
{
	public string Directory;

	public string RelativeDumpDirectory;

	public string RelativeBuildDirectory;

	public Dictionary<string, string> Macros = new Dictionary<string, string>();
}

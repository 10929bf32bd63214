/// <summary>
/// A part of a build log that one tool or one compiled file produced (a lint run, an mbed compile
/// step), as recognized by an IScopeRecognizer.
/// </summary>
public interface IBuildLogSource
{
	LinkerCommand Scope { get; }

	ScopeParseResult ProcessLine(string line, out ZalmeZa.Commands.CommandLineAction action);
}

using System.Collections.Generic;

/// <summary>
/// What a target resolver needs from the project that holds it: the text of a rule file, a
/// place to note the rule sources its results rest on (so a change to them refreshes the
/// project's pages), and a place to report the errors found in the rules.
/// </summary>
public interface IResolverContext
{
	string ReadText(string path);
	void AddDependency(IEnumerable<InputSource> sources);
	void AddSettings(IEnumerable<ParserSetting> errors);
}

using System.Collections.Generic;

/// <summary>
/// What a build message reader keeps between messages of the same log: the include chain and the
/// enclosing-scope lines that came before a diagnostic and belong to it. Readers may derive their
/// own state from it.
/// </summary>
public class ParseState
{
	public List<LogSource> collectLocators;
	public List<BuildNote> CustomLocatorStackProvider;
}

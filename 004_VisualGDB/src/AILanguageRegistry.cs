using System.Collections.Generic;

/// <summary>
/// The languages that the AI assistant's snippets can be limited to, as the language services
/// register them.
/// </summary>
public class AILanguageRegistry
{
	readonly List<LanguageFilter> _languages = new List<LanguageFilter>();

	public void Register(string languageID, string displayName)
	{
		_languages.Add(new LanguageFilter(languageID, displayName));
	}

	public LanguageFilter[] GetSupportedLanguages() => _languages.ToArray();
}

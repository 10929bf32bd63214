using ZalmeZa.ExtensibilityLinkage.Editors;

/// <summary>
/// Watches the descriptions that a CompletionSearcher builds for the entries of its list and may
/// replace them (e.g. to add what the language service knows beyond the entry itself).
/// </summary>
public abstract class CompletionListOptions
{
	public abstract void RemapSuggestion(ref CompletionDescription description, ILimitBase block, TextChangeReason reason);
}

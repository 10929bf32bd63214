using ZalmeZa.ExtensibilityLinkage.Editors;

/// <summary>
/// An entry of a completion list (code snippets, suggestions).
/// </summary>
public interface ILimitBase
{
	/// <summary>
	/// The text shown in the list and matched against what is typed.
	/// </summary>
	string Text { get; }

	CompletionItemFlags Flags { get; }

	/// <summary>
	/// The description shown beside the entry when it is selected; null when there is none.
	/// </summary>
	CompletionDescription BuildDescription(CompletionContext context);
}

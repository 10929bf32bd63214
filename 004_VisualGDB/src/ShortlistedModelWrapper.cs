using System.Collections.Generic;
using System.Linq;
using ObroVex.Engine;

/// <summary>
/// One of the configured language models as the regex editor's AI controls offer it
/// (RegexEditorViewModel.AIEditor.Models): the stored model that a run uses, shown by its display
/// name. The stored entry's key stays the same when the list is rebuilt, so the selection is kept.
/// </summary>
public class ShortlistedModelWrapper
{
	public readonly IValueStore<LanguageModelSetup> LanguageModel;

	public ShortlistedModelWrapper(IValueStore<LanguageModelSetup> languageModel)
	{
		LanguageModel = languageModel;
	}

	public string DisplayName => LanguageModel.Current?.DisplayName ?? LanguageModel.Label;

	public override string ToString() => DisplayName;

	public static ShortlistedModelWrapper[] CreateFromConfiguration(IEnumerable<IValueStore<LanguageModelSetup>> models)
	{
		return models.Where(m => m.Current != null).Select(m => new ShortlistedModelWrapper(m)).ToArray();
	}
}

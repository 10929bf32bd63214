using ObroVex.GUI.Models.Augmentations;

/// <summary>
/// What the quick-edit templates editing page edits on the selected template.
/// </summary>
public interface IEditableEditTemplateNode
{
	EditableSnippetScope CurrentScope { get; set; }
	LanguageFilter[] LanguageFilters { get; }
	LanguageFilter SelectedLanguageFilter { get; set; }
	EntityFilter EntityTypeFilter { get; }
	string InitialPrompt { get; set; }
}

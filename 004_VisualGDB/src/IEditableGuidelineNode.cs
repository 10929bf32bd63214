using ObroVex.GUI.Models.Augmentations;

/// <summary>
/// What the guidelines editing page edits on the selected guideline.
/// </summary>
public interface IEditableGuidelineNode
{
	EditableSnippetScope CurrentScope { get; set; }
	LanguageFilter[] LanguageFilters { get; }
	LanguageFilter SelectedLanguageFilter { get; set; }
	string PrimaryText { get; set; }
	string Details { get; set; }
}

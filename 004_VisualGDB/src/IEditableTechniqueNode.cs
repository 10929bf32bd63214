using ObroVex.GUI.Models.Augmentations;

/// <summary>
/// What the techniques editing page edits on the selected technique.
/// </summary>
public interface IEditableTechniqueNode
{
	EditableSnippetScope CurrentScope { get; set; }
	LanguageFilter[] LanguageFilters { get; }
	LanguageFilter SelectedLanguageFilter { get; set; }
	string TagName { get; set; }
	string TechniqueText { get; set; }
}

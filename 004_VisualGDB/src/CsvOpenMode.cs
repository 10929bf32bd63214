/// <summary>
/// How the IDE opens a document that the program asks it to show.
/// </summary>
public enum CsvOpenMode
{
	/// <summary>
	/// In the editor that the IDE associates with the file.
	/// </summary>
	Default,

	/// <summary>
	/// The document's lines, to be changed (SettingsFileFilter.Open).
	/// </summary>
	Edit,

	/// <summary>
	/// The document's lines, only to be read.
	/// </summary>
	ReadOnly,

	/// <summary>
	/// Shown in the IDE's editor for the user to edit.
	/// </summary>
	OpenInEditor,
}

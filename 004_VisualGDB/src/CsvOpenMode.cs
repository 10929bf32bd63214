/// <summary>
/// How the IDE opens a document that the program asks it to show.
/// </summary>
public enum CsvOpenMode
{
	/// <summary>
	/// In the editor that the IDE associates with the file.
	/// </summary>
	Default,
}

/// <summary>
/// The settings a log document writes back through its ISettingWriter.
/// </summary>
public enum LogSettings
{
	/// <summary>
	/// The text of the last search run in the document.
	/// </summary>
	LastSearch
}

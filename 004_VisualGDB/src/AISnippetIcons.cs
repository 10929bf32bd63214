/// <summary>
/// The icons of the AI snippet trees (folders, guidelines and techniques).
/// </summary>
[MeldeTia.Settings.IconEnum("AI/Snippets", 16)]
public enum AISnippetIcons
{
	None,
	Folder,
	Guideline,
	Technique,
}

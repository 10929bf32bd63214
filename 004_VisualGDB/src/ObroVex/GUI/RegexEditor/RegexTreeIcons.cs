namespace ObroVex.GUI.RegexEditor
{
	/// <summary>
	/// The icons of the regex editor's tree (rule groups, fixed rule sets and single rules).
	/// </summary>
	[MeldeTia.Settings.IconEnum("AI/Regex", 16)]
	public enum RegexTreeIcons
	{
		None,
		Folder,
		FixedSet,
		Regex,
	}
}

namespace MeldeTia.Controls
{
	/// <summary>
	/// An item of an editable tree that the user renames, checks and removes in place (the rule
	/// groups, fixed sets and rules of the regex editor's tree).
	/// </summary>
	public interface IEditableItem
	{
	}
}

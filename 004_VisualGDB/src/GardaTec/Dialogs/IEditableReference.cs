namespace GardaTec.Dialogs
{
	/// <summary>
	/// One entry of ManageReferencesDialog: a reference the user ticks or unticks. Only an
	/// editable entry can be changed.
	/// </summary>
	public interface IEditableReference
	{
		string Name { get; }
		bool IsSelected { get; set; }
		bool IsEditable { get; }
	}
}

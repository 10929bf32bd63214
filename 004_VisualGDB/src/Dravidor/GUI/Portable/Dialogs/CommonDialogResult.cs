namespace Dravidor.GUI.Portable.Dialogs
{
	/// <summary>
	/// The button that closed a message box or dialog. None means the dialog gave no answer.
	/// </summary>
	public enum CommonDialogResult
	{
		None,
		OK,
		Cancel,
		Abort,
		Retry,
		Ignore,
		Yes,
		No,
	}
}

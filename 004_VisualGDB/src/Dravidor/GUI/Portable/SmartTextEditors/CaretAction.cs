namespace Dravidor.GUI.Portable.SmartTextEditors
{
	/// <summary>
	/// Where the caret goes when an edit box takes focus.
	/// </summary>
	public enum CaretAction
	{
		None,
		GoToEnd,
		SelectAll,
	}
}

namespace Dravidor.GUI.WPF.Filters
{
	/// <summary>
	/// What an ExtendedTextBox lets in: any text, or folder paths (typed, pasted or dropped).
	/// </summary>
	public enum AcceptedTextFormat
	{
		Text,
		Folders
	}
}

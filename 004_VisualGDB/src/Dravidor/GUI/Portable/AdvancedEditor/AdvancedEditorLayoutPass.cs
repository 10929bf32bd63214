namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// The stages of laying out one line, in order: element sources run either together with the
	/// inline elements or after the inline elements have been positioned.
	/// </summary>
	public enum AdvancedEditorLayoutPass
	{
		InlineElements,
		PositionedInlineElements,
		AfterInlineElements,
	}
}

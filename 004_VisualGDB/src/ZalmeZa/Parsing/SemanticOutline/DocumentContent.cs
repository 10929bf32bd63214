namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// The text of a document that an outline is computed from (the open editor's buffer, the
	/// project's copy or the file on disk), with the language it is written in when that is known.
	/// </summary>
	public class DocumentContent
	{
		public readonly string Text;

		/// <summary>
		/// The language ID the outline parser is asked for; null when the content does not say.
		/// </summary>
		public string Language;

		public DocumentContent(string text, string language = null)
		{
			Text = text;
			Language = language;
		}
	}
}

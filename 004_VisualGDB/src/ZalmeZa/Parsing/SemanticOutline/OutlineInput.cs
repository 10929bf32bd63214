namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// One request to an outline parser: the language, the edit generation of the text the outline
	/// must match (-1: whatever the context holds now) and the context.
	/// </summary>
	public class OutlineInput
	{
		public readonly string LanguageId;
		public readonly int Generation;
		public readonly OutlineContext Context;

		public OutlineInput(string languageId, int generation, OutlineContext context)
		{
			LanguageId = languageId;
			Generation = generation;
			Context = context;
		}
	}
}

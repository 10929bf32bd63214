namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// The text of the document whose outline nodes are quoted, one string per line.
	/// </summary>
	public class QuoteContext
	{
		public readonly string[] Lines;

		public QuoteContext(string[] lines)
		{
			Lines = lines;
		}
	}
}

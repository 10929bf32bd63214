namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// The code-sense engine's outline parser (the language service's InnerService hands it out):
	/// computes the semantic outline of a document for the AI host.
	/// </summary>
	public abstract class SemanticOutlineParser : ISemanticOutlineParser
	{
		public abstract IReconstructedSemanticOutline ComputeSemanticOutline(OutlineInput input, ErrorReportingContext errorContext);
	}
}

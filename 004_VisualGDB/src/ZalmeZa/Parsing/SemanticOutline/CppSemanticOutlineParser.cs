namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// Stand-in at the code-sense engine's boundary: the C/C++ outline parser that the language
	/// service hands the AI host (PathUtilities2.OutlineParser). The engine's outline of a source
	/// file (its functions, types and their ranges) is in no part, so the outline this parser gives
	/// has no nodes: the AI host then quotes whole files instead of single scopes.
	/// </summary>
	public class CppSemanticOutlineParser : SemanticOutlineParser
	{
		public override IReconstructedSemanticOutline ComputeSemanticOutline(OutlineInput input, ErrorReportingContext errorContext)
		{
			return new DocumentWrapper(new ISemanticOutlineNode[0], this, input?.LanguageId, null, input?.Generation ?? 0);
		}
	}
}

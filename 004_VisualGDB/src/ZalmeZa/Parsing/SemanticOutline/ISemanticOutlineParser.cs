namespace ZalmeZa.Parsing.SemanticOutline
{
	/// <summary>
	/// The parser that builds semantic outlines for one language; an outline names the parser
	/// that made it.
	/// </summary>
	public interface ISemanticOutlineParser
	{
		IReconstructedSemanticOutline ComputeSemanticOutline(OutlineInput input, ErrorReportingContext errorContext);
	}
}

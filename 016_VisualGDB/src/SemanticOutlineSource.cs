/*
 * Supplies the semantic outline for one document, returning the outline passed to the constructor
 * if there is one and otherwise computing it once with the parser.
 */
using ZalmeZa.Parsing.SemanticOutline;

class SemanticOutlineSource : SemanticOutlineProviderBase
{
	readonly OutlineContext _Context;
	readonly SemanticOutlineParser _Parser;
	DocumentContent _Content;
	ProjectCodeSense _Project;
	WrappedSemanticOutline _Outline;

	public OutlineContext Context => _Context;

	public ISemanticOutlineParser Parser => _Parser;

	public SemanticOutlineSource(OutlineContext context, SemanticOutlineParser parser, DocumentContent content, ProjectCodeSense project, WrappedSemanticOutline outline)
	{
		_Context = context;
		_Parser = parser;
		_Content = content;
		_Project = project;
		_Outline = outline;
	}

	public WrappedSemanticOutline GetOutline(ErrorReportingContext errorContext)
	{
		// The computed outline is cached in _Outline, so only the first call that computes it
		// reports to its errorContext; later calls ignore theirs.
		return _Outline ?? (_Outline = WrappedSemanticOutline.Wrap(Parser.ComputeSemanticOutline(CreateInput(), errorContext)));
	}

	OutlineInput CreateInput()
	{
		return new OutlineInput(LanguageId, -1, Context);
	}

	public string LanguageId => _Content.Language;
}

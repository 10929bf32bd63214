using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Where an expression of a file is to be evaluated (ParseRequestHandler.Analyze, handed back as
/// EditorContracts.IEditorHost.State): the parsed document, the scope of the declaration that the
/// expression names (its entity id and its range), the directories of the project's sources, the
/// expression's text and the context it stands in (null: none).
/// </summary>
public class ExpressionEvaluationContext : IEditorHostState
{
	public readonly ParsedDocument Document;
	public readonly uint ScopeId;
	public readonly SourceRange ScopeRange;
	public readonly string[] SourceDirectories;
	public readonly string Expression;
	public readonly ExpressionEvaluationContext Parent;

	public ExpressionEvaluationContext(ParsedDocument document, uint scopeId, SourceRange scopeRange, string[] sourceDirectories, string expression, ExpressionEvaluationContext parent)
	{
		Document = document;
		ScopeId = scopeId;
		ScopeRange = scopeRange;
		SourceDirectories = sourceDirectories;
		Expression = expression;
		Parent = parent;
	}

	public override string ToString()
	{
		return Expression;
	}
}

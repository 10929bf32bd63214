using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;

/// <summary>
/// The error set of the last build that the AI host offers to fix (CppBuildErrorTracker.GetBuildErrors):
/// one outline node named after the build, with the build's errors as its actionable references.
/// </summary>
public class BuildErrorsAction : IOutlineNode
{
	readonly string text;
	readonly ActionableReference[] references;

	public BuildErrorsAction(string text, ActionableReference[] references)
	{
		this.text = text;
		this.references = references;
	}

	public string Text => text;
	public override string ToString() => Text;
	public ActionableReference[] ActionableReferences => references;
	public bool IsSelectable => false;

	/// <summary>
	/// The error as the AI engine reads it: the file, the place (0-based, as the log gives it) and the text.
	/// </summary>
	public static ActionableReference FromBuildMessage(BuildMessage message)
	{
		return new ActionableReference
		{
			FilePath = message.Location.bValid ? message.Location.Document.FullPath : null,
			Range = message.Location.bValid ? SourceRange.MakeEmpty(message.Location.Position) : SourceRange.Invalid,
			Message = message.Message
		};
	}
}

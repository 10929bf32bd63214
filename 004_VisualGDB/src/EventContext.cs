using ZalmeZa.Parsing.SemanticOutline.Patcher;

/// <summary>
/// What the handlers of an AI reply write their results into: the text edits that the reply's
/// snippets make to the files. The edit session collects them in a SemanticPatchSet.
/// </summary>
public interface EventContext
{
	void AddEdit(CoarseTextEdit edit);
}

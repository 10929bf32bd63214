using ObroVex.Session;

/// <summary>
/// What a prompt editor hands the references of its prompt to once they are resolved (the
/// session's workspace, which quotes their scopes).
/// </summary>
public interface ResultSink
{
	void ApplyPromptReferences(PromptBasedReference[] references);
}

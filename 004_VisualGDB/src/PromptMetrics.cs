/// <summary>
/// How large the prompt of an AI request has grown (Workspace2.SetPromptState): the size text
/// that the primary scope's annotation and the session view show, such as "12 KB".
/// </summary>
public struct PromptMetrics
{
	public string TotalSizeText;
}

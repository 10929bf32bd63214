/// <summary>
/// How a build log line is shown. Normal and Default are names for the plain style (None).
/// </summary>
public enum BrushKind2
{
	None,
	Normal = None,
	Default = None,
	Error,
	Warning,
	Note,
	Dimmed,
	Highlight,
	Success,
	ProgressStatus,
}

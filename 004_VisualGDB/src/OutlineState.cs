/// <summary>
/// Where the outline view stands with the outline of its document.
/// </summary>
public enum OutlineState
{
	None,
	Loading,
	Loaded,
	Failed,
}

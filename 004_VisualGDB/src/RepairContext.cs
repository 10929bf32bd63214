/// <summary>
/// What the host of the project-load checks passes to a repair: the project, and the results the
/// repair reports (combined over all of its SetResult calls).
/// </summary>
internal class RepairContext : IDataContextBase
{
	public PathSegments Project { get; set; }

	public PromptResult Result { get; private set; }

	public void SetResult(PromptResult result)
	{
		Result |= result;
	}
}

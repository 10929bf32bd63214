/// <summary>
/// What the IDE's project node asks of a node of a project model's tree (AnalysisResult).
/// </summary>
internal static class AnalysisResultExtensions
{
	/// <summary>
	/// Called before the IDE asks source control for the node's glyph (part 014's tree asked its
	/// node the same). The nodes of the project models keep no state apart from what they show,
	/// and they raise each change of that themselves (BindableBase), so there is nothing to bring
	/// up to date here.
	/// </summary>
	public static void UpdateState(this AnalysisResult node)
	{
	}
}

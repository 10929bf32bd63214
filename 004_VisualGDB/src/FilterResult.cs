/// <summary>
/// Result of a filter for one node: Phase is the decision (Start shows the node and its subtree,
/// Connect hides them, Deploy shows only the node, Finish shows the node and lets the children
/// decide, anything else depends on the children, see NodeFlags.ResolveResult), Layers tells why.
/// </summary>
public struct FilterResult
{
	public ProgressPhase Phase;
	public MatchReason Layers;

	public FilterResult(ProgressPhase phase, MatchReason layers)
	{
		Phase = phase;
		Layers = layers;
	}

	public static FilterResult Create(ProgressPhase phase) => new FilterResult(phase, MatchReason.NotMatched);
}

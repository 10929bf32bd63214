namespace GardaTec.Graphs
{
	/// <summary>
	/// The buttons in the legend's header that the presenter passes on to its owner.
	/// </summary>
	public enum GraphLegendButtonType
	{
		AddGraph,
	}
}

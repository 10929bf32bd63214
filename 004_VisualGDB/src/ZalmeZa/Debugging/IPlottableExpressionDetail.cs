namespace ZalmeZa.Debugging
{
	/// <summary>
	/// The value of an expression plotted as a graph (the elements of an array, or a value
	/// sampled over time) for the graph viewer.
	/// </summary>
	public interface IPlottableExpressionDetail : ExpressionDetail
	{
		/// <summary>
		/// Null when the value cannot be plotted; the caller disposes the binding when it no
		/// longer shows the graph.
		/// </summary>
		IGraphBinding CreateGraphDocument();
	}
}

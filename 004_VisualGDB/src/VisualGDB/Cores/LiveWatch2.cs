namespace VisualGDB.Cores
{
	/// <summary>
	/// The hover record of one plotted graph: the graph, the sample nearest to the cursor (at
	/// X) and whether the graph is drawn highlighted. GraphView.FindNearestGraph fills it.
	/// </summary>
	public class LiveWatch2
	{
		public readonly GraphView.GraphHandle Graph;
		public SamplePoint Sample;
		public double X;
		public WatchStatus Status;

		public LiveWatch2(GraphView.GraphHandle graph)
		{
			Graph = graph;
		}
	}
}

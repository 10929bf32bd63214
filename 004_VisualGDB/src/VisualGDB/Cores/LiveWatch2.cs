namespace VisualGDB.Cores
{
	/// <summary>
	/// The hover record of one plotted graph: the graph (m), the sample nearest to the cursor (c,
	/// at X d) and whether the graph is drawn highlighted (j). GraphView.o1 fills it.
	/// </summary>
	public class LiveWatch2
	{
		public readonly GraphView.GraphHandle m;
		public SamplePoint c;
		public double d;
		public WatchStatus j;

		public LiveWatch2(GraphView.GraphHandle graph)
		{
			m = graph;
		}
	}
}

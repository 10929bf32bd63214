using ZalmeZa.FileFormats.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// One row of a data view: an event and, for each index column, the value recorded in it.
	/// </summary>
	public class IndexedTraceDataRow
	{
		public class Cell
		{
			public TracedData Data;
			public ITracedDataValueView View;
			public string FormattedValue;
		}

		public readonly ITraceEvent Event;
		public readonly Cell[] Cells;

		public IndexedTraceDataRow(ITraceEvent evt, int columnCount)
		{
			Event = evt;
			Cells = new Cell[columnCount];
			for (int i = 0; i < columnCount; i++)
				Cells[i] = new Cell();
		}
	}
}

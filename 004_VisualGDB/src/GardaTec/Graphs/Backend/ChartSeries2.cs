using System.Collections.Generic;

namespace GardaTec.Graphs.Backend
{
	/// <summary>
	/// A named series whose points are set as a whole (the elements of an array against their
	/// index); its points keep no samples.
	/// </summary>
	public class ChartSeries2 : ChartSeries, NamedSeries
	{
		readonly List<DataPoint> _Points = new List<DataPoint>();
		readonly Dictionary<int, int> _LineSpans = new Dictionary<int, int>();

		public ChartSeries2(string name)
		{
			Name = name;
		}

		public string Name { get; }

		public int Length
		{
			get
			{
				lock (_Points)
					return _Points.Count;
			}
		}

		public double GetX(int index)
		{
			lock (_Points)
				return _Points[index].X;
		}

		public double GetY(int index)
		{
			lock (_Points)
				return _Points[index].Y;
		}

		public ScalarSample GetSourceValueText(int index) => null;

		/// <summary>
		/// Sets the X span of a line: its points run from X 0 to lastX, also where the points at
		/// the end are missing (an array whose last elements could not be read).
		/// </summary>
		public void SetPointsPerLine(int line, int lastX)
		{
			lock (_Points)
				_LineSpans[line] = lastX;
		}

		/// <summary>
		/// The X range of a line as set by SetPointsPerLine; (NaN, NaN) when it was never set.
		/// </summary>
		public ValueRange GetLineRange(int line)
		{
			lock (_Points)
				return _LineSpans.TryGetValue(line, out int lastX) ? new ValueRange(0, lastX) : new ValueRange(double.NaN, double.NaN);
		}

		public void Clear()
		{
			lock (_Points)
				_Points.Clear();
		}

		public void AddPoints(IEnumerable<DataPoint> points)
		{
			lock (_Points)
				_Points.AddRange(points);
		}
	}
}

using System.Collections.ObjectModel;
using System.Windows.Media;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
	/// <summary>
	/// The ranges a view highlights in color; the overlay redraws when the collection changes.
	/// </summary>
	public class SpanHighlightingController
	{
		public ObservableCollection<HighlightedSpan> Spans { get; } = new ObservableCollection<HighlightedSpan>();

		/// <summary>
		/// Brush fills the range and Pen draws its boundaries; either may be null.
		/// </summary>
		public class HighlightedSpan
		{
			public readonly RealTimeSpan Span;
			public readonly Brush Brush;
			public readonly Pen Pen;

			public HighlightedSpan(RealTimeSpan span, Brush brush, Pen pen)
			{
				Span = span;
				Brush = brush;
				Pen = pen;
			}
		}
	}
}

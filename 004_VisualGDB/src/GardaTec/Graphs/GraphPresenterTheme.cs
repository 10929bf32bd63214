using System.Windows.Media;

namespace GardaTec.Graphs
{
	/// <summary>
	/// Graph colours and spacing, registered as the "Graph" service. The nullable spacings fall
	/// back to the defaults written in GraphPaddings.
	/// </summary>
	[Service("Graph")]
	public class GraphPresenterTheme
	{
		public Brush Background = Brushes.White;
		public Brush Foreground = Brushes.Black;
		public Brush GridLine = Brushes.LightGray;
		public Brush HoverGuideLine = Brushes.Gray;
		public Brush SelectionFill = new SolidColorBrush(Color.FromArgb(64, 0x33, 0x99, 0xFF));

		public Brush LegendBackground = Brushes.White;
		public Brush LegendHeader = Brushes.LightGray;
		public Brush LegendBorder = Brushes.Gray;

		public double SelectedGraphPointSize = 7;

		/// <summary>
		/// Distance between two grid lines, in pixels, that the grid steps aim at.
		/// </summary>
		public double GridSpacing = 50;

		public double? GridToLabelSpacingMultiplier;
		public double? ExtraLabelMarginMultiplier;
		public double? GridAreaToExternalLineMargin;

		public ColorSet DefaultColors = new ColorSet();

		/// <summary>
		/// The colours given to new series, in order.
		/// </summary>
		public class ColorSet
		{
			public Brush[] AllColors = { Brushes.Blue, Brushes.Red, Brushes.Green, Brushes.DarkOrange, Brushes.Purple, Brushes.Teal, Brushes.Brown, Brushes.Magenta };
		}
	}
}

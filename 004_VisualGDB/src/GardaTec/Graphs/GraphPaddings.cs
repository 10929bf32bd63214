/*
 * Computes a graph's pixel layout from the theme's spacing settings and the glyph line height: a
 * left label column plus spacing before the graph area, and a bottom strip for X labels. It also
 * builds grid line definitions for a value range in two ways: the advanced way rounds the step to
 * a preferred number and ends with a line at the range maximum, and the simple way spaces lines by
 * a fixed pixel distance. Both return null for a bad range or when no grid can be built, and
 * report the decimal places they chose for labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Dravidor.GUI.Portable.Abstractions;

namespace GardaTec.Graphs
{
	struct GraphPaddings
	{
		private readonly PortableGlyphFactory _GlyphFactory;

		public readonly double GridToLabelSpacing;
		public readonly double ExtraLabelMargin;
		public readonly double GridAreaToExternalLineMargin;
		public readonly double TotalGridSpacing;
		public readonly double LineHeight;
		public readonly double MaxLabelWidth;
		public readonly double GraphAreaX;
		public readonly double GraphAreaWidth;
		public readonly double TotalGraphBottom;
		public readonly double LabelY;

		public GraphPaddings(PortableGlyphFactory glyphFactory, GraphPresenterTheme theme, double actualWidth, double actualHeight, double maxLabelWidth)
		{
			this.LineHeight = glyphFactory.LineHeight;
			// Without a theme, both multipliers default to half the line height and the margin to
			// 2 pixels.
			this.GridToLabelSpacing = this.LineHeight * (theme?.GridToLabelSpacingMultiplier ?? 0.5);
			this.ExtraLabelMargin = this.LineHeight * (theme?.ExtraLabelMarginMultiplier ?? 0.5);
			this.GridAreaToExternalLineMargin = theme?.GridAreaToExternalLineMargin ?? 2;

			// e.g. line height 16 with defaults gives 8 + 8 + 2 = 18.
			this.TotalGridSpacing = this.GridToLabelSpacing + this.ExtraLabelMargin + this.GridAreaToExternalLineMargin;

			_GlyphFactory = glyphFactory;

			this.MaxLabelWidth = maxLabelWidth;
			// The graph area starts after the label column and the spacing; a label width of 40
			// gives X = 58.
			this.GraphAreaX = MaxLabelWidth + TotalGridSpacing;
			this.GraphAreaWidth = actualWidth - GraphAreaX;

			// Continuing the example, a height of 300 gives 300-16-8-8-2 = 266, and LabelY is
			// 266+2+4+8 = 280.
			this.TotalGraphBottom = actualHeight - LineHeight - GridToLabelSpacing - ExtraLabelMargin - GridAreaToExternalLineMargin;
			this.LabelY = TotalGraphBottom + GridAreaToExternalLineMargin + GridToLabelSpacing / 2 + ExtraLabelMargin;
		}

		public double GetDistanceToHorizontalEdge(double y)
		{
			// Distance to the nearer of the control's top edge and the graph area's bottom.
			double d1 = Math.Abs((y - 0)), d2 = Math.Abs((y - TotalGraphBottom));
			return Math.Min(d1, d2);
		}

		public double GetDistanceToVerticalEdge(double x)
		{
			// Distance to the nearer of the graph area's left and right edges.
			double d1 = Math.Abs((x - GraphAreaX)), d2 = Math.Abs((x - (GraphAreaX + GraphAreaWidth)));
			return Math.Min(d1, d2);
		}


		/// <summary>
		/// Divides the pixel size by the desired spacing to get a line count, then turns the data
		/// range into a raw step that the preferred-scale aligner rounds.
		/// </summary>
		public List<PlacedGraphDocument.GridLineDefinition> ComputeAdvancedGridLines(PlacedGraphDocument document, ValueRange dataBounds, double graphAreaSizeInPixels, double gridSpacingInPixels, PlacedGraphDocument.PlacedBand bandIfY, out int suggestedDecimalPlaces)
		{
			suggestedDecimalPlaces = 0;
			if (dataBounds.IsBad)
				return null;
			double min, max;

			try
			{
				min = dataBounds.StartValue;
				max = dataBounds.EndValue;

				double guideLines = graphAreaSizeInPixels / gridSpacingInPixels;
				double step = (max - min) / guideLines;
				step = ScaleBoundsPicker.AlignToPreferredNumber(step, true, document.PreferredScales);
				// A zero step would never advance the loop below.
				if (step == 0)
					return null;

				//Determine how many places do we need
				int decimalPlaces;
				if (step >= 1)
					decimalPlaces = 0;
				else
					decimalPlaces = (int)Math.Ceiling(-Math.Log10(Math.Abs(step)));

				suggestedDecimalPlaces = decimalPlaces;

				// Number of steps across the range, passed to the label formatter.
				var gridSpan = (max - min) / step;

				List<PlacedGraphDocument.GridLineDefinition> ret = new List<PlacedGraphDocument.GridLineDefinition>();
				// Stops once within 0.9 of a step of max, so no line lands almost on the closing
				// line; with 0..100 and step 25 this yields 0, 25, 50, 75, and 100 is appended
				// after the loop.
				for (double v = min; v < max - step * 0.9; v += step)
				{
					string text = document?.FormatGridLabel(v, decimalPlaces, bandIfY, gridSpan) ?? v.ToString();
					ret.Add(new PlacedGraphDocument.GridLineDefinition(_GlyphFactory, v, text));
					// Past 1000 lines the whole result is discarded and logged.
					if (ret.Count > 1000)
					{
						document?.Logger?.LogMessage($"Too many grid lines (size={graphAreaSizeInPixels}, spacing={gridSpacingInPixels}, cnt = {guideLines}, range={max - min}, logic={step})");
						return null;
					}
				}

				string lastText = document?.FormatGridLabel(max, decimalPlaces, bandIfY, gridSpan) ?? max.ToString();
				ret.Add(new PlacedGraphDocument.GridLineDefinition(_GlyphFactory, max, lastText));

				return ret;
			}
			catch (Exception ex)
			{
				// Any exception from aligning or formatting is logged and yields null.
				document?.Logger?.LogException(ex, "failed to interpret value scaling anchors");
				return null;
			}
		}

		public List<PlacedGraphDocument.GridLineDefinition> ComputeSimpleGridLines(PlacedGraphDocument document, ValueRange dataBounds, double graphAreaSizeInPixels, double gridSpacingInPixels, PlacedGraphDocument.PlacedBand bandIfY, out int suggestedDecimalPlaces)
		{
			suggestedDecimalPlaces = 0;
			if (dataBounds.IsBad)
				return null;
			// Positive spacing, area and span are all required; otherwise null.
			if (gridSpacingInPixels > 0 && graphAreaSizeInPixels > 0 && dataBounds.Span > 0)
			{
				// Data units per grid spacing; e.g. 50 px spacing, span 100 and area 400 give
				// 12.5.
				double gridStep = gridSpacingInPixels * dataBounds.Span / graphAreaSizeInPixels;
				if (gridStep <= 0)
					return null;

				//Determine how many places do we need
				int decimalPlaces;
				if (gridStep >= 1)
					decimalPlaces = 0;
				else
					decimalPlaces = (int)Math.Ceiling(-Math.Log10(gridStep));

				suggestedDecimalPlaces = decimalPlaces;

				var gridSpan = dataBounds.Span / gridStep;

				List<PlacedGraphDocument.GridLineDefinition> ret = new List<PlacedGraphDocument.GridLineDefinition>();

				// Starts at the range start and includes the end only when a step lands on it;
				// unlike the advanced method, it keeps the first 1001 lines instead of failing.
				for (double v = dataBounds.StartValue; v <= dataBounds.EndValue; v += gridStep)
				{
					string text = document?.FormatGridLabel(v, decimalPlaces, bandIfY, gridSpan) ?? v.ToString();
					ret.Add(new PlacedGraphDocument.GridLineDefinition(_GlyphFactory, v, text));
					if (ret.Count > 1000)
						break;
				}

				return ret;
			}
			return null;
		}
	}
}

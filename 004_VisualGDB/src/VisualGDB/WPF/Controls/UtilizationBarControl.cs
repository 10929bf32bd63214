/*
 * Draws a horizontal bar from Element items whose Start and End are fractions of the control's
 * width. CreatePlacedBlocks turns the elements, sorted by Start, into pixel PlacedBlocks:
 * background gaps, alternating brushes for Normal elements, green or red for delta elements, with
 * minimum widths and merging of too-narrow Normal elements into the previous block.
 * OnPropertyChanged rebuilds the blocks or the pens when a relevant dependency property changes,
 * and OnRender paints the blocks, a highlight outline and the border. Mouse movement picks the
 * highlightable block under the cursor, and clicks report its elements through
 * HighlightableElementEventArgs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Collections;
using System.Linq;
using System.Windows.Input;
using MeldeTia.Tools;

namespace VisualGDB.WPF.Controls
{
	public class UtilizationBarControl : FrameworkElement
	{
		public static readonly DependencyProperty RedDeltaBrushProperty = DependencyProperty.Register("RedDeltaBrush", typeof(Brush), typeof(UtilizationBarControl), new PropertyMetadata(Brushes.Red, null));
		
		public static readonly DependencyProperty ContentsProperty = DependencyProperty.Register("ItemsSource", typeof(object), typeof(UtilizationBarControl), new PropertyMetadata(null, null));
		public static readonly DependencyProperty ExtraHighlightsSourceProperty = DependencyProperty.Register("ExtraHighlightsSource", typeof(IEnumerable), typeof(UtilizationBarControl), new PropertyMetadata(null, null));
		public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(Brush), typeof(UtilizationBarControl), new PropertyMetadata(null, null));
		
		public static readonly DependencyProperty GreenDeltaBrushProperty = DependencyProperty.Register("GreenDeltaBrush", typeof(Brush), typeof(UtilizationBarControl), new PropertyMetadata(Brushes.Green, null));
		public static readonly DependencyProperty OddBrushProperty = DependencyProperty.Register("OddBrush", typeof(Brush), typeof(UtilizationBarControl), new PropertyMetadata(Brushes.LightBlue, null));
		public static readonly DependencyProperty EvenBrushProperty = DependencyProperty.Register("EvenBrush", typeof(Brush), typeof(UtilizationBarControl), new PropertyMetadata(Brushes.LightSkyBlue, null));
		public static readonly DependencyProperty BorderBrushProperty = DependencyProperty.Register("BorderBrush", typeof(Brush), typeof(UtilizationBarControl), new PropertyMetadata(null, null));
		public static readonly DependencyProperty BorderWidthProperty = DependencyProperty.Register("BorderWidth", typeof(double), typeof(UtilizationBarControl), new PropertyMetadata(1.0, null));
		public static readonly DependencyProperty HighlightBrushProperty = DependencyProperty.Register("HighlightBrush", typeof(Brush), typeof(UtilizationBarControl), new PropertyMetadata(null, null));
		public static readonly DependencyProperty HighlightBorderWidthProperty = DependencyProperty.Register("HighlightBorderWidth", typeof(double), typeof(UtilizationBarControl), new PropertyMetadata(1.0, null));
		PlacedBlock[] _PlacedBlocks;
		Pen _BorderPen, _HighlightPen;
		PlacedBlock _HighlightedBlock;

		public IEnumerable ItemsSource		{			get { return (IEnumerable)GetValue(ContentsProperty); }			set { SetValue(ContentsProperty, value); }		}
		public IEnumerable ExtraHighlightsSource		{			get { return (IEnumerable)GetValue(ExtraHighlightsSourceProperty); }			set { SetValue(ExtraHighlightsSourceProperty, value); }		}
		public Brush RedDeltaBrush		{			get { return (Brush)GetValue(RedDeltaBrushProperty); }			set { SetValue(RedDeltaBrushProperty, value); }		}
		public Brush Background		{			get { return (Brush)GetValue(BackgroundProperty); }			set { SetValue(BackgroundProperty, value); }		}
		public Brush GreenDeltaBrush		{			get { return (Brush)GetValue(GreenDeltaBrushProperty); }			set { SetValue(GreenDeltaBrushProperty, value); }		}
		public Brush OddBrush		{			get { return (Brush)GetValue(OddBrushProperty); }			set { SetValue(OddBrushProperty, value); }		}
		public Brush EvenBrush		{			get { return (Brush)GetValue(EvenBrushProperty); }			set { SetValue(EvenBrushProperty, value); }		}
		public Brush BorderBrush		{			get { return (Brush)GetValue(BorderBrushProperty); }			set { SetValue(BorderBrushProperty, value); }		}
		public double BorderWidth		{			get { return (double)GetValue(BorderWidthProperty); }			set { SetValue(BorderWidthProperty, value); }		}
		public Brush HighlightBrush		{			get { return (Brush)GetValue(HighlightBrushProperty); }			set { SetValue(HighlightBrushProperty, value); }		}
		public double HighlightBorderWidth		{			get { return (double)GetValue(HighlightBorderWidthProperty); }			set { SetValue(HighlightBorderWidthProperty, value); }		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);
			var height = ActualHeight;

			try
			{
				foreach (var i in _PlacedBlocks.EnsureNotNull())
				{
					var rc = new Rect((double)i.Start, 0, (double)(i.End - i.Start), height);
					drawingContext.DrawRectangle(i.AssignedBrush, null, rc);
				}
				
				if (_HighlightPen != null)
				{
					// The hovered block is already in pixels, while ExtraHighlightsSource elements
					// are fractions scaled by ActualWidth. Those extra highlights are drawn only
					// when nothing is hovered, and both kinds are inset vertically by BorderWidth.
					if (_HighlightedBlock != null)
						drawingContext.DrawRectangle(null, _HighlightPen, new Rect(_HighlightedBlock.Start, BorderWidth, (double)(_HighlightedBlock.End - _HighlightedBlock.Start), height - BorderWidth * 2));
					else
					{
						foreach (Element e in ExtraHighlightsSource.EnsureNotNull().OfType<Element>())
							drawingContext.DrawRectangle(null, _HighlightPen, new Rect(e.Start * ActualWidth, BorderWidth, (e.End - e.Start) * ActualWidth, height - BorderWidth * 2));
					}
				}

				drawingContext.DrawRectangle(null, _BorderPen, new Rect(0, 0, ActualWidth, height));
			}
			catch (Exception ex)
			{
				g72.t1.o(ex, "failed to render memory bar");
			}
		}

		const int MinimumWidthInPixels = 4;
		const int MinimumDeltaWidthInPixels = 1;

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Any change that affects block positions or colours rebuilds the whole block list;
			// pen and highlight changes only rebuild the pen and repaint.
			if (e.Property == ContentsProperty || e.Property == ActualWidthProperty || e.Property == BackgroundProperty || e.Property == OddBrushProperty || e.Property == EvenBrushProperty || e.Property == RedDeltaBrushProperty || e.Property == GreenDeltaBrushProperty)
				CreatePlacedBlocks();
			else if (e.Property == BorderBrushProperty || e.Property == BorderWidthProperty)
			{
				if (BorderBrush != null)
					_BorderPen = new Pen(BorderBrush, BorderWidth);
				else _BorderPen = null;
				InvalidateVisual();
			}
			else if (e.Property == HighlightBrushProperty || e.Property == HighlightBorderWidthProperty)
			{
				// A null HighlightBrush leaves _HighlightPen null, which turns off all highlight
				// drawing in OnRender.
				if (HighlightBrush != null)
					_HighlightPen = new Pen(HighlightBrush, HighlightBorderWidth);
				else _HighlightPen = null;
				InvalidateVisual();
			}
			else if (e.Property == ExtraHighlightsSourceProperty)
				InvalidateVisual();
		}

		public enum SpecialElementType
		{
			Normal,
			RedDelta,
			GreenDelta,
		}

		public class Element
		{
			public SpecialElementType Type;
			public double Start, End;

			public override string ToString()
			{
				return $"{Type} : {Start:f2} .. {End:f2}";
			}
		}

		public class HighlightableElement : Element
		{
			public string Hint;

			public override string ToString()
			{
				return $"{Hint} ({Type}) : {Start:f2} .. {End:f2}";
			}
		}

		internal PlacedBlock HighlightedBlock
		{
			get { return _HighlightedBlock; }
			private set
			{
				// Ignoring an unchanged value keeps mouse moves inside one block from raising
				// HighlightedBlockChanged again.
				if (value == _HighlightedBlock)
					return;
				_HighlightedBlock = value;
				var ea = new HighlightableElementEventArgs(value);
				HighlightedBlockChanged?.Invoke(this, ea);
				InvalidateVisual();
			}
		}

		public event EventHandler<HighlightableElementEventArgs> HighlightedBlockChanged, HighlightedBlockDoubleClicked, HighlightedBlockClicked;

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			// ContainsX includes both ends, so at a shared boundary pixel the earlier block in the
			// array wins. Blocks that are not highlightable are never selected.
			HighlightedBlock = _PlacedBlocks?.FirstOrDefault(b => b.IsHighlightable && b.ContainsX(e.GetPosition(this).X));
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			if(_HighlightedBlock != null)
			{
				var ea = new HighlightableElementEventArgs(_HighlightedBlock);
				// With ClickCount 2 or more the double-click event is raised; the first press of a
				// double click still raises HighlightedBlockClicked.
				if (e.ClickCount >= 2)
					HighlightedBlockDoubleClicked?.Invoke(this, ea);
				else
					HighlightedBlockClicked?.Invoke(this, ea);
			}
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			base.OnMouseLeave(e);
			HighlightedBlock = null;
		}

		public class HighlightableElementEventArgs : EventArgs
		{
			public readonly HighlightableElement[] Elements;
			internal HighlightableElementEventArgs(PlacedBlock matchingBlock)
			{
				// For a merged block, Elements holds its HighlightableElement members; otherwise
				// it holds the single Element if that is highlightable. If the first entry is
				// null, Elements becomes null, as happens for a null block on mouse leave.
				Elements = matchingBlock?.MergedElements?.OfType<HighlightableElement>()?.ToArray();
				if (Elements == null)
					Elements = new HighlightableElement[] { matchingBlock?.Element as HighlightableElement };
				if (Elements?.FirstOrDefault() == null)
					Elements = null;
			}
		}

		internal class PlacedBlock
		{
			public int Start;
			public int End;
			public Brush AssignedBrush;
			public Element Element;
			public List<Element> MergedElements;

			/// <summary>
			/// True if the own element, or any merged element, is highlightable.
			/// </summary>
			public bool IsHighlightable => (Element is HighlightableElement) || MergedElements?.OfType<HighlightableElement>()?.FirstOrDefault() != null;

			public bool ContainsX(double x)
			{
				return x >= Start && x <= End;
			}

			public override string ToString()
			{
				return $"{Start} .. {End}: {AssignedBrush}";
			}
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			InvalidateVisual();
		}

		static double FitBetweenZeroToOne(double v)
		{
			if (v > 1)
				return 1;
			if (v < 0)
				return 0;
			return v;
		}

		void CreatePlacedBlocks()
		{
			try
			{
				var result = new List<PlacedBlock>();
				int width = (int)ActualWidth;
				if (width == 0)
					return;
				// Elements are sorted by Start because the loop below places each one after the
				// previous block.
				var input = (ItemsSource as IEnumerable)?.OfType<Element>().OrderBy(e => e.Start).EnsureNotNull().ToArray();
				// An empty source, or one where every element has Start equal to End, gives a
				// single background block across the full width.
				if(input?.FirstOrDefault(e => e.End != e.Start) == null)
					result.Add(new PlacedBlock { AssignedBrush = Background, Start = 0, End = width});
				else
				{
					PlacedBlock lastBlock = null;
					bool isEven = true;

					foreach(var element in input)
					{
						// Fractions are clamped to 0..1, scaled by the pixel width and rounded, so
						// 0.2 on a 100 px bar gives pixel 20.
						var start = (int)Math.Round(FitBetweenZeroToOne(element.Start) * width);
						var end = (int)Math.Round(FitBetweenZeroToOne(element.End) * width);

						if(lastBlock == null)
						{
							// A first element starting under 4 px from the left edge is stretched
							// to 0 rather than leaving a thin background sliver.
							if (start < MinimumWidthInPixels)
								start = 0;
							else
								result.Add(new PlacedBlock { AssignedBrush = Background, Start = 0, End = start });
						}

						if (lastBlock != null)
						{
							var gap = start - lastBlock.End;
							// A visible gap gets its own background block and resets the
							// alternation, so the next Normal element gets OddBrush again.
							if(gap >= MinimumWidthInPixels)
							{
								result.Add(new PlacedBlock { AssignedBrush = Background, Start = lastBlock.End, End = start });
								isEven = true;
							}
							else
							{
								// Gaps under 4 px are closed by starting this element at the
								// previous block's end.
								start = lastBlock.End;

								if (element.Type != SpecialElementType.Normal)
								{
									// Delta elements keep at least 1 px by moving their start
									// back, even into the previous block.
									if (end - start < MinimumDeltaWidthInPixels)
										start = end - MinimumDeltaWidthInPixels;
								}
								else
								{
									if (end - start < MinimumWidthInPixels)
									{
										// Example on a 100 px bar: A (0.2..0.6) gives 20..60; B
										// (0.61..0.62) gives 61..62, then start 60 and width 2. A
										// is 40 px wide and unmerged, so B becomes 58..62 and A
										// shrinks to 20..58.
										if (lastBlock.End - lastBlock.Start >= 2*MinimumWidthInPixels && lastBlock.MergedElements == null)
										{
											start = end - MinimumWidthInPixels;
											lastBlock.End = start;
										}
										else
										{
											// Otherwise the narrow element joins the previous
											// block's MergedElements, and that block grows to
											// cover it. No new block is added and the brush
											// alternation does not advance.
											if (lastBlock.MergedElements == null)
											{
												lastBlock.MergedElements = new List<Element> { lastBlock.Element };
												lastBlock.Element = null;
											}
											lastBlock.MergedElements.Add(element);
											lastBlock.End = Math.Max(lastBlock.End, end);
											continue;
										}
									}
								}
							}
						}

						// Enforces the minimum width (4 px Normal, 1 px delta), capped at the bar
						// width.
						var minimumEnd = Math.Min(width, start + ((element.Type == SpecialElementType.Normal) ? MinimumWidthInPixels : MinimumDeltaWidthInPixels));
						if (end < minimumEnd)
							end = minimumEnd;

						Brush brush;
						if(element.Type == SpecialElementType.Normal)
						{
							// Normal elements alternate brushes; the first after a gap or at the
							// start uses OddBrush.
							brush = isEven ? OddBrush : EvenBrush;
							isEven = !isEven;
						}
						else brush = (element.Type == SpecialElementType.GreenDelta) ? GreenDeltaBrush : RedDeltaBrush;
						
						result.Add(lastBlock = new PlacedBlock { AssignedBrush = brush, Start = start, End = end, Element = element });
					}

					var lb = result[result.Count - 1];
					// A remainder under 4 px is absorbed into the last block; a larger one gets a
					// trailing background block.
					if(width - lb.End < 4)
						lb.End = width;
					else
						result.Add(new PlacedBlock { AssignedBrush = Background, Start = lb.End, End = width });

				}

				_PlacedBlocks = result.ToArray();
			}
			catch(Exception ex)
			{
				g72.t1.o(ex, "failed to place utilization blocks");
				// On failure no blocks are kept, so OnRender draws no blocks until the next
				// successful rebuild.
				_PlacedBlocks = null;
			}
			InvalidateVisual();
		}
	}
}

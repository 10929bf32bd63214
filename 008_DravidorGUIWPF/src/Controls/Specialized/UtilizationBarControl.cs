/*
 * Draws a horizontal bar of colored blocks from elements whose Start and End are fractions of the
 * width, and lets the pointer highlight and click blocks that carry HighlightableElements.
 * CreatePlacedBlocks turns the sorted elements into pixel blocks: it inserts background gaps,
 * alternates OddBrush and EvenBrush for normal elements, colors deltas red or green, and merges
 * elements too narrow to draw. OnPropertyChanged reruns the placement when the items, the width or
 * these brushes change, and rebuilds the border and highlight pens when their own properties
 * change. OnRender paints the cached blocks, then either the hovered block's outline or the
 * ExtraHighlightsSource spans, then the border. The mouse handlers pick the hovered block and
 * raise the three events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MeldeTia.Tools;

namespace Dravidor.GUI.WPF.Controls.Specialized
{
	public class UtilizationBarControl : FrameworkElement
	{

	    /// <summary>
	    /// Start and End are fractions of the control width, and values outside 0..1 are clamped
	    /// when blocks are placed.
	    /// </summary>
	    public class Element
	    {
	        public SpecialElementType Type;
	        public double Start;
	        public double End;
	        public override string ToString()
	        {
	            return $"{Type} : {Start:f2} .. {End:f2}";
	        }
	    }

	    /// <summary>
	    /// Only blocks holding at least one of these can be hovered, and only these elements reach
	    /// the event arguments.
	    /// </summary>
	    public class HighlightableElement : Element
	    {
	        public string Hint;
	        public override string ToString()
	        {
	            return $"{Hint} ({Type}) : {Start:f2} .. {End:f2}";
	        }
	    }

	    /// <summary>
	    /// Entries that are not an Element are skipped when blocks are placed.
	    /// </summary>
	    public static readonly DependencyProperty ContentsProperty = DependencyProperty.Register("ItemsSource", typeof(object), typeof(UtilizationBarControl), new PropertyMetadata());
	    /// <summary>
	    /// Lists the elements outlined while no block is hovered. Their fractions are multiplied by
	    /// the width without clamping.
	    /// </summary>
	    public static readonly DependencyProperty ExtraHighlightsSourceProperty = DependencyProperty.Register("ExtraHighlightsSource", typeof(IEnumerable), typeof(UtilizationBarControl), new PropertyMetadata());
        public static readonly DependencyProperty RedDeltaBrushProperty = DependencyProperty.Register("RedDeltaBrush", typeof(Brush), typeof(UtilizationBarControl), new PropertyMetadata(Brushes.Red));
        /// <summary>
        /// Fills the gaps between elements, and fills the whole bar when no element has nonzero
        /// length.
        /// </summary>
        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register("Background", typeof(Brush), typeof(UtilizationBarControl), new PropertyMetadata());
        public static readonly DependencyProperty GreenDeltaBrushProperty = DependencyProperty.Register("GreenDeltaBrush", typeof(Brush), typeof(UtilizationBarControl), new PropertyMetadata(Brushes.Green));
        public static readonly DependencyProperty OddBrushProperty = DependencyProperty.Register("OddBrush", typeof(Brush), typeof(UtilizationBarControl), new PropertyMetadata(Brushes.LightBlue));
        public static readonly DependencyProperty EvenBrushProperty = DependencyProperty.Register("EvenBrush", typeof(Brush), typeof(UtilizationBarControl), new PropertyMetadata(Brushes.LightSkyBlue));
        /// <summary>
        /// There is no default, and without a brush no border pen exists.
        /// </summary>
        public static readonly DependencyProperty BorderBrushProperty = DependencyProperty.Register("BorderBrush", typeof(Brush), typeof(UtilizationBarControl), new PropertyMetadata());
        public static readonly DependencyProperty BorderWidthProperty = DependencyProperty.Register("BorderWidth", typeof (double), typeof (UtilizationBarControl), new PropertyMetadata(1.0));
        /// <summary>
        /// While this is null, no highlight of any kind is drawn, neither for a hovered block nor
        /// for the extra highlights.
        /// </summary>
        public static readonly DependencyProperty HighlightBrushProperty = DependencyProperty.Register("HighlightBrush", typeof(Brush), typeof(UtilizationBarControl), new PropertyMetadata());
        public static readonly DependencyProperty HighlightBorderWidthProperty = DependencyProperty.Register("HighlightBorderWidth", typeof (double), typeof (UtilizationBarControl), new PropertyMetadata(1.0));
	    public enum SpecialElementType
		{
			Normal,
			RedDelta,
			GreenDelta
		}

		/// <summary>
		/// Represents one drawn rectangle in whole pixels. Element is null for background blocks
		/// and for blocks that have absorbed neighbours into MergedElements, where the first merged
		/// entry is the block's original element.
		/// </summary>
		internal class PlacedBlock
		{
			public int Start;
			public int End;
			public Brush AssignedBrush;
			public Element Element;
		    public List<Element> MergedElements;
		    public bool IsHighlightable => Element is HighlightableElement || MergedElements?.OfType<HighlightableElement>().FirstOrDefault() != null;

		    public bool ContainsX(double x)
		    {
                // Both ends are inclusive, so at a shared edge the earlier block in the array wins
                // the hit test.
                return x >= Start && x <= End;
		    }

		    public override string ToString()
		    {
		        return $"{Start} .. {End}: {AssignedBrush}";
		    }
        }

        public event EventHandler<HighlightableElementEventArgs> HighlightedBlockChanged;
        public event EventHandler<HighlightableElementEventArgs> HighlightedBlockDoubleClicked;
        public event EventHandler<HighlightableElementEventArgs> HighlightedBlockClicked;

        public class HighlightableElementEventArgs : EventArgs
        {
            public readonly HighlightableElement[] Elements;

            internal HighlightableElementEventArgs(PlacedBlock matchingBlock)
            {
                // Elements is either null or an array whose first entry is non-null. A merged
                // block yields its highlightable members and any other block yields its single
                // element. A null block, a background block, a non-highlightable element or a
                // merged block without highlightables all yield null.
                Elements = matchingBlock?.MergedElements?.OfType<HighlightableElement>()?.ToArray() ?? new[] {matchingBlock?.Element as HighlightableElement};
                if (Elements?.FirstOrDefault() == null)
                    Elements = null;
            }
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable) GetValue(ContentsProperty); }
            set { SetValue(ContentsProperty, value); }
        }

        public IEnumerable ExtraHighlightsSource
	    {
	        get { return (IEnumerable) GetValue(ExtraHighlightsSourceProperty); }
	        set { SetValue(ExtraHighlightsSourceProperty, value); }
	    }

	    public Brush RedDeltaBrush
		{
			get { return (Brush) GetValue(RedDeltaBrushProperty); }
			set { SetValue(RedDeltaBrushProperty, value); }
		}

		public Brush Background
		{
			get { return (Brush) GetValue(BackgroundProperty); }
			set { SetValue(BackgroundProperty, value); }
		}

		public Brush GreenDeltaBrush
		{
			get { return (Brush) GetValue(GreenDeltaBrushProperty); }
			set { SetValue(GreenDeltaBrushProperty, value); }
		}

		public Brush OddBrush
		{
			get { return (Brush) GetValue(OddBrushProperty); }
			set { SetValue(OddBrushProperty, value); }
		}

		public Brush EvenBrush
		{
			get { return (Brush) GetValue(EvenBrushProperty); }
			set { SetValue(EvenBrushProperty, value); }
		}

        public Brush BorderBrush
        {
            get { return (Brush) GetValue(BorderBrushProperty); }
            set { SetValue(BorderBrushProperty, value); }
        }

	    public double BorderWidth
	    {
	        get { return (double) GetValue(BorderWidthProperty); }
	        set { SetValue(BorderWidthProperty, value); }
	    }

	    public Brush HighlightBrush
	    {
            get { return (Brush) GetValue(HighlightBrushProperty); }
            set { SetValue(HighlightBrushProperty, value); }
	    }

        public double HighlightBorderWidth
        {
            get { return (double) GetValue(HighlightBorderWidthProperty); }
            set { SetValue(HighlightBorderWidthProperty, value); }
        }

	    /// <summary>
	    /// Caches the result of CreatePlacedBlocks in pixel coordinates, and OnRender only reads
	    /// it.
	    /// </summary>
	    PlacedBlock[] _PlacedBlocks;
        /// <summary>
        /// Both pens are built in OnPropertyChanged from the brush and width properties, and each
        /// stays null while its brush is null.
        /// </summary>
        Pen _BorderPen;
        Pen _HighlightPen;
	    protected override void OnRender(DrawingContext drawingContext)
		{
		    base.OnRender(drawingContext);

			double height = ActualHeight;
			double width = ActualWidth;
		    try
		    {
		        // Blocks are painted in array order, so a block that starts left of the previous
		        // block's end is drawn over it.
		        foreach (var b in _PlacedBlocks.EnsureNotNull())
		        {
		            Rect rect = new Rect(b.Start, 0, b.End - b.Start, height);
		            drawingContext.DrawRectangle(b.AssignedBrush, null, rect);
		        }

		        if (_HighlightPen != null)
		        {
		            // The outline is inset top and bottom by BorderWidth, not by
		            // HighlightBorderWidth, so it sits inside the border.
		            if (_HighlightedBlock != null)
		                drawingContext.DrawRectangle(null, _HighlightPen, new Rect(_HighlightedBlock.Start, BorderWidth, _HighlightedBlock.End - _HighlightedBlock.Start, height - BorderWidth*2));
		            else
		            {
		                // Extra highlights show only while nothing is hovered.
		                foreach (var span in  ExtraHighlightsSource.EnsureNotNull().OfType<Element>())
		                    drawingContext.DrawRectangle(null, _HighlightPen, new Rect(span.Start * ActualWidth, BorderWidth, (span.End - span.Start) * ActualWidth, height - BorderWidth*2));
		            }
		        }

		        drawingContext.DrawRectangle(null, _BorderPen,new Rect(0, 0, ActualWidth, height));
		    }
		    catch (Exception ex)
		    {
		        GUIService.LogException(ex, "failed to render memory bar");
		    }
		}

		/// <summary>
		/// Normal elements get at least 4 pixels and deltas at least 1, and a gap narrower than 4
		/// pixels is absorbed into its neighbours.
		/// </summary>
		const int MinimumWidthInPixels = 4;
		const int MinimumDeltaWidthInPixels = 1;


		private static double FitBetweenZeroToOne(double v)
		{
			if (v > 1.0)
				return 1.0;
			if (v < 0.0)
				return 0.0;
			return v;
		}

		/// <summary>
		/// For example, at 200 pixels wide, an element A from 0.0 to 0.3 becomes an OddBrush block
		/// 0..60. An element B from 0.305 to 0.31 maps to 61..62; its 1-pixel gap closes to 60, it
		/// is still under 4 wide, so A shrinks to 0..58 and B becomes an EvenBrush block 58..62. A
		/// RedDelta C at 0.5..0.5 leaves a 38-pixel gap, which gives a background block 62..100 and
		/// a red block 100..101, and the rest becomes background 101..200.
		/// </summary>
		private void CreatePlacedBlocks()
		{
			try
			{
				var placedBlocks = new List<PlacedBlock>();

				int width = (int) ActualWidth;
				// A zero width returns before InvalidateVisual and leaves the previous blocks in
				// place.
				if (width == 0)
					return;

				var sortedElements = (ItemsSource?.OfType<Element>()).EnsureNotNull().OrderBy(e => e.Start).ToArray();

				// If no element has nonzero length the bar is a single background block. Otherwise
				// every element is placed, even a zero-length one.
				if (sortedElements.FirstOrDefault(e => e.End != e.Start) == null)
				{
					placedBlocks.Add(new PlacedBlock {AssignedBrush = Background, Start = 0, End = width});
				}
				else
				{

				    // lastBlock is the last element block, and background blocks never become
				    // lastBlock, so gaps are measured from element to element.
				    PlacedBlock lastBlock = null;

					bool chooseOddBrush = true;
					foreach (var e in sortedElements)
					{
						int start = (int) Math.Round(FitBetweenZeroToOne(e.Start)*width);
						int end = (int) Math.Round(FitBetweenZeroToOne(e.End)*width);

						if (lastBlock == null)
						{
							// A first element starting within 4 pixels of the edge is pulled to 0
							// instead of leaving a sliver of background.
							if (start < MinimumWidthInPixels)
								start = 0;
							else
								placedBlocks.Add(new PlacedBlock {AssignedBrush = Background, Start = 0, End = start});
						}

						if (lastBlock != null)
						{
							// A gap of at least 4 pixels gets its own background block and
							// restarts the alternation at OddBrush. A smaller gap is closed by
							// moving start back to the previous block's end.
							if (start - lastBlock.End >= MinimumWidthInPixels)
							{
								placedBlocks.Add(new PlacedBlock {AssignedBrush = Background, Start = lastBlock.End, End = start});
								chooseOddBrush = true;
							}
							else
							{
								start = lastBlock.End;
								if (e.Type != SpecialElementType.Normal)
								{
									// A delta narrower than 1 pixel is widened to the left, so it
									// may overlap the previous block. Because it is drawn after
									// that block, it stays visible.
									if (end - start < MinimumDeltaWidthInPixels)
										start = end - MinimumDeltaWidthInPixels;
								}
								else if (end - start < MinimumWidthInPixels)
								{
								    // A normal element that is too narrow takes 4 pixels from a
								    // previous block that is at least 8 wide and not merged.
								    // Otherwise it is folded into that block, which grows to cover
								    // it; the element then gets no brush of its own and does not
								    // advance the odd/even alternation.
								    if (lastBlock.End - lastBlock.Start >= 2*MinimumWidthInPixels && lastBlock.MergedElements == null)
								    {
								        start = end - MinimumWidthInPixels;
								        lastBlock.End = start;
								    }
                                    else
								    {
								        if (lastBlock.MergedElements == null)
								        {
								            lastBlock.MergedElements = new List<Element> {lastBlock.Element};
								            lastBlock.Element = null;
								        }
								        lastBlock.MergedElements.Add(e);
								        lastBlock.End = Math.Max(lastBlock.End, end);
								        continue;
								    }
								}
							}
						}

						// Every placed element is widened to its minimum width, capped at the bar
						// width.
						int minEnd = Math.Min(width, start + ((e.Type == SpecialElementType.Normal) ? MinimumWidthInPixels : MinimumDeltaWidthInPixels));
						if (end < minEnd)
							end = minEnd;
						Brush brush;
						if (e.Type == SpecialElementType.Normal)
						{
							brush = chooseOddBrush ? OddBrush : EvenBrush;
							chooseOddBrush = !chooseOddBrush;
						}
						else
							brush = e.Type == SpecialElementType.GreenDelta ? GreenDeltaBrush : RedDeltaBrush;

						placedBlocks.Add(lastBlock = new PlacedBlock { AssignedBrush = brush, Start = start, End = end, Element = e });
					}

					// The list cannot be empty here, because the first element always adds a
					// block. A trailing gap under 4 pixels is absorbed by stretching the last
					// block to the edge.
					var lastElement = placedBlocks[placedBlocks.Count - 1];
					if (width - lastElement.End < MinimumWidthInPixels)
						lastElement.End = width;
					else
						placedBlocks.Add(new PlacedBlock {AssignedBrush = Background, Start = lastElement.End, End = width});
				}

				_PlacedBlocks = placedBlocks.ToArray();
			}
			catch (Exception ex)
			{
				GUIService.LogException(ex, "failed to place utilization blocks");
				// After a failure the old layout is dropped, so hovering finds no block.
				_PlacedBlocks = null;
			}

			InvalidateVisual();
		}

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
			// The items, the width and the block brushes rebuild the layout, since the brushes
			// are read while placing.
			if (e.Property == ContentsProperty || e.Property == ActualWidthProperty || e.Property == BackgroundProperty || e.Property == OddBrushProperty || e.Property == EvenBrushProperty || e.Property == RedDeltaBrushProperty || e.Property == GreenDeltaBrushProperty)
				CreatePlacedBlocks();
            else if (e.Property == BorderBrushProperty || e.Property == BorderWidthProperty)
            {
                // Pens are rebuilt only in this method, so no border pen exists until BorderBrush
                // is set.
                if (BorderBrush != null)
                    _BorderPen = new Pen(BorderBrush, BorderWidth);
                else
                    _BorderPen = null;
                InvalidateVisual();
            }
            else if (e.Property == HighlightBrushProperty || e.Property == HighlightBorderWidthProperty)
            {
                if (HighlightBrush != null)
                    _HighlightPen = new Pen(HighlightBrush, HighlightBorderWidth);
                else
                    _HighlightPen = null;
                InvalidateVisual();
            }
            else if (e.Property == ExtraHighlightsSourceProperty)
                InvalidateVisual();
        }

        PlacedBlock _HighlightedBlock;
        
        /// <summary>
        /// Setting a different block raises HighlightedBlockChanged and repaints; setting the same
        /// block does nothing. Clearing the block on mouse leave raises the event with null
        /// Elements.
        /// </summary>
        internal PlacedBlock HighlightedBlock
        {
            get { return _HighlightedBlock; }
            
            private set
            {
                if (value == _HighlightedBlock)
                    return;
                _HighlightedBlock = value;
                var args = new HighlightableElementEventArgs(value);
                HighlightedBlockChanged?.Invoke(this, args);
                InvalidateVisual();
            }
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The highlighted block is found again on every mouse move, and background blocks and
            // non-highlightable blocks are never picked.
            HighlightedBlock = _PlacedBlocks?.FirstOrDefault(b => b.IsHighlightable && b.ContainsX(e.GetPosition(this).X));
        }

        protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (_HighlightedBlock != null)
            {
                var args = new HighlightableElementEventArgs(_HighlightedBlock);

                // A double click first arrives with ClickCount 1, so HighlightedBlockClicked is
                // raised before HighlightedBlockDoubleClicked.
                if (e.ClickCount >= 2)
                    HighlightedBlockDoubleClicked?.Invoke(this, args);
                else
                HighlightedBlockClicked?.Invoke(this, args);
            }
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Leaving clears the hover, which brings back the ExtraHighlightsSource outlines.
            HighlightedBlock = null;
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Only repaints the cached blocks, because placement is rebuilt through the
            // ActualWidth branch in OnPropertyChanged.
            InvalidateVisual();
        }
    }


}

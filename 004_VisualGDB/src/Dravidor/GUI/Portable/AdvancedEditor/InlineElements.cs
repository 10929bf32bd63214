/*
 * Provides value types that describe how a line wraps into sublines, where a position lies within
 * it, and where an element is placed and clipped. It also provides presenters and small controls
 * that sit inline. LineElementBounds holds an arranged rectangle and an optional extra clip, and
 * applies both either to a UIElement (by Arrange, or deferred through the destination) or to a
 * PortableDrawingVisual (by Offset). InteractiveLineElementPresenter routes its control through
 * that path. ClickableBanner and InjectedDropDownButtonElement measure and render themselves and
 * react to mouse presses.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Abstractions;
using MeldeTia.Tools;
using System.Linq;
using System.Windows.Input;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations;
using Dravidor.GUI.Portable.Services;
using System.Web;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    /// <summary>
    /// With no wrap list there is one subline ending at xLimit. Otherwise the array holds each wrap
    /// end followed by xLimit. For example, xLimit 300 with ends [100,200] gives Count 3 and ends
    /// 100, 200 and 300. A non-null list must hold at least one entry, because its first element is
    /// read.
    /// </summary>
    public struct SubLinesSummary
    {
        private readonly int _FirstLineXLimit;
        private readonly int[] _AllLinesXLimits;

        public int Count => _AllLinesXLimits?.Length ?? 1;
        /// <summary>
        /// Falls back to _FirstLineXLimit when there is no array or when TryGet2 yields no value.
        /// </summary>
        public int GetSubLineEnd(int index) => _AllLinesXLimits?.TryGet2(index) ?? _FirstLineXLimit;

        public SubLinesSummary(int xLimit, List<int> sublineEnds)
        {
            _AllLinesXLimits = null;
            if (sublineEnds == null)
            {
                _FirstLineXLimit = xLimit;
                return;
            }

            _FirstLineXLimit = sublineEnds[0];
            _AllLinesXLimits = new int[sublineEnds.Count + 1];
            for (int i = 0; i < sublineEnds.Count; i++)
                _AllLinesXLimits[i] = sublineEnds[i];

            _AllLinesXLimits[sublineEnds.Count] = xLimit;
        }

        public override string ToString() => $"(#{Count}) sub-lines";
    }

    /// <summary>
    /// Y is derived as SubLine * BaseHeight, so subline 2 with BaseHeight 16 gives Y 32. X stays
    /// fractional, and RoundedX rounds it to the nearest integer.
    /// </summary>
    public struct InLinePosition
    {
        public double X;
        public int SubLine;
        public int BaseHeight;
        public int RoundedX => (int)Math.Round(X);

        public Vector AsVector => new Vector(X, Y);

        public InLinePosition(double x, int subLine, int baseHeight)
        {
            X = x;
            SubLine = subLine;
            BaseHeight = baseHeight;
        }
        public int Y => SubLine * BaseHeight;


        /// <summary>
        /// Shifts only X; the subline and height are kept.
        /// </summary>
        public InLinePosition WithXOffset(int offset) => new InLinePosition(X + offset, SubLine, BaseHeight);

    }

    /// <summary>
    /// The default clip is an empty Rect of width 0, which means no extra clip. A non-zero width
    /// turns clipping on.
    /// </summary>
    public struct LineElementBounds
    {
        public readonly Rect Bounds;
        private Rect _Clip;

        public bool ForceClip;
        public bool HasClip => _Clip.Width > 0;

        public LineElementBounds(Rect bounds)
        {
            Bounds = bounds;
            _Clip = new Rect();
            ForceClip = false;
        }

        /// <summary>
        /// Moves the left edge right by xOffset and shrinks the width by the same amount, so the
        /// right edge stays fixed. For example, (10,0,50,16) with offset 5 becomes (15,0,45,16).
        /// The clip and ForceClip are carried over. xOffset must not exceed the width, because Rect
        /// rejects a negative width.
        /// </summary>
        public LineElementBounds WithOffset(int xOffset)
        {
            return new LineElementBounds(new Rect(Bounds.Left + xOffset, Bounds.Top, Bounds.Width - xOffset, Bounds.Height))
            {
                _Clip = _Clip,
                ForceClip = ForceClip,
            };
        }


        /// <summary>
        /// If the destination supports deferred arrangement and accepts the request, Arrange is
        /// skipped here; otherwise the control is arranged at once. An existing RectangleGeometry
        /// clip is updated in place instead of replaced, and Clip is only set to null when one is
        /// present.
        /// </summary>
        public void Apply(UIElement control, ILineRelatedElementDestination destination)
        {
            if (!(destination is ILineRelatedElementDestinationWithDeferredArrangeLoop pad) || !pad.ScheduleArrange(control, Bounds))
                control.Arrange(Bounds);
            var clip = ComputeClip();
            if (!clip.HasValue)
            {
                if (control.Clip != null)
                    control.Clip = null;
            }
            else if (control.Clip is RectangleGeometry c)
                c.Rect = clip.Value;
            else
                control.Clip = new RectangleGeometry(clip.Value);
        }

        /// <summary>
        /// Visuals are positioned by setting Offset to the top-left corner instead of calling
        /// Arrange; clip handling matches the UIElement overload.
        /// </summary>
        internal void Apply(PortableDrawingVisual visual, ILineRelatedElementDestination destination)
        {
            visual.Offset = new Vector(Bounds.Left, Bounds.Top);
            var clip = ComputeClip();
            if (!clip.HasValue)
            {
                if (visual.Clip != null)
                    visual.Clip = null;
            }
            else if (visual.Clip is RectangleGeometry c)
                c.Rect = clip.Value;
            else
                visual.Clip = new RectangleGeometry(clip.Value);
        }

        /// <summary>
        /// Returns null when there is no clip, or when the bounds fit horizontally inside the clip
        /// and ForceClip is off; vertical extents are not tested. Otherwise the clip is moved into
        /// element-local coordinates. For example, bounds (40,10,80,16) end at 120, past a clip of
        /// (0,0,100,20), so the result is (-40,-10,100,20).
        /// </summary>
        private Rect? ComputeClip()
        {
            if (_Clip.Width == 0)
                return null;
            if (Bounds.Left >= _Clip.Left)
            {
                if (Bounds.Right <= _Clip.Right && !ForceClip)
                    return null;
            }

            return PortableExtensions.WithOffset(_Clip, new Vector(-Bounds.Left, -Bounds.Top));
        }

        /// <summary>
        /// Replaces any earlier clip; a zero-width rect turns clipping off. Because this is a
        /// mutating method on a struct, it only affects the variable it is called on, not earlier
        /// copies.
        /// </summary>
        public void ApplyExtraClip(Rect clip)
        {
            _Clip = clip;
        }
    }

	/// <summary>
	/// Hosts an arbitrary UIElement inline. Measure passes the available size to the control and
	/// reports its DesiredSize, and arrangement goes through LineElementBounds.Apply with this
	/// presenter's destination.
	/// </summary>
	public class InteractiveLineElementPresenter<TControl> : ILineElementPresenter, IInteractiveLineElementPresenter where TControl : UIElement
	{
		private TControl _Control;

		public InteractiveLineElementPresenter(ILineRelatedElementDestination destination, TControl control, LineElementLayoutKind layoutKind = LineElementLayoutKind.Inline)
		{
			Destination = destination;
			_Control = control;
			LayoutKind = layoutKind;
		}

		public UIElement Control => _Control;
		public LineElementLayoutKind LayoutKind { get; }
		public ILineRelatedElementDestination Destination { get; }

		public void ArrangeOnLayer(ILineLayoutBuildingContext ctx, LineElementBounds bounds)
		{
            bounds.Apply(_Control, Destination);
		}

		public Size Measure(Size availableSize)
		{
			_Control.Measure(availableSize);
			return _Control.DesiredSize;
		}

		public void OnRemovedFromEditor()
		{
		}
	}

	internal class ClickableBanner : PortableSimpleControl
	{
		GlyphRun _GlyphRun;
		double[] _Widths;
		readonly Brush _Background;
		Brush _Brush;
		int _BaseHeight;
		string _Text;
		int _Margin, _Padding;

		public ClickableBanner(GlyphRun glyphRun, double[] widths, Brush background, Brush brush, int baseHeight, string text)
		{
			_GlyphRun = glyphRun;
			_Widths = widths;
			_Background = background;
			_Brush = brush;
			_BaseHeight = baseHeight;
			_Text = text;
			_Margin = 2;
			_Padding = 2;
			Cursor = Cursors.Hand;
		}

		/// <summary>
		/// The width is the summed glyph widths plus margin and padding on both sides. Glyph widths
		/// totalling 40 give 40 + 2*(2+2) = 48. The height is always the base height.
		/// </summary>
		protected override Size MeasureOverride(Size availableSize)
		{
			return new Size(_Widths.Sum() + 2 * (_Margin + _Padding), _BaseHeight);
		}

		protected override void OnRender(DrawingContext ctx)
		{
			base.OnRender(ctx);
			Size sz = this.GetPortableSize();
			// The bordered box is inset by the margin on the left and right and fills the full
			// height. The glyph run is shifted right by margin plus padding so it sits inside the
			// border.
			ctx.DrawRectangle(_Background, new Pen(_Brush, 1), new Rect(_Margin, 0, sz.Width - _Margin * 2, sz.Height));
			using (ctx.PushTranslateTransform(_Margin + _Padding, 0))
				ctx.DrawGlyphRun(_Brush, _GlyphRun);
		}

		public event EventHandler Click;

		/// <summary>
		/// Any mouse button press raises Click. An exception thrown by a handler is discarded and
		/// does not leave this input handler.
		/// </summary>
		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			try
			{
				if (Click != null) Click(this, EventArgs.Empty);
			}
			catch { }
		}
	}

	internal class InjectedDropDownButtonElement : PortableSimpleControl
	{
		private readonly DropDownButtonContent _Content;
		private readonly Brush _Foreground;
		double _BaseSize;
		public int LeftMargin = 5;

		public InjectedDropDownButtonElement(DropDownButtonContent content, Brush foreground)
		{
			_Content = content;
			_Foreground = foreground;
			Cursor = Cursors.Hand;
		}


		/// <summary>
		/// _BaseSize is recorded here, so OnRender depends on a prior Measure. A constraint height
		/// of 20 gives a 25x20 size with the default LeftMargin of 5.
		/// </summary>
		protected override Size MeasureOverride(Size constraint)
		{
			_BaseSize = constraint.Height;
			return new Size(LeftMargin + constraint.Height, constraint.Height);
		}

		protected override void OnRender(DrawingContext ctx)
		{
			// The transparent fill makes the whole area, margin included, respond to mouse hits
			// and not only the arrow.
			ctx.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, _BaseSize + LeftMargin, _BaseSize));
			// Draws a downward triangle from x LeftMargin to _BaseSize, between 30% and 70% of the
			// height. With _BaseSize 20 it spans x 5 to 20 and y 6 to 14, with the apex at
			// (12.5,14).
			var arrow = CommonGeometryFactory.CreateTriangle(PortableDirection.Bottom, _BaseSize * 0.3, LeftMargin, _BaseSize, _BaseSize * 0.7);
			ctx.DrawGeometry(_Foreground, null, arrow);
			base.OnRender(ctx);
		}

		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			// Only a left-button press opens the menu, and only for MenuModel content.
			if (e.GetPointerUpdateKind() == PointerUpdateKind.LeftButtonPressed && _Content is MenuModel c)
			{
				// The wrapped menu is anchored to this element and opens directly below it.
				var menu = DynamicContextMenuItem.WrapMenu(c, PortableGUIService.LocateOnce(this, false));
				menu.PlacementTarget = this;
				menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
				menu.IsOpen = true;
			}
		}
	}
}

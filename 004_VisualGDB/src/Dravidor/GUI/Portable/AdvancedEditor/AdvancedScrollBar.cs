using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// The scroll bar of the editor and the virtualizing lists. Scrolling by the user raises
	/// AdvancedScrollBarScrolled with the new value (setting Value from code does not). Line, page
	/// and wheel steps are first offered to FilterScrollBarAction; when a handler marks one
	/// handled, the bar does not take the step itself.
	/// </summary>
	public class AdvancedScrollBar : ScrollBar, IAdvancedEditorBar
	{
		/// <summary>
		/// Scales a wheel step (in notches) into the bar's units.
		/// </summary>
		public delegate void ScrollDeltaFilter(ref double delta);

		/// <summary>
		/// With a filter, a wheel notch moves the bar by the filtered amount; without one, by three
		/// small steps.
		/// </summary>
		public event ScrollDeltaFilter FilterScrollDelta;

		IVisualScrollBarOverlayModel _LeftOverlay, _RightOverlay, _MidOverlay;
		readonly ScrollBarTheme _OverlayTheme = new ScrollBarTheme();

		/// <summary>
		/// Blocks drawn in the left third of the track.
		/// </summary>
		public IVisualScrollBarOverlayModel LeftOverlay
		{
			get => _LeftOverlay;
			set { _LeftOverlay = value; InvalidateVisual(); }
		}

		public IVisualScrollBarOverlayModel RightOverlay
		{
			get => _RightOverlay;
			set { _RightOverlay = value; InvalidateVisual(); }
		}

		public IVisualScrollBarOverlayModel MidOverlay
		{
			get => _MidOverlay;
			set { _MidOverlay = value; InvalidateVisual(); }
		}

		public FrameworkElement Control => this;

		public PortableDirection Edge => Orientation == System.Windows.Controls.Orientation.Vertical ? PortableDirection.Right : PortableDirection.Bottom;

		public int Order => 0;

		public AdvancedScrollBar()
		{
			Minimum = 0;
			Scroll += (s, e) => AdvancedScrollBarScrolled?.Invoke(this, new AdvancedScrollBarScrolledEventArgs(e.NewValue));
			CommandManager.AddPreviewExecutedHandler(this, OnPreviewCommandExecuted);
		}

		public double MaxValue
		{
			get => Maximum;
			set => Maximum = value;
		}

		public event EventHandler<AdvancedScrollBarScrolledEventArgs> AdvancedScrollBarScrolled;
		public event EventHandler<ScrollBarActionEventArgs> FilterScrollBarAction;

		static ScrollBarActions TranslateCommand(ICommand command)
		{
			if (command == LineUpCommand || command == LineLeftCommand)
				return ScrollBarActions.SmallMinus;
			if (command == LineDownCommand || command == LineRightCommand)
				return ScrollBarActions.SmallPlus;
			if (command == PageUpCommand || command == PageLeftCommand)
				return ScrollBarActions.ViewportMinus;
			if (command == PageDownCommand || command == PageRightCommand)
				return ScrollBarActions.ViewportPlus;
			return ScrollBarActions.None;
		}

		bool OfferAction(ScrollBarActions kind, int delta)
		{
			var args = new ScrollBarActionEventArgs(kind, delta);
			FilterScrollBarAction?.Invoke(this, args);
			return args.Handled;
		}

		void OnPreviewCommandExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			var kind = TranslateCommand(e.Command);
			// A handled step never reaches the bar's own command handler.
			if (kind != ScrollBarActions.None && OfferAction(kind, 0))
				e.Handled = true;
		}

		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			base.OnMouseWheel(e);
			if (e.Handled || e.Delta == 0)
				return;
			// Turning the wheel away from the user (positive delta) moves toward the start.
			var kind = e.Delta > 0 ? ScrollBarActions.WheelMinus : ScrollBarActions.WheelPlus;
			if (!OfferAction(kind, Math.Abs(e.Delta)))
			{
				// Unhandled, the bar moves three small steps per notch, or what the filter makes of
				// the notches.
				double step = (double)e.Delta / Mouse.MouseWheelDeltaForOneLine;
				if (FilterScrollDelta != null)
					FilterScrollDelta(ref step);
				else
					step *= SmallChange * 3;
				double newValue = Math.Max(Minimum, Math.Min(Maximum, Value - step));
				if (newValue != Value)
				{
					Value = newValue;
					AdvancedScrollBarScrolled?.Invoke(this, new AdvancedScrollBarScrolledEventArgs(newValue));
				}
			}
			e.Handled = true;
		}

		/// <summary>
		/// The overlays go over the track (the bar minus its two square arrow buttons), side by side
		/// across it: left, middle and right third.
		/// </summary>
		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);
			bool vertical = Orientation == System.Windows.Controls.Orientation.Vertical;
			double across = vertical ? ActualWidth : ActualHeight;
			double along = (vertical ? ActualHeight : ActualWidth) - 2 * across;
			if (along <= 0 || across <= 0)
				return;
			int logicalSize = (int)Math.Ceiling(Maximum - Minimum + ViewportSize);
			var overlays = new[] { _LeftOverlay, _MidOverlay, _RightOverlay };
			for (int i = 0; i < overlays.Length; i++)
			{
				if (overlays[i] == null)
					continue;
				double third = across / 3;
				foreach (var block in overlays[i].GetHighlightBlocks((int)along, logicalSize, _OverlayTheme))
				{
					var rect = vertical
						? new Rect(third * i, across + block.Start, third, Math.Max(1, block.Length))
						: new Rect(across + block.Start, third * i, Math.Max(1, block.Length), third);
					DrawOverlayBlock(drawingContext, rect, block.Attributes);
				}
			}
		}

		/// <summary>
		/// Draws one overlay block (ScrollBarHighlightBlock) into the given rectangle.
		/// </summary>
		public static void DrawOverlayBlock(DrawingContext drawingContext, Rect rect, ScrollBarBlockAttributes attributes)
		{
			if (attributes.Brush == null || rect.Width <= 0 || rect.Height <= 0)
				return;
			if (attributes.Outline)
				drawingContext.DrawRectangle(null, new Pen(attributes.Brush, 1), new Rect(rect.X + 0.5, rect.Y + 0.5, Math.Max(0, rect.Width - 1), Math.Max(0, rect.Height - 1)));
			else
				drawingContext.DrawRectangle(attributes.Brush, null, rect);
		}

		/// <summary>
		/// Folds two diff kinds that share one row of the bar: None gives way to the other kind,
		/// equal kinds stay as they are and two different kinds make Mixed.
		/// </summary>
		public static DiffOverlayType CombineDiffOverlayTypes(DiffOverlayType x, DiffOverlayType y)
		{
			if (x == DiffOverlayType.None || x == y)
				return y;
			if (y == DiffOverlayType.None)
				return x;
			return DiffOverlayType.Mixed;
		}

		/// <summary>
		/// Gives each diff kind of a reviewed change the brush that the theme's common colors hold
		/// for it (registered by ThemeColorRegistrar); blocks sharing a row are folded by
		/// CombineDiffOverlayTypes.
		/// </summary>
		public class DiffOverlayAttributeManager : IScrollBarBlockAttributeManager<DiffOverlayType>
		{
			readonly Theming.EnumColorManager _Colors;

			public DiffOverlayAttributeManager(Theming.EnumColorManager colors)
			{
				_Colors = colors;
			}

			public ScrollBarBlockAttributes GetAttributesForType(DiffOverlayType type)
			{
				return new ScrollBarBlockAttributes(_Colors?.GetColorsForEnum<DiffOverlayType>()?.GetBrush(type), false);
			}

			public DiffOverlayType CombineValues(DiffOverlayType x, DiffOverlayType y) => CombineDiffOverlayTypes(x, y);
		}
	}
}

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
	public class AdvancedScrollBar : ScrollBar
	{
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
				// Unhandled, the bar moves three small steps per notch.
				double step = SmallChange * 3 * e.Delta / Mouse.MouseWheelDeltaForOneLine;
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
	}
}

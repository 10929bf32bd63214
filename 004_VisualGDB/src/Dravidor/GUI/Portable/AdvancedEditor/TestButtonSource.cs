/*
 * Test element source for the inline-elements layout pass that adds a clickable button around
 * certain lines. A button goes above lines containing "public class" and below lines containing
 * "override string ToString()". Each pass gets a new, stateless Scope, and a presenter already
 * created for a line is returned unchanged. The button shows a coloured bar, red for top-margin
 * placement and blue for bottom-margin placement, and pops up a message box when clicked.
 */
using Dravidor.GUI.Portable.AdvancedEditor.DCIS;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	public class TestButtonSource : IAdvancedEditorElementSource
	{
		public IScheduledEditorElementSource BeginLayoutPass(IDocumentLayoutBuildingContext ctx)
		{
			return new Scope();
		}

		class Scope : IScheduledEditorElementSource
		{
			public AdvancedEditorLayoutPass Pass => AdvancedEditorLayoutPass.InlineElements;

			public ILineElementPresenter CreateLineRelatedElement(ILineLayoutBuildingContext ctx, ILineElementPresenter existingPresenter)
			{
				// Reusing the existing presenter keeps the same button instance across layout
				// passes.
				if (existingPresenter != null)
					return existingPresenter;
				// This check runs first, so a line matching both texts gets only the top-margin
				// button.
				if (ctx.Line.ToString().Contains("public class"))
					return new ButtonPresenter(ctx.InteractiveControlsLayer, LineElementLayoutKind.TopMargin);
				if(ctx.Line.ToString().Contains("override string ToString()"))
					return new ButtonPresenter(ctx.InteractiveControlsLayer, LineElementLayoutKind.BottomMargin);
				return null;
			}

			public void Dispose()
			{
			}
		}

		class ButtonPresenter : ILineElementPresenter, IInteractiveLineElementPresenter
		{
			Button _Button = new Button();
			public ButtonPresenter(ILineRelatedElementDestination destination, LineElementLayoutKind kind)
			{
				Destination = destination;
				LayoutKind = kind;
				_Button.Content = new Rectangle
				{
					Fill = kind == LineElementLayoutKind.BottomMargin ? Brushes.Blue : Brushes.Red,
					Margin = new Thickness(5),
					Height = 4,
					Width = 100
				};
				_Button.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
				// The left indent depends on placement: 100 for bottom margin, 20 for top margin.
				_Button.Margin = new Thickness(kind == LineElementLayoutKind.BottomMargin ? 100 : 20, 0, 0, 0);
				_Button.Click += (s, e) => { MessageBox.Show("It's interactive!"); };
			}

			public UIElement Control => _Button;

			public LineElementLayoutKind LayoutKind { get; }
			public ILineRelatedElementDestination Destination { get; }

			public void ArrangeOnLayer(ILineLayoutBuildingContext ctx, LineElementBounds bounds)
			{
				bounds.Apply(_Button);
			}

			public Size Measure(Size availableSize)
			{
				// Measured with an unbounded size, so the result is the button's natural size
				// whatever availableSize is.
				_Button.Measure(new Size(double.MaxValue, double.MaxValue));
				return _Button.DesiredSize;
			}
		}
	}
}

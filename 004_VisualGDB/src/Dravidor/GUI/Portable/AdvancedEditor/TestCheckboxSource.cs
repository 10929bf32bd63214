/*
 * Test element source for the inline-elements layout pass. It places an inline checkbox on any
 * line whose text contains "override". Each pass creates a stateless Scope, and a presenter
 * already attached to a line is returned as is, so the same checkbox persists across passes.
 */
using Dravidor.GUI.Portable.AdvancedEditor.DCIS;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	public class TestCheckboxSource : IAdvancedEditorElementSource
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
				// Returning the existing presenter keeps the checkbox and its checked state across
				// layout passes.
				if (existingPresenter != null)
					return existingPresenter;
				if (ctx.Line.ToString().Contains("override"))
					return new CheckboxPresenter(ctx.InteractiveControlsLayer);
				return null;
			}

			public void Dispose()
			{
			}
		}

		class CheckboxPresenter : ILineElementPresenter, IInteractiveLineElementPresenter
		{
			CheckBox _CheckBox = new CheckBox();
			public CheckboxPresenter(ILineRelatedElementDestination destination)
			{
				Destination = destination;
			}

			public UIElement Control => _CheckBox;

			public LineElementLayoutKind LayoutKind => LineElementLayoutKind.Inline;

			public ILineRelatedElementDestination Destination { get; }

			public void ArrangeOnLayer(ILineLayoutBuildingContext ctx, LineElementBounds bounds)
			{
				bounds.Apply(_CheckBox);
			}

			public Size Measure(Size availableSize)
			{
				// Measured against an unbounded size, so the returned size is the checkbox's
				// natural size regardless of availableSize.
				_CheckBox.Measure(new Size(double.MaxValue, double.MaxValue));
				return _CheckBox.DesiredSize;
			}
		}
	}
}

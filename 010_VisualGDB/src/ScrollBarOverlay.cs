/*
 * Paints the highlight blocks of a scroll-bar overlay model onto a WPF element that is at least 6
 * units wide. On each render, the model maps the current line count from the callback onto the
 * element's pixel height. Each returned block is drawn across the full width, from its start for
 * its length.
 */
using System;
using System.Windows;
using System.Windows.Media;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;

class ScrollBarOverlay : FrameworkElement
{
	IVisualScrollBarOverlayModel _Overlay;
	private readonly Func<int> _LinesProvider;
	readonly ScrollBarTheme _Theme = new ScrollBarTheme();
	public ScrollBarOverlay(IVisualScrollBarOverlayModel overlay, Func<int> linesProvider)
	{
		_Overlay = overlay;
		_LinesProvider = linesProvider;
		MinWidth = 6;
	}

	protected override void OnRender(DrawingContext drawingContext)
	{
		var blocks = _Overlay.GetHighlightBlocks((int)ActualHeight, _LinesProvider(), _Theme);
		int width = (int)ActualWidth;
		foreach (var block in blocks.EnsureNotNull())
		{
			AdvancedScrollBar.DrawOverlayBlock(drawingContext, new Rect(0, block.Start, width, block.Length), block.Attributes);
		}

		base.OnRender(drawingContext);
	}
}

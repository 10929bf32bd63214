using System;
using System.Windows;
using Dravidor.GUI.Portable.AdvancedEditor;

namespace GardaTec.Editor
{
	/// <summary>
	/// Underlines the text of each log line that refers to a place in a source file (its record's
	/// RelatedLocation); a click on the line's link opens that place through the host.
	/// </summary>
	public class BuildLogHyperlinkSource : IAdvancedEditorElementSource
	{
		readonly IHyperlinkSourceHost _Host;

		public BuildLogHyperlinkSource(IHyperlinkSourceHost host)
		{
			_Host = host;
		}

		public IScheduledEditorElementSource BeginLayoutPass(IDocumentLayoutBuildingContext ctx)
		{
			return new LayoutPass(_Host);
		}

		class LayoutPass : IScheduledEditorElementSource, IDisposable
		{
			readonly IHyperlinkSourceHost _Host;

			public LayoutPass(IHyperlinkSourceHost host)
			{
				_Host = host;
			}

			public AdvancedEditorLayoutPass Pass => AdvancedEditorLayoutPass.AfterInlineElements;

			public ILineElementPresenter CreateLineRelatedElement(ILineLayoutBuildingContext ctx, ILineElementPresenter existingPresenter)
			{
				if (!(ctx.Line is DocumentLine line))
					return null;
				var location = _Host.TryGetLineInfo(line.LineNumber).RelatedLocation;
				if (location == null)
					return null;

				// The link underlines the line's text, in the line's own coordinates; an empty line
				// gets none.
				var area = ctx.NonWhitespaceTextAreaRelativeToLine;
				if (area.IsEmpty || area.Width <= 0)
					return null;
				var target = location.Value;
				var link = new EditorHyperlinkElement(new Rect(area.Left, area.Top, area.Width, Math.Max(0, area.Height - 1)), _Host.Foreground, (s, e) => _Host.GoToLocation(target));
				return new InteractiveLineElementPresenter<EditorHyperlinkElement>(ctx.InteractiveControlsLayer, link, LineElementLayoutKind.OverEntireText);
			}

			public void Dispose()
			{
			}
		}
	}
}

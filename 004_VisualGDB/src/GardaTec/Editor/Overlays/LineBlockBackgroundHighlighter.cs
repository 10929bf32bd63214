/*
 * Paints a full-width background behind each editor line for which the supplied provider returns a
 * brush. Each layout pass gets a LayoutPass object that holds the provider and the layout context.
 * For every line it builds at most one segment spanning the whole line area. It then either reuses
 * the previous presenter when its segments match, or creates a new one on the layer below the
 * selection highlight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Abstractions;
using System.Windows.Media;
using System.Windows;

namespace GardaTec.Editor.Overlays
{
	public class LineBlockBackgroundHighlighter : IAdvancedEditorElementSource
	{
		ILineBackgroundBrushProvider _Provider;

		public LineBlockBackgroundHighlighter(ILineBackgroundBrushProvider provider)
		{
			_Provider = provider;
		}

		public IScheduledEditorElementSource BeginLayoutPass(IDocumentLayoutBuildingContext ctx)
		{
			return new LayoutPass(_Provider, ctx);
		}

		class LayoutPass : IScheduledEditorElementSource, IDisposable
		{
			ILineBackgroundBrushProvider _Provider;
			IDocumentLayoutBuildingContext _Ctx;

			public LayoutPass(ILineBackgroundBrushProvider provider, IDocumentLayoutBuildingContext ctx)
			{
				_Provider = provider;
				_Ctx = ctx;
			}

			public AdvancedEditorLayoutPass Pass => AdvancedEditorLayoutPass.AfterInlineElements;


			public ILineElementPresenter CreateLineRelatedElement(ILineLayoutBuildingContext ctx, ILineElementPresenter existingPresenter)
			{
				// Lines that are not DocumentLine instances, or a missing provider, get no
				// presenter at all.
				if (!(ctx.Line is DocumentLine sle) || _Provider == null)
					return null;

				var Blocks = new List<BackgroundHighlightPresenter.BackgroundSegment>();
				var brush = _Provider.GetBackgroundBrush(sle);

				if (brush != null)
					Blocks.Add(new BackgroundHighlightPresenter.BackgroundSegment(0, (int)ctx.EntireAreaRelativeToLine.Width, brush));

				if (Blocks.Count > 0)
				{
					var bounds = ctx.InlineAreaRelativeToLine;
					// Reuse needs equal segment lists and the existing presenter's own acceptance
					// of the new inline bounds; otherwise a fresh presenter replaces it.
					if (existingPresenter is BackgroundHighlightPresenter p && p.Blocks.SequenceEqual(Blocks) && p.TryReuseExistingElement(bounds))
						return existingPresenter;
					else
						return new BackgroundHighlightPresenter(ctx.BelowSelectionHighlightLayer, bounds, Blocks, false, null);
				}
				else
					return null;
			}

			public void Dispose()
			{
			}
		}

		public interface ILineBackgroundBrushProvider
		{
			Brush GetBackgroundBrush(DocumentLine line);
		}
	}
}

/*
 * Draws clickable underlines under reference tokens in editor lines and passes clicks on to a
 * callback. Each document layout gets a layout pass. For each line, the pass collects token spans
 * of the primary kind, converts their start and end offsets to pixel positions, and keeps one
 * segment per span that stays on a single visual sub-line. A presenter places one hand-cursor
 * control per segment on the interactive controls layer. The presenter is reused when the new
 * segment list equals its own. Clicks reach the abstract handler, and the concrete subclass
 * forwards only reference markers to its callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Abstractions;
using System.Windows.Input;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Services;

namespace GardaTec.Editor
{
	public abstract class TagBasedLinkSource : IAdvancedEditorElementSource
	{
		protected abstract void HandleClick(TokenSpan pinnedRef);
		/// <summary>
		/// Overriding this to return true makes BeginLayoutPass return null, so no link elements
		/// are built for that pass.
		/// </summary>
		protected virtual bool ShouldSkip()
		{
			return false;
		}
		public IScheduledEditorElementSource BeginLayoutPass(IDocumentLayoutBuildingContext ctx)
		{
			if (ShouldSkip())
				return null;
			return new LayoutPass(this, ctx);
		}

		public struct Segment
		{
			public readonly int Start, End;
			public readonly int Y, Height;
			public readonly TokenSpan Reference;
			public readonly Brush Brush;

			/// <summary>
			/// An end below the start is clamped to the start, so a segment's width is never
			/// negative; for example, start 40 and end 30 give a zero-width segment at x 40.
			/// </summary>
			public Segment(int start, int end, int y, int height, TokenSpan reference, Brush brush)
			{
				if (end < start)
					end = start;

				Start = start;
				End = end;
				Y = y;
				Height = height;
				Reference = reference;
				Brush = brush;
			}
		}

		private class LayoutPass : IScheduledEditorElementSource
		{
			TagBasedLinkSource _Source;
			private IDocumentLayoutBuildingContext _Ctx;

			public LayoutPass(TagBasedLinkSource source, IDocumentLayoutBuildingContext ctx)
			{
				_Source = source;
				_Ctx = ctx;
			}

			public AdvancedEditorLayoutPass Pass => AdvancedEditorLayoutPass.AfterInlineElements;

			public ILineElementPresenter CreateLineRelatedElement(ILineLayoutBuildingContext ctx, ILineElementPresenter existingPresenter)
			{
				// Keeps only primary-kind tokens whose value is a TokenSpan; if GetTokens returns
				// null the chain yields null, which IsNullOrEmpty also rejects.
				var refs = (ctx.Line as EditorLine).GetTokens()?.Where(r => r.EventType == ItemKind.Primary)?.Select(r => r.Value)?.OfType<TokenSpan>()?.ToArray();
				if (refs.IsNullOrEmpty())
					return null;

				// The list is created lazily, so a line whose spans all get skipped returns null
				// instead of an empty presenter.
				List<Segment> segments = null;

				foreach (var r in refs.EnsureNotNull())
				{
					var start = ctx.Line.GetTokenAt(r.StartAnchor.Coordinates.CharOffset, OffsetSide.Start);
					var end = ctx.Line.GetTokenAt(r.EndAnchor.Coordinates.CharOffset, OffsetSide.End);
					if (!start.IsValid || !end.IsValid)
						continue;

					var startInLine = ctx.StructuredPositionToPixels(start.Element, start.Offset);
					var endInLine = ctx.StructuredPositionToPixels(end.Element, end.Offset);

					// A segment is a single rectangle, so a span that wraps onto another visual
					// sub-line can't be drawn and is dropped.
					if (startInLine.SubLine != endInLine.SubLine)
						continue; //In reality, we do not want to handle multi-line reports.

					if (segments == null)
						segments = new List<Segment>();

					// Pixel X values are truncated to int, and the rectangle takes its top and
					// height from the start position; the underline colour comes from the span's
					// classification key.
					segments.Add(new Segment((int)startInLine.X, (int)endInLine.X, startInLine.Y, startInLine.BaseHeight, r, _Ctx.TryGetBrushForTokenType(r.ClassificationKey)));
				}

				if (segments == null)
					return null;

				// Equality here is the default struct field comparison across all six fields, so
				// any moved coordinate or changed brush forces a new presenter.
				if ((existingPresenter as LinkPresenter)?.MatchesSegments(segments) ?? false)
					return existingPresenter;
				return new LinkPresenter(_Source, ctx.InteractiveControlsLayer, segments);
			}

			public void Dispose()
			{

			}
		}

		public class LinkPresenter : ILineElementPresenter, IInteractiveLineElementPresenter
		{
			private readonly TagBasedLinkSource _Source;
			private List<Segment> _Segments;
			private readonly BaseControl _Control;

			public LinkPresenter(TagBasedLinkSource source, ILineRelatedElementDestination interactiveControlsLayer, List<Segment> segments)
			{
				_Segments = segments;
				_Control = new BaseControl();
				foreach (var s in segments)
					_Control.AddChild(new LinkControl(this, s));

				_Source = source;
				Destination = interactiveControlsLayer;
			}

			public LineElementLayoutKind LayoutKind => LineElementLayoutKind.OverEntireText;

			public ILineRelatedElementDestination Destination { get; }

			public UIElement Control => _Control;

			public void ArrangeOnLayer(ILineLayoutBuildingContext ctx, LineElementBounds bounds)
			{
				bounds.Apply(_Control, Destination);
			}

			public Size Measure(Size availableSize)
			{
				return availableSize;
			}

			class BaseControl : PortableSimpleControlWithChildren
			{
				public void AddChild(LinkControl control)
				{
					Children.Add(control);
				}

				/// <summary>
				/// Each child is placed at its own segment's pixel rectangle, independent of the
				/// size passed in.
				/// </summary>
				protected override Size ArrangeOverride(Size finalSize)
				{
					foreach (var c in Children.OfType<LinkControl>())
					{
						var width = c.Segment.End - c.Segment.Start;
						if (width < 0)
							width = 0;

						c.Arrange(new Rect(c.Segment.Start, c.Segment.Y, width, c.Segment.Height));
					}
					return base.ArrangeOverride(finalSize);
				}
			}

			class LinkControl : UserControl
			{
				private readonly LinkPresenter _LinkPresenter;
				public readonly Segment Segment;
				public LinkControl(LinkPresenter linkPresenter, Segment segment)
				{
					Cursor = Cursors.Hand;
					_LinkPresenter = linkPresenter;
					Segment = segment;
				}

				protected override void OnRender(DrawingContext drawingContext)
				{
					base.OnRender(drawingContext);
					// The transparent fill makes the whole rectangle hit-testable in WPF, so a
					// click anywhere over the text reaches OnMouseUp, not only a click on the
					// underline.
					drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
					// The 1-pixel line sits half a pixel below the bottom edge, so it lands on a
					// whole pixel row.
					drawingContext.DrawLine(new Pen(Segment.Brush, 1), new Point(0, ActualHeight + 0.5), new Point(ActualWidth, ActualHeight + 0.5));
				}

				protected override void OnMouseUp(MouseButtonEventArgs e)
				{
					base.OnMouseUp(e);
					// Exceptions from the click handler are reported instead of propagating out of
					// WPF input handling.
					try { _LinkPresenter._Source.HandleClick(Segment.Reference); }
					catch (Exception ex) { PortableGUIService.ReportException(this, ex); }
				}
			}

			public void OnRemovedFromEditor()
			{
			}

			internal bool MatchesSegments(List<Segment> segments)
			{
				return _Segments.SequenceEqual(segments);
			}
		}
	}

	public class ReportLinkElementSource : TagBasedLinkSource
	{
		private Action<ReferenceClickedEventArgs> _ClickHandler;

		public ReportLinkElementSource(Action<ReferenceClickedEventArgs> clickHandler)
		{
			_ClickHandler = clickHandler;
		}

		protected override void HandleClick(TokenSpan pinnedRef)
		{
			// Spans of any other type, or a null callback, make the click do nothing.
			if (pinnedRef is AIReplyDocument.ReferenceMarker rr)
				_ClickHandler?.Invoke(new ReferenceClickedEventArgs(rr.Reference));
		}
	}

	public class ReferenceClickedEventArgs : EventArgs
	{
		public AIReplyDocument.ReferenceValue Reference { get; }

		public ReferenceClickedEventArgs(AIReplyDocument.ReferenceValue reference)
		{
			Reference = reference;
		}
	}
}

/*
 * Lays out and draws the visuals of single editor lines, plus the caret and the vertical splitter.
 * LinePresenter.DoLayout collects element presenters from the view and from external scopes, wraps
 * each in a holder and places them in phases. The phases are top margins, inline elements
 * (optionally wrapped into sublines), bottom margins, final adjustments, spanning elements and
 * side bars, then removal of elements from older generations. The resulting LineLayoutPass is kept
 * as _LastLayoutPass and answers later caret, hit-test and pixel queries. LineContentPresenter
 * holds the line's scrolled offset and active-area clip, which TranslateRect applies to rectangles
 * meant for other layers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls;
using Dravidor.GUI.Portable.AttachedProperties;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	public partial class AdvancedEditorPresenter : PortableSimpleControlWithChildren, IEditorHost3, IEditorSurface, IElementWithFocusHook, IDebuggerTipPopupHost
	{
		private partial class CaretPresenter : PortableDrawingVisualInvisibleToHitTest
		{
			public CaretPresenter(AdvancedEditorPresenter editor, double width, double height)
			{
				_Editor = editor;
				Width = width;
				Height = height;
			}

			public Brush LastUsedBrush { get; private set; }

			/// <summary>
			/// Fills a Width by Height rectangle at the origin with the editor's current
			/// foreground, and records that brush in LastUsedBrush.
			/// </summary>
			public override void Render(DrawingContext context)
			{
				LastUsedBrush = _Editor.Foreground;
				context.DrawRectangle(LastUsedBrush, null, new Rect(0, 0, Width, Height));
			}
		}

		/// <summary>
		/// Describes the splitter geometry; IsMatch compares every field, including both lists
		/// element by element.
		/// </summary>
		public class SplitLineSummary
		{
			public List<int> HorizontalSplitPositions = new List<int>();
			public List<Segment> VerticalSplitSegments = new List<Segment>();
			public int TotalWidth;
			public int VerticalSplitterPosition;
			public int VerticalSplitterThickness;
			public struct Segment
			{
				public int Start;
				public int End;

				public Segment(int start, int end)
				{
					Start = start;
					End = end;
				}
			}

			/// <summary>
			/// Merges a segment that continues the last one instead of adding it. For example,
			/// (0,20) then (20,35) leaves a single (0,35), while a following (40,50) is added
			/// separately because 35 differs from 40. Only the last segment is checked, so segments
			/// appended out of order are not merged.
			/// </summary>
			public void AppendVerticalSegment(int start, int end)
			{
				if (VerticalSplitSegments.Count > 0 && VerticalSplitSegments.Last().End == start)
					VerticalSplitSegments[VerticalSplitSegments.Count - 1] = new Segment(VerticalSplitSegments[VerticalSplitSegments.Count - 1].Start, end);
				else
					VerticalSplitSegments.Add(new Segment(start, end));
			}

			public bool IsMatch(SplitLineSummary obj)
			{
				// Segment is a struct without its own equality, so SequenceEqual falls back to
				// default value equality over Start and End. A null argument fails the pattern and
				// returns false.
				if (obj is SplitLineSummary s)
					return TotalWidth == s.TotalWidth && VerticalSplitterPosition == s.VerticalSplitterPosition && VerticalSplitterThickness == s.VerticalSplitterThickness
						&& HorizontalSplitPositions.SequenceEqual(s.HorizontalSplitPositions)
						&& VerticalSplitSegments.SequenceEqual(s.VerticalSplitSegments);
				return false;
			}
		}

		private class SplitLinePresenter : PortableDrawingVisualInvisibleToHitTest
		{
			private AdvancedEditorTheme _Theme;
			public readonly SplitLineSummary Lines;

			public SplitLinePresenter(AdvancedEditorTheme theme, SplitLineSummary lines)
			{
				_Theme = theme;
				Lines = lines;
			}

			public override void Render(DrawingContext context)
			{
				// The pen is created on each render, so theme colour or thickness changes take
				// effect on the next redraw.
				var pen = new Pen(_Theme.VerticalSplitterColor, _Theme.VerticalSplitterThickness);
				foreach (var segment in Lines.VerticalSplitSegments)
				{
					// The extra half unit centres a one-pixel line on a single pixel column
					// instead of straddling two.
					context.DrawLine(pen, new Point(Lines.VerticalSplitterPosition + 0.5, segment.Start), new Point(Lines.VerticalSplitterPosition + 0.5, segment.End));
				}
			}
		}

		private class LineContentPresenter : StaticContentLayer
		{
			/// <summary>
			/// Hiding Offset behind an error-level Obsolete makes direct use a compile error for
			/// callers; the class itself still reads and writes base.Offset.
			/// </summary>
			[Obsolete("Use OffsetRelativeToEditor instead", true)]
			public new Vector Offset { get => base.Offset; set => base.Offset = value; }

			public Vector OffsetRelativeToEditor => base.Offset;

			private bool _HasClip;
			/// <summary>
			/// The x offset is the text area's left edge minus the horizontal scroll, so content
			/// moves left as scrolling grows. For example, Left 40 and scroll 100 give x -60.
			/// </summary>
			public void SetOffsetAndClip(LayoutPassClip clip, double y)
			{
				base.Offset = new Vector(clip.TextAreaBounds.Left - clip.XScrollOffset, y);
				if (clip.HasClip)
				{
					// The clip is in content coordinates, so adding XScrollOffset cancels the
					// scroll shift. With ActiveAreaStart 0 and scroll 100, the clip begins at
					// content x 100, which lands on screen at -60 + 100 = 40, the text area's left
					// edge.
					var r = new Rect(clip.ActiveAreaStart + clip.XScrollOffset, 0, clip.ActiveAreaEnd - clip.ActiveAreaStart, clip.TextAreaBounds.Height);
					// The existing geometry is updated in place rather than reallocated when this
					// method created it earlier; _HasClip tracks that.
					if (_HasClip && Clip is RectangleGeometry geo)
						geo.Rect = r;
					else
					{
						_HasClip = true;
						Clip = new RectangleGeometry(r);
					}
				}
				else
				{
					// Clip is reset only when this method had set it, so a clip-free pass does not
					// reassign Clip every time.
					if (_HasClip)
					{
						_HasClip = false;
						Clip = null;
					}
				}
			}

			public double RelativeX => base.Offset.X;
			public double RelativeY => base.Offset.Y;
		}

		private class MultiViewLineContext
		{
		}

		private class Rebuilder : ILayoutRebuildingRequestor
		{
			private AdvancedEditorPresenter _AdvancedEditorPresenter;

			public Rebuilder(AdvancedEditorPresenter advancedEditorPresenter)
			{
				_AdvancedEditorPresenter = advancedEditorPresenter;
			}

			/// <summary>
			/// Turns any layout rebuild request from an element into a full editor invalidation.
			/// </summary>
			public void InvalidateEditorLayout()
			{
				_AdvancedEditorPresenter.InvalidateEverything();
			}
		}

		private partial class LinePresenter : LinePresenterBase
		{
			/// <summary>
			/// Pairs a presenter with its per-pass layout state. InlineX and InlineWidth stay -1
			/// until the inline phase of DoLayout assigns them.
			/// </summary>
			private abstract class PresenterHolderBase : IElementPresenterHolderInternal, IPresenterHolder
			{
				private bool _IsAttached;

				public abstract bool IsBroken { get; }

				public abstract void DetachFromElement();
				public PresenterHolderBase(ILineElementPresenter presenter) { Presenter = presenter; }

				public int InlineX { get; set; } = -1;
				public int InlineWidth { get; set; } = -1;

				public ILineElementPresenter Presenter { get; }
				public int LastLayoutGeneration { get; set; }
				public int SubLineIfWrapped { get; set; }

				public override string ToString()
				{
					return Presenter.ToString();
				}

				/// <summary>
				/// Attachment happens once. If the destination is not an internal destination, or
				/// it refuses, false is returned and a later call tries again.
				/// </summary>
				public bool EnsureIsAttachedToDestination()
				{
					if (_IsAttached)
						return true;
					if (Presenter.Destination is ILineRelatedElementDestinationInternal destination && destination.AttachPresenter(this))
					{
						_IsAttached = true;
						return true;
					}
					return false;
				}
			}

			public void DetachFromLine()
			{
				// Clears the line's back-reference and then cleans up with null, rather than the
				// generation number that DoLayout passes.
				Line.Presenter = null;
				InlinePresenter.CleanupElementsOutsideGeneration(null);
			}

			internal int Generation;
			private readonly AdvancedEditorPresenter _Editor;

			public IInstructionNode Line { get; }
			public LineContentPresenter InlinePresenter;

			public LinePresenter(AdvancedEditorPresenter editor, IInstructionNode line)
			{
				InlinePresenter = new LineContentPresenter();
				_Editor = editor;
				Line = line;
			}

			public override string ToString()
			{
				return string.Format("{0} (y={1})", Line, InlinePresenter.RelativeY);
			}

			/// <summary>
			/// Ties a presenter to a LineElement through the element's ExtensionData; the holder
			/// counts as broken once ExtensionData points anywhere else.
			/// </summary>
			private class LineElementPresenterHolder : PresenterHolderBase
			{
				public readonly LineElement Element;
				public readonly int ThemeGeneration;
				public readonly LinePresenter OwningLinePresenter;
				private ExternalInvalidationReason _ExternalInvalidationReason;

				public override bool IsBroken => Element.ExtensionData != this;

				public LineElementPresenterHolder(LinePresenter line, LineElement element, ILineElementPresenter presenter, int themeGeneration) : base(presenter)
				{
					OwningLinePresenter = line;
					Element = element;
					ThemeGeneration = themeGeneration;
				}

				public override void DetachFromElement()
				{
					// The ownership check keeps a holder from detaching a newer holder that has
					// since replaced it on the element.
					if (Element.ExtensionData == this)
						Element.ExtensionData = null;
				}

				internal void OnInvalidatedExternally(ExternalInvalidationReason reason)
				{
					// Records the reason before detaching, after which IsBroken reports true.
					_ExternalInvalidationReason = reason;
					DetachFromElement();
				}
			}

			/// <summary>
			/// Occupies slot Index of the owning line's _ExternalElements. It counts as broken when
			/// that slot holds another holder or the array is null, because the null-conditional
			/// result then differs from this.
			/// </summary>
			private class ExternalElementPresenterHolder : PresenterHolderBase
			{
				private readonly LinePresenter _Line;
				public int Index;
				public readonly ILineElementPresenter Element;
				public override bool IsBroken => _Line._ExternalElements?.TryGet(Index) != this;

				public ExternalElementPresenterHolder(LinePresenter line, int slot, ILineElementPresenter presenter) : base(presenter)
				{
					_Line = line;
					Index = slot;
					Element = presenter;
				}

				public override void DetachFromElement()
				{
					// Clears the slot only while this holder still owns it.
					if (_Line._ExternalElements.TryGet(Index) == this)
						_Line._ExternalElements[Index] = null;
				}
			}

			/// <summary>
			/// One slot per scope of the layout pass. DoLayout only grows the array;
			/// OnCustomElementSourceDeleted shrinks it.
			/// </summary>
			ExternalElementPresenterHolder[] _ExternalElements;

			public int Height { get; private set; }
			public int TopMargin { get; private set; }

			public int BaseHeight => _Editor.GlyphFactory.LineHeight;

			LineLayoutPass _LastLayoutPass;

			public ILayoutRebuildingRequestor Rebuilder => _Editor._Rebuilder;

			private partial class LineLayoutPass : ILineLayoutBuildingContext, ILineLayoutSummary
			{
				public readonly int Generation;
				private readonly int _TopBarHeight;
				private LinePresenter _Line;
				/// <summary>
				/// Holders are kept in insertion order, and each phase of DoLayout filters
				/// AllHolders by layout kind, so insertion order decides placement order within a
				/// phase.
				/// </summary>
				private List<IElementPresenterHolderInternal> _Holders = new List<IElementPresenterHolderInternal>();
				public IEnumerable<IElementPresenterHolderInternal> AllHolders => _Holders;

				public ThreadPriority ViewMode { get; }

				private readonly bool _IsStale;

				private readonly double _ActiveAreaStart, _ActiveAreaEnd;

				public ILayoutRebuildingRequestor Rebuilder => _Line.Rebuilder;

				public LineLayoutPass(LinePresenter linePresenter, int generation, int topBarHeight, ThreadPriority lineViewMode, double activeAreaStart, double activeAreaEnd)
				{
					Generation = generation;
					_TopBarHeight = topBarHeight;
					_ActiveAreaStart = activeAreaStart;
					_ActiveAreaEnd = activeAreaEnd;
					_Line = linePresenter;
					ViewMode = lineViewMode;
					_IsStale = false;
				}

				public bool IsOutOfActiveArea(double x)
				{
					//Allow selection outside active area when horizontal split mode is off
					if (_ActiveAreaStart <= 0 && _ActiveAreaEnd <= 0)
						return false;
					// Both bounds are inclusive. With start 100 and end 400, x 450 is outside
					// while x 100 and x 400 are inside.
					return x < _ActiveAreaStart || x > _ActiveAreaEnd;
				}

				public IInstructionNode Line => _Line.Line;
				private Rect _InlineAreaRelativeToLine;
				public Rect InlineAreaRelativeToLine => _InlineAreaRelativeToLine;
				private Rect _InlineAreaWithMarginsRelativeToLine;
				public Rect EntireAreaRelativeToLine => _InlineAreaWithMarginsRelativeToLine;

				/// <summary>
				/// Shifts the inline rectangle by the line's offset and subtracts the top bar
				/// height, which DoLayout passes as the text area's top edge.
				/// </summary>
				public Rect InlineRectangleRelativeToTextArea => _InlineAreaRelativeToLine.WithOffset(_Line.InlinePresenter.OffsetRelativeToEditor - new Vector(0, _TopBarHeight));

				public Rect NonWhitespaceTextAreaRelativeToLine { get; private set; }

				public ILineRelatedElementDestination InteractiveControlsLayer => _Line._Editor._OverlayLayer;
				public ILineRelatedElementDestination BelowSelectionHighlightLayer => _Line._Editor._TextArea.U2_CustomTextHighlights;

				public ILineRelatedElementDestination DebuggerHighlightsLayer => _Line._Editor._TextArea.U3_DebuggerHighlights;

				public ILineRelatedElementDestination SelectionHighlightLayer => _Line._Editor._TextArea.U4_SelectionHighlights;

				public ILineRelatedElementDestination StaticOverlayLayer => _Line._Editor._TextArea.OverlayLayer;

				public SubLinesSummary SubLines { get; private set; }

				private AdvancedEditorLayoutPass _CurrentAdvancedPass;

				/// <summary>
				/// Records the final geometry once inline layout is complete and then moves the
				/// pass to the after-inline stage. With a clip, the inline area starts at the
				/// active area and is as wide as the active range plus the scroll offset. The
				/// margin rectangle grows by both margins: top 10, height 16, top margin 10 and
				/// bottom margin 4 give top 0 and height 30.
				/// </summary>
				public void OnInlineElementsPositioned(Rect finalRect, LayoutPassClip clip, int nonWhitespaceStart, int nonWhitespaceEnd, int topMargin, int bottomMargin, SubLinesSummary subLines)
				{
					SubLines = subLines;
					if (clip.HasClip)
						_InlineAreaRelativeToLine = new Rect(clip.ActiveAreaStart, finalRect.Top, clip.ActiveAreaEnd - clip.ActiveAreaStart + clip.XScrollOffset, finalRect.Height);
					else
						_InlineAreaRelativeToLine = finalRect;

					NonWhitespaceTextAreaRelativeToLine = new Rect(nonWhitespaceStart, finalRect.Top, nonWhitespaceEnd - nonWhitespaceStart, finalRect.Height);
					_InlineAreaWithMarginsRelativeToLine = new Rect(_InlineAreaRelativeToLine.Left, _InlineAreaRelativeToLine.Top - topMargin,
						_InlineAreaRelativeToLine.Width, _InlineAreaRelativeToLine.Height + topMargin + bottomMargin);
					_CurrentAdvancedPass = AdvancedEditorLayoutPass.AfterInlineElements;
				}
			}

			public ILineLayoutSummary LastLayoutSummary => _LastLayoutPass;

			/// <summary>
			/// The order matters. Top margins are placed first, then inline elements and bottom
			/// margins, then two-stage adjustments and after-inline sources, which need the final inline
			/// positions. Spanning elements and side bars come next, which need rowHeight, and
			/// cleanup is last. Returns the x just past the last inline element.
			/// </summary>
			public int DoLayout(DocumentLayoutPass pass, LayoutPassClip clip, int layoutGeneration, MultiViewLineContext mctx, ThreadPriority mode)
			{
				// Margins are measured and placed at this width.
				int effectiveWidth = clip.GetEffectiveWidth();

				var lineClip = clip.TextAreaBounds;

				// Despite the name, this is the text area's top edge; it is used as the top bar
				// height and subtracted when placing side bars.
				var topMargin = (int)lineClip.Top;

				_LastLayoutPass = new LineLayoutPass(this, layoutGeneration, topMargin, mode, clip.ActiveAreaStart, clip.ActiveAreaEnd);

				var cx = _LastLayoutPass;

				// Makes sure each scope index has a slot; existing holders keep their slots.
				if ((_ExternalElements?.Length ?? 0) < pass.Scopes.Length)
					Array.Resize(ref _ExternalElements, pass.Scopes.Length);

				// Elements from the view come first and external inline sources follow, which sets
				// the left-to-right order of inline elements.
				foreach (var element in _Editor._View.RenderLine(Line, null, 0, 1))
					cx.AddPresenterFromElement(element);
				cx.AddPresentersFromExternalSources(cx, pass.Scopes, AdvancedEditorLayoutPass.InlineElements);

				int verticalOffset = 0;

				int rightVerticalOffset = 0;

				int lineHeight = BaseHeight;

				// Top margins stack downward at full width, so verticalOffset ends as their total
				// height. For example, margins of 12 and 8 start the text rows at y 20.
				foreach (var topMarginPresenter in cx.AllHolders.Where(h => h.Presenter.LayoutKind == LineElementLayoutKind.TopMargin))
				{
					var size = topMarginPresenter.Presenter.Measure(new Size(effectiveWidth, double.MaxValue));
					var height = (int)Math.Round(size.Height);
					ArrangeElementOnLayer(topMarginPresenter, cx, TranslateRect(new Rect(0, verticalOffset, effectiveWidth, height), topMarginPresenter.Presenter.Destination, clip));
					verticalOffset += height;
				}

				int horizontalOffset = (int)clip.ActiveAreaStart;
				int? nonWhitespaceStart = null;
				int sublines = 0;
				int subLinesHeight = 0;
				List<int> subLineBreaks = null;
				foreach (var inlinePresenter in cx.AllHolders.Where(h => h.Presenter.LayoutKind == LineElementLayoutKind.Inline))
				{
					var size = inlinePresenter.Presenter.Measure(new Size(double.MaxValue, lineHeight));
					var width = (int)Math.Round(size.Width);
					var height = (int)Math.Round(size.Height);
					// Centres shorter elements in the row; a line height of 16 and an element
					// height of 12 give an offset of 2.
					var verticalInlineOffset = (lineHeight - height) / 2;
					if (pass.WrapLines)
					{
						// Starts a new subline when the element would pass the text area width.
						// With width 300, x 280 and element width 40, a break is recorded at 280,
						// x returns to the active area start and later elements move one line
						// height down.
						if (horizontalOffset + width > lineClip.Width)
						{
							subLinesHeight += lineHeight;
							(subLineBreaks = subLineBreaks ?? new List<int>()).Add(horizontalOffset);
							horizontalOffset = (int)clip.ActiveAreaStart;
							sublines++;
						}
					}
					// The first element that is not an EmptySpacePresenter sets the start of
					// non-whitespace text; if every element is whitespace it stays null and
					// becomes 0 below.
					if (!nonWhitespaceStart.HasValue && !(inlinePresenter.Presenter is EmptySpacePresenter))
						nonWhitespaceStart = horizontalOffset;
					inlinePresenter.InlineX = horizontalOffset;
					inlinePresenter.InlineWidth = width;
					inlinePresenter.SubLineIfWrapped = sublines;

					var bounds = TranslateRect(new Rect(horizontalOffset, verticalOffset + verticalInlineOffset + subLinesHeight, width, height), inlinePresenter.Presenter.Destination, clip);
					if (clip.HasClip && inlinePresenter.Presenter.Destination != InlinePresenter)
					{
						bounds.ApplyExtraClip(clip.ClipRectRelativeToLine.WithOffset(InlinePresenter.OffsetRelativeToEditor));
					}

					ArrangeElementOnLayer(inlinePresenter, cx, bounds);

					horizontalOffset += width;
				}

				// One line height per text row; two wraps with a line height of 16 give 48.
				int rowHeight = lineHeight * (sublines + 1);

				// Bottom margins stack starting below all text rows of the line.
				// rightVerticalOffset accumulates their total.
				foreach (var bottomMarginPresenter in cx.AllHolders.Where(h => h.Presenter.LayoutKind == LineElementLayoutKind.BottomMargin))
				{
					var size = bottomMarginPresenter.Presenter.Measure(new Size(effectiveWidth, double.MaxValue));
					var height = (int)Math.Round(size.Height);
					ArrangeElementOnLayer(bottomMarginPresenter, cx, TranslateRect(new Rect(0, verticalOffset + rowHeight + rightVerticalOffset, effectiveWidth, height), bottomMarginPresenter.Presenter.Destination, clip));
					rightVerticalOffset += height;
				}

				// Covers every text row below the top margins, at the full width plus the scroll
				// offset.
				var selectionRect = new Rect(0, verticalOffset, effectiveWidth + clip.XScrollOffset, rowHeight);
				// horizontalOffset, the x just past the last element on the final subline, serves
				// as the non-whitespace end and as the sublines' width.
				cx.OnInlineElementsPositioned(selectionRect, clip, nonWhitespaceStart.GetValueOrDefault(), horizontalOffset, verticalOffset, rightVerticalOffset, new SubLinesSummary(horizontalOffset, subLineBreaks));

				// Two-stage presenters adjust only here, because they need the final inline
				// positions recorded just above.
				foreach (var holder in cx.AllHolders)
				{
					if (holder.Presenter is ITwoStageLayoutableElementPresenter t)
						t.PerformFinalAdjustments(cx);
				}
				cx.AddPresentersFromExternalSources(cx, pass.Scopes, AdvancedEditorLayoutPass.AfterInlineElements);
				// Extends from y 0 through the bottom of the text rows, so spanning elements also
				// cover the top margins. For example, top 20 and height 32 give 0 to 52.
				var spanningRect = new Rect(selectionRect.Left, 0, selectionRect.Width, selectionRect.Height + selectionRect.Top);

				foreach (var spanningPresenter in cx.AllHolders.Where(h => h.Presenter.LayoutKind == LineElementLayoutKind.OverEntireText))
				{
					var size = spanningPresenter.Presenter.Measure(new Size(double.MaxValue, rowHeight));
					var t = TranslateRect(spanningRect, spanningPresenter.Presenter.Destination, clip);

					// Clipping is forced only when a clip exists and the element measured wider
					// than the area.
					if (t.HasClip && size.Width > spanningRect.Width)
						t.ForceClip = true;
					ArrangeElementOnLayer(spanningPresenter, cx, t);
				}

				foreach (var spanningPresenter in cx.AllHolders.Where(h => h.Presenter.LayoutKind == LineElementLayoutKind.SideBar))
				{
					// Side bars are placed only when their destination is a registered bar. They
					// take the bar control's desired width, and y becomes the line's offset plus
					// the top margin height minus the text area's top.
					if (_Editor._BarDestinations.TryGetValue(spanningPresenter.Presenter.Destination as ILineRelatedElementDestinationInternal, out var bar))
					{
						spanningPresenter.Presenter.Measure(new Size(double.MaxValue, rowHeight));
						var desiredSize = bar.Control.DesiredSize;
						var destinationWidth = desiredSize.Width;
						ArrangeElementOnLayer(spanningPresenter, cx, new LineElementBounds(new Rect(0, InlinePresenter.OffsetRelativeToEditor.Y + verticalOffset - topMargin, destinationWidth, rowHeight)));
					}
				}

				// Removes elements that were not laid out in this generation.
				InlinePresenter.CleanupElementsOutsideGeneration(layoutGeneration);
				// Total height is top margins plus text rows plus bottom margins, for example 20 +
				// 32 + 4 = 56.
				Height = verticalOffset + rowHeight + rightVerticalOffset;
				TopMargin = verticalOffset;
				return horizontalOffset;
			}

			void ArrangeElementOnLayer(IElementPresenterHolderInternal holder, LineLayoutPass lpass, LineElementBounds bounds)
			{
				holder.Presenter.ArrangeOnLayer(lpass, bounds);
			}

			/// <summary>
			/// Rectangles for the line's own presenter stay line-relative. Rectangles for any other
			/// destination are shifted by the line's editor offset and clipped to the active area
			/// when a clip exists.
			/// </summary>
			LineElementBounds TranslateRect(Rect rect, ILineRelatedElementDestination destination, LayoutPassClip clip)
			{
				if (destination != InlinePresenter)
				{
					rect = rect.WithOffset(InlinePresenter.OffsetRelativeToEditor);
				}
				var result = new LineElementBounds(rect);
				if (clip.HasClip && destination != InlinePresenter)
				{
					var translatedClip = clip.ClipRectRelativeToLine.WithOffset(InlinePresenter.OffsetRelativeToEditor);
					result.ApplyExtraClip(translatedClip);
				}
				return result;
			}

			public TokenMark LocatePrecedingTextElement(double x, double y, out int columnDelta)
			{
				columnDelta = 0;
				// Before any layout this returns null with columnDelta 0.
				return _LastLayoutPass?.LocatePrecedingTextElement(x, y, out columnDelta);
			}

			public InLinePosition StructuredPositionToPixels(LineElement fragment, int columnOffset)
			{
				// Before any layout this falls back to the default position.
				var result = _LastLayoutPass?.StructuredPositionToPixels(fragment, columnOffset);
				return result ?? default;
			}

			/// <summary>
			/// The caret rectangle is the line offset plus the inline position, moved down by
			/// TopMargin. It is one unit wide, or one EM wide in overwrite mode, and BaseHeight
			/// tall.
			/// </summary>
			internal DocumentLayoutPass.CaretSummary ComputeCaretLocation(CharPosition caretPos, LayoutPassClip lineClip)
			{
				var inlinePosition = StructuredPositionToPixels(caretPos.Element, caretPos.Offset);
				var location = inlinePosition.AsVector;
				var delta = new Vector(InlinePresenter.RelativeX, InlinePresenter.RelativeY) + location;

				var offset = 1.0;
				if (_Editor._CommandTarget?.Editing.IsOverwriteMode == true)
					offset = _Editor.GlyphFactory.EMSize;


				var r = new DocumentLayoutPass.CaretSummary { CaretRect = new Rect(delta.X, delta.Y + TopMargin, offset, BaseHeight) };

				// The caret is clipped out when it ends left of the active range or starts right
				// of it, both compared in scrolled content coordinates. With ActiveAreaStart 0,
				// scroll 100 and caret x 90, 91 < 100 clips it.
				if (lineClip.HasClip)
				{
					if (location.X + offset < lineClip.ActiveAreaStart + lineClip.XScrollOffset)
						r.ClippedOut = true;
					if (location.X > lineClip.ActiveAreaEnd + lineClip.XScrollOffset)
						r.ClippedOut = true;
				}
				return r;
			}

			/// <summary>
			/// Removes one scope's slot and shifts later holders down, renumbering their Index so
			/// they still own their slots. With three slots, deleting index 0 moves slots 1 and 2
			/// to 0 and 1 and leaves a length of 2. An index at or past the end is ignored.
			/// </summary>
			public void OnCustomElementSourceDeleted(int index)
			{
				if (_ExternalElements != null && index < _ExternalElements.Length)
				{
					for (int i = index; i < _ExternalElements.Length - 1; i++)
					{
						_ExternalElements[i] = _ExternalElements[i + 1];
						if (_ExternalElements[i] != null)
							_ExternalElements[i].Index = i;
					}
					Array.Resize(ref _ExternalElements, _ExternalElements.Length - 1);
				}
			}

			/// <summary>
			/// A point outside the last pass's active area is handed to the linked presenter when
			/// one is set; otherwise, and before any layout, this line answers.
			/// </summary>
			public LinePresenter SubstituteAuxiliaryLine(double x)
			{
				if (_LastLayoutPass?.IsOutOfActiveArea(x) == true)
					return LinkedPresenter ?? this;

				return this;
			}

			public LinePresenter LinkedPresenter { get; set; }
			/// <summary>
			/// Returns the view mode passed to the most recent DoLayout.
			/// </summary>
			public ThreadPriority LastViewMode => _LastLayoutPass.ViewMode;
		}
	}
}

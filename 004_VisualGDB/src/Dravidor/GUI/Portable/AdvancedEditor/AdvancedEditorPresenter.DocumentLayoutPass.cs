/*
 * Lays out the editor's visible lines in one pass and provides the small types that pass and its
 * lines rely on. DocumentLayoutPass snapshots the element sources and opens a scheduled scope for
 * each one. Its Run walks lines from the first visible line, or from an override, and stacks each
 * line presenter at a growing y offset. When a word-wrap margin cache exists, Run splits the text
 * area around a vertical splitter into two panels. The resulting PassSummary records the presented
 * lines, the caret, the horizontal scroll limit and the used height, and LayoutSummaryWrapper
 * exposes its per-line results. Inside one line, LineLayoutPass turns elements into presenters
 * kept in holders that are rebuilt after a theme or owner change, and maps pixels to elements once
 * inline positions exist.
 */
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Services;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	public partial class AdvancedEditorPresenter : PortableSimpleControlWithChildren, IEditorHost3, IEditorSurface, IElementWithFocusHook, IDebuggerTipPopupHost
	{
		/// <summary>
		/// Keeps a wheel offset that was requested but not applied, so a later scroll can add it.
		/// For example, OnScrollingDeferred((0,100),(0,103)) stores (0,3), and
		/// ApplyAccumulatedOffset with (0,100) then yields (0,103).
		/// </summary>
		private struct ScrollingFractionAccumulator
		{
			/// <summary>
			/// Total offset requested by the mouse wheel.
			/// </summary>
			private Vector _AccumulatedDelta;

			/// <summary>
			/// Offset that was previously actually applied as a result of the logic below.
			/// </summary>
			private Vector _LastAppliedPosition;

			/// <summary>
			/// Called when we actually set the scroll offset. We can't assume anything about the existing offset, so we reset the state.
			/// </summary>
			public void OnScrollOffsetApplied(Vector value)
			{
				_AccumulatedDelta = new Vector(0, 0);
				_LastAppliedPosition = value;
			}

			/// <summary>
			/// Called when we did not actually set the scroll offset. We retain the previous position, add new delta to the accumulated delta.
			/// </summary>
			public void OnScrollingDeferred(Vector retainedOffset, Vector requestedOffset)
			{
				_LastAppliedPosition = retainedOffset;
				// The pending delta is assigned rather than added, so the full gap between the
				// requested and retained offsets replaces any earlier pending delta.
				_AccumulatedDelta = requestedOffset - retainedOffset;
			}

			/// <summary>
			/// Called to obtain the offset we should apply instead of the provided offset. We apply it if the provided offset is the same as the last position
			/// we set based on this logic.
			/// </summary>
			public void ApplyAccumulatedOffset(ref Vector currentOffset)
			{
				// The equality check is exact. Any other current offset means the position was
				// changed elsewhere, so the pending delta is dropped instead of being added to an
				// unrelated position.
				if (currentOffset == _LastAppliedPosition)
					currentOffset += _AccumulatedDelta;
				else
					_AccumulatedDelta = new Vector(0, 0);
			}
		}

		/// <summary>
		/// Averages wall-clock durations of using-blocks. Analyze returns a scope that reads
		/// DateTime.Now when it is built and again on Dispose, so only disposed scopes count toward
		/// the average.
		/// </summary>
		private class ArrangeTimeAnalyzer
		{
			private class Scope : IDisposable
			{
				private readonly ArrangeTimeAnalyzer _Analyzer;
				private readonly DateTime _StartTime = DateTime.Now;

				public Scope(ArrangeTimeAnalyzer analyzer)
				{
					_Analyzer = analyzer;
				}

				public void Dispose()
				{
					TimeSpan ts = DateTime.Now - _StartTime;
					double duration = ts.TotalMilliseconds;

					_Analyzer.AddScopeDuration(duration);
				}
			}

			private double _totalMsec;
			private int _scopeCount;

			public double AverageMsec
			{
				// Returns 0 before any scope has been disposed, which avoids dividing by zero.
				get { return _scopeCount > 0 ? _totalMsec / _scopeCount : 0; }
			}

			internal IDisposable Analyze()
			{
				return new Scope(this);
			}

			private void AddScopeDuration(double duration)
			{
				_totalMsec += duration;
				_scopeCount++;
			}

			public override string ToString()
			{
				// For example, three scopes totalling 10 ms format as "3.3 msec average".
				return string.Format("{0:f1} msec average", AverageMsec);
			}
		}

		/// <summary>
		/// Acts as the context handed to element sources and line presenters for one layout pass.
		/// Its properties read the editor's state at the moment they are called, not at
		/// construction. Dispose must be called to end the scopes opened by the constructor.
		/// </summary>
		private class DocumentLayoutPass : IDocumentLayoutBuildingContext, IDisposable
		{
			public readonly IAdvancedEditorElementSource[] ElementSources;
			public readonly IScheduledEditorElementSource[] Scopes;
			private readonly AdvancedEditorPresenter _Editor;
			private readonly int _LayoutGeneration;

			public DocumentLayoutPass(AdvancedEditorPresenter editor, int layoutGeneration)
			{
				// The array snapshot keeps index i aligned across ElementSources, Scopes and each
				// line's external element slots. AddPresentersFromExternalSources pairs scopes[i]
				// with _ExternalElements[i], so this alignment matters.
				ElementSources = editor._ElementSources.ToArray();
				Scopes = new IScheduledEditorElementSource[ElementSources.Length];
				// When there is no document, the selection is the default CopyRange.
				SelectionRange = editor._Document?.Selection ?? default(CopyRange);
				_Editor = editor;
				_LayoutGeneration = layoutGeneration;

				// This loop runs after _Editor and SelectionRange are set, because each source
				// receives this object as its context and may read them.
				for(int i = 0; i < ElementSources.Length; i++)
					Scopes[i] = ElementSources[i].BeginLayoutPass(this);
			}

			public CopyRange SelectionRange { get; }
			public int AutoScrollDelta
			{
				get { return _Editor._TextArea.AutoScrollDelta; }
			}

			public AdvancedEditorTheme Theme
			{
				get { return _Editor._Theme; }
			}
			public AdvancedEditorThemeOverrides ThemeOverrides
			{
				get { return _Editor._ThemeOverrides; }
			}

			public TextEditorBase View
			{
				get { return _Editor._View; }
			}

			public bool WrapLines
			{
				get { return _Editor.WrapLines; }
			}

			public bool HasLineLinkedOverlay
			{
				get { return _Editor._LineLinkedOverlay != null; }
			}

			public Brush TryGetBrushForTokenType(IColorMappable tokenType)
			{
				return _Editor.DoComputeTokenBrush(tokenType);
			}

			public void Dispose()
			{
				// A source may return no scope, so null entries are skipped.
				for(int i = 0; i < ElementSources.Length; i++)
					Scopes[i]?.Dispose();
			}

			/// <summary>
			/// Run fills in this mutable summary. Run starts RelativeCaretLineNumber at -1; a
			/// default-constructed summary holds 0 there and would report FoundCaret as true.
			/// </summary>
			public struct PassSummary
			{
				public List<LinePresenter> PresentedLines;
				public int LinesRendered;
				public int MaxScrollLimit;

				public CaretSummary Caret
				{
					[ReadAccess]
					get;
					private set;
				}

				public int RelativeCaretLineNumber;

				public double TotalUsedHeight;
				public bool HasMoreLinesToRender;
				public SplitLineSummary SplitLines;

				public bool WasAtStart;
				public bool FoundCaret { get { return RelativeCaretLineNumber >= 0; } }

				/// <summary>
				/// Only the caret's bottom edge is compared with the viewport. For example, a caret
				/// bottom of 510 against a viewportBottom of 500 counts as clipped.
				/// </summary>
				public bool IsCaretMissingOrVerticallyClipped(int viewportBottom)
				{
					if(!FoundCaret)
						return true;
					if(Caret.CaretRect.Bottom > viewportBottom)
						return true;
					return false;
				}

				public LinePresenter FirstLine
				{
					get { return PresentedLines?.FirstOrDefault(); }
				}
				public LinePresenter LastLine
				{
					get { return PresentedLines?.LastOrDefault(); }
				}

				/// <summary>
				/// Run calls this before incrementing LinesRendered, so the stored number is the
				/// zero-based index of the current line. If both panels of a split line hold the
				/// caret, the later right-panel call overwrites the earlier one.
				/// </summary>
				public void AttachCaretSummary(CaretSummary summary)
				{
					Caret = summary;
					RelativeCaretLineNumber = LinesRendered;
				}
			}

			public struct CaretSummary
			{
				public Rect CaretRect;
				public bool ClippedOut;
			}

			/// <summary>
			/// Lays out lines from the top of the text area downward. A heightLimitProportion
			/// strictly between 0 and 1 lowers the limit; for example, top 0, height 400 and
			/// proportion 0.5 give a yClip of 200. Any other value uses the full bottom.
			/// </summary>
			public PassSummary Run(LayoutPassClip clip, CharPosition caretPos, IEnumerable<IInstructionNode> linesOverride = null, double heightLimitProportion = 1)
			{
				var lines = linesOverride ?? _Editor._View.EnumerateLines(_Editor._View.Viewport.FirstVisibleLine, 0, 1, true);
				var summary = new PassSummary()
				{
					RelativeCaretLineNumber = -1,
					PresentedLines = new List<LinePresenter>(),
					WasAtStart = _Editor._View.Viewport.IsAtStart,
				};
				summary.LinesRendered = 0;

				double y = clip.TextAreaBounds.Top;

				double yClip = clip.TextAreaBounds.Bottom;

				if(heightLimitProportion > 0 && heightLimitProportion < 1)
					yClip = y + clip.TextAreaBounds.Height * heightLimitProportion;

				var swmc = _Editor._View.WordWrapMarginCache;
				SplitLineSummary splitLines = null;

				foreach(var l in lines)
				{
					// The check happens before layout, so a line that starts at or above yClip is
					// laid out even if it extends past it. HasMoreLinesToRender is set only when
					// another line actually remains.
					if(y > yClip)
					{
						summary.HasMoreLinesToRender = true;
						break;
					}

					var fullViewLine = l;
					IInstructionNode altViewLine = null;
					var leftClip = clip;
					var rightClip = leftClip;

					MultiViewLineContext lctx = null;
					ThreadPriority lpos = ThreadPriority.None;
					ThreadPriority rpos = ThreadPriority.High;

					// Split margins are derived here. With no cached margin and a width of 800,
					// splitMargin is 400. A splitter thickness of 5 then gives a left part of 2
					// and a right part of 3, so the splitter starts at 398.
					if(swmc != null)
					{
						var theme = Theme;
						int? lm = _Editor.Document?.View?.WordWrapMarginCache?.GetWordWrapMargin(clip.TextAreaBounds.Width, _Editor.GlyphFactory.EMSize);
						int splitMargin = lm ?? (int)(clip.TextAreaBounds.Width / 2);
						int splitMarginL = theme.VerticalSplitterThickness / 2;
						int splitMarginR = theme.VerticalSplitterThickness - splitMarginL;

						var pair = swmc.GetExpandedView(l);
						if(pair.Primary != null || pair.Alternate != null)
						{
							// The split summary is created on the first line that has either view,
							// so it stays null when no line is split.
							if(splitLines == null)
								splitLines = new SplitLineSummary { TotalWidth = (int)clip.TextAreaBounds.Width, VerticalSplitterPosition = splitMargin - splitMarginL, VerticalSplitterThickness = theme.VerticalSplitterThickness };
						}

						//Show the logically 'next' line in the right panel, since otherwise it will look like the left panel is not scrolling
						if(pair.Primary != null && pair.Alternate != null)
						{
							fullViewLine = pair.Alternate;
							altViewLine = pair.Primary;

							double leftSplit = splitMargin + splitMarginR + theme.VerticalSplitterPadding;
							leftClip = clip.WithExtraClip(leftSplit, clip.TextAreaBounds.Width);
							rightClip = clip.WithExtraClip(0, splitMargin - splitMarginL - theme.VerticalSplitterPadding);
							lpos = ThreadPriority.Low;
							lctx = new MultiViewLineContext();
						}
						else if(pair.Primary != null)
						{
							fullViewLine = pair.Primary;
							leftClip = clip.WithExtraClip(0, splitMargin - splitMarginL - theme.VerticalSplitterPadding);
							lpos = ThreadPriority.High;
						}
						else if(pair.Alternate != null)
						{
							fullViewLine = pair.Alternate;
							double leftSplit = splitMargin + splitMarginR + theme.VerticalSplitterPadding;
							leftClip = clip.WithExtraClip(leftSplit, clip.TextAreaBounds.Width);
							lpos = ThreadPriority.Low;
						}
					}

					// A presenter is created and registered with the text area once per line node.
					// Later passes reuse it through the node's Presenter property.
					var lp = fullViewLine.Presenter as LinePresenter;
					if(lp == null)
					{
						fullViewLine.Presenter = lp = new LinePresenter(_Editor, fullViewLine);
						_Editor._TextArea.AddLinePresenter(lp, false);
					}

					summary.PresentedLines.Add(lp);
					lp.InlinePresenter.SetOffsetAndClip(leftClip, y);

					// Clearing LinkedPresenter stops a link left over from an earlier split pass
					// from persisting. The link is set again below only when an alternate line
					// exists.
					lp.Generation = _LayoutGeneration;
					lp.LinkedPresenter = null;
					int maxWidth = lp.DoLayout(this, leftClip, _LayoutGeneration, lctx, lpos);
					// The caret is recorded only while no auto-scroll is in progress
					// (AutoScrollDelta is 0).
					if(_Editor.IsSameLine(fullViewLine, caretPos.Line) && _Editor._TextArea.AutoScrollDelta == 0)
						summary.AttachCaretSummary(lp.ComputeCaretLocation(caretPos, leftClip));

					if(altViewLine != null)
					{
						var rp = altViewLine.Presenter as LinePresenter;
						if(rp == null)
						{
							altViewLine.Presenter = rp = new LinePresenter(_Editor, altViewLine);
							_Editor._TextArea.AddLinePresenter(rp, true);
						}

						rp.InlinePresenter.SetOffsetAndClip(rightClip, y);

						rp.Generation = _LayoutGeneration;
						rp.DoLayout(this, rightClip, _LayoutGeneration, lctx, rpos);

						lp.LinkedPresenter = rp;
						rp.LinkedPresenter = lp;

						if(_Editor.IsSameLine(altViewLine, caretPos.Line) && _Editor._TextArea.AutoScrollDelta == 0)
							summary.AttachCaretSummary(rp.ComputeCaretLocation(caretPos, rightClip));
					}

					summary.LinesRendered++;
					// The scroll limit is how far the widest line exceeds the visible width less
					// two em. For example, a width of 1000 with an effective width of 800 and an
					// EMSize of 8 gives 1000 - 784 = 216.
					int thisMaxScroll = Math.Max(0, maxWidth - (int)(leftClip.GetEffectiveWidth() - _Editor.GlyphFactory.EMSize * 2));
					summary.MaxScrollLimit = Math.Max(summary.MaxScrollLimit, thisMaxScroll);
					// Splitter segments are added only for lines with a narrowed clip. The segment
					// and the y advance both use the height of the presenter laid out with
					// leftClip, not that of the paired presenter.
					if(leftClip.HasClip)
						splitLines?.AppendVerticalSegment((int)y, (int)(y + lp.Height));
					y += lp.Height;
				}

				// The last line's full height is included even when that line extends past yClip.
				summary.TotalUsedHeight = y - clip.TextAreaBounds.Top;
				summary.SplitLines = splitLines;
				return summary;
			}
		}

		/// <summary>
		/// RenderedLines is built on first access from each presenter's LastLayoutSummary, with
		/// nulls dropped, and then cached. Later changes to the presenters are not reflected. When
		/// PresentedLines is null, the result stays null and is recomputed on every access.
		/// </summary>
		private class LayoutSummaryWrapper : IDocumentLayoutSummary
		{
			private DocumentLayoutPass.PassSummary _Summary;

			public LayoutSummaryWrapper(DocumentLayoutPass.PassSummary summary, ITextBuffer document)
			{
				_Summary = summary;
				Document = document;
			}

			private ILineLayoutSummary[] _RenderedLines;
			public ILineLayoutSummary[] RenderedLines
			{
				get
				{
					return _RenderedLines ?? (_RenderedLines = _Summary.PresentedLines?.Select(l => l.LastLayoutSummary).WhereNotNullArray());
				}
			}

			public ITextBuffer Document { get; }
		}

		/// <summary>
		/// An extra clip of (0, 0) means the whole text area width is used, and HasClip is false.
		/// An extra clip always replaces the existing one rather than intersecting with it.
		/// </summary>
		private struct LayoutPassClip
		{
			public readonly Rect TextAreaBounds;
			public readonly int XScrollOffset;
			public readonly double ActiveAreaStart;
			public readonly double ActiveAreaEnd;
			public bool HasClip { get { return ActiveAreaStart > 0 || ActiveAreaEnd > 0; } }

			public readonly Rect ClipRectRelativeToLine;

			public LayoutPassClip(Rect textAreaBounds, int xScrollOffset) : this(textAreaBounds, xScrollOffset, 0, 0)
			{
			}

			private LayoutPassClip(Rect textAreaBounds, int xScrollOffset, double extraStart, double extraEnd)
			{
				TextAreaBounds = textAreaBounds;
				XScrollOffset = xScrollOffset;
				ActiveAreaStart = extraStart;
				ActiveAreaEnd = extraEnd;
				// The clip rect is shifted by the horizontal scroll. For example, start 407, end
				// 800 and scroll 50 give x 457 and width 393. With no extra clip its width is 0,
				// which is why HasClip is checked separately.
				ClipRectRelativeToLine = new Rect(ActiveAreaStart + XScrollOffset, 0, ActiveAreaEnd - ActiveAreaStart, TextAreaBounds.Height);
			}

			public int GetEffectiveWidth()
			{
				// The unclipped width is rounded, so 799.6 becomes 800. The clipped width is
				// truncated instead.
				if(ActiveAreaStart == 0 && ActiveAreaEnd == 0)
					return (int)Math.Round(TextAreaBounds.Width);
				return (int)(ActiveAreaEnd - ActiveAreaStart);
			}

			public LayoutPassClip WithExtraClip(double start, double end)
			{
				return new LayoutPassClip(TextAreaBounds, XScrollOffset, start, end);
			}
		}
		private partial class LinePresenter : LinePresenterBase
		{
			private partial class LineLayoutPass : ILineLayoutBuildingContext, ILineLayoutSummary
			{
				/// <summary>
				/// Maps each known element kind to a new presenter. Any other kind yields null, and
				/// AddPresenterFromElement then adds nothing for that element.
				/// </summary>
				private ILineElementPresenter CreateInlinePresenter(LineElement element)
				{
					switch(element)
					{
						case TextElement tf:
							var fgBrush = _Line._Editor.DoComputeTokenBrush(tf.TokenType) ?? _Line._Editor.Foreground;

							var fragment = new TextFragmentPresenter(_Line._Editor.GlyphFactory.CreateGlyphRun(tf.Text, out var chsize), chsize, fgBrush, _Line.BaseHeight, _Line.InlinePresenter, tf.Text);
							// The division happens after the cast to double, so a StaleLineOpacity
							// of 40 gives 0.4 rather than 0.
							if(_IsStale || tf.Flags.HasFlag(TextFragmentFlags.Stale))
								fragment.Opacity = (double)_Line._Editor._Theme.StaleLineOpacity / 100;
							return fragment;
						case SpaceElement es:
							return new EmptySpacePresenter(_Line.InlinePresenter, es.Width ?? 1, _Line._Editor.GlyphFactory.SpaceSize);
						case TagMark ic:
							fgBrush = _Line._Editor.DoComputeTokenBrush(ic.Color) ?? _Line._Editor.Foreground;
							// Injected glyphs cannot be built without the GUI service, so layout
							// throws instead of skipping the element.
							var svc = _Line._Editor._GUIServiceLocator.ServiceIfKnown ?? throw new Exception("Missing GUI service");
							return new InjectedGlyphPresenter(_Line.InlinePresenter, _Line.BaseHeight, fgBrush, svc, ic.Glyph, ic.LeftMargin, ic.RightMargin);
						case DropDownElement jck:
							{
								Brush icolor = _Line._Editor.Foreground;
								// The icon falls back to Foreground when no IconColor is set or
								// when no brush is found for it.
								if(jck.IconColor != null)
									icolor = _Line._Editor.DoComputeTokenBrush(jck.IconColor) ?? _Line._Editor.Foreground;
								return new InteractiveLineElementPresenter<InjectedDropDownButtonElement>(_Line._Editor._OverlayLayer, new InjectedDropDownButtonElement(jck.IconKind, icolor), LineElementLayoutKind.Inline);
							}
						case CollapsibleBannerElement banner:
							{
								var bgBrush = _Line._Editor.Background;
								var fgb2 = _Line._Editor._Theme.CollapsibleRegionBannerText;
								var cb = new ClickableBanner(_Line._Editor.GlyphFactory.CreateGlyphRun(banner.LinkText, out var verticalPositions), verticalPositions, bgBrush, fgb2, _Line.BaseHeight, banner.LinkText);
								cb.Click += (s, e) => banner.ActionHandler();
								cb.ToolTip = banner.Tooltip;
								return new InteractiveLineElementPresenter<ClickableBanner>(_Line._Editor._OverlayLayer, cb, LineElementLayoutKind.Inline);
							}

					}
					return null;
				}

				/// <summary>
				/// Reuses the presenter cached in element.ExtensionData across passes. The theme
				/// generation is checked before the owning line, and either mismatch invalidates
				/// the holder with the matching reason. A new holder is then stored back on the
				/// element.
				/// </summary>
				public void AddPresenterFromElement(LineElement element)
				{
					var holder = element.ExtensionData as LineElementPresenterHolder;
					if(holder != null && holder.ThemeGeneration != _Line._Editor._ThemeGeneration)
					{
						holder.OnInvalidatedExternally(ExternalInvalidationReason.ChangedTheme);
						holder = null;
					}
					else if(holder != null && holder.OwningLinePresenter != _Line)
					{
						holder.OnInvalidatedExternally(ExternalInvalidationReason.ChangedOwningLine);
						holder = null;
					}

					if(holder == null)
					{
						var presenter = CreateInlinePresenter(element);
						if(presenter == null)
							return;
						holder = new LineElementPresenterHolder(_Line, element, presenter, _Line._Editor._ThemeGeneration);
						element.ExtensionData = holder;
					}

					AddOrDetachIfBroken(holder);
				}

				/// <summary>
				/// A null holder makes both ?? checks true and simply returns. Attachment is
				/// attempted before the broken check. Each failure detaches the holder, so it is
				/// neither stamped nor added.
				/// </summary>
				private void AddOrDetachIfBroken(PresenterHolderBase holder)
				{
					if(!holder?.EnsureIsAttachedToDestination() ?? true)
					{
						holder?.DetachFromElement();
						return;
					}

					if(holder?.IsBroken ?? true)
					{
						holder?.DetachFromElement();
						return;
					}

					// Once inline elements are positioned, only over-entire-text presenters may be
					// added, since inline positions are already fixed.
					if(_CurrentAdvancedPass > AdvancedEditorLayoutPass.PositionedInlineElements && holder.Presenter.LayoutKind != LineElementLayoutKind.OverEntireText)
						throw new AdvancedEditorLayoutOrderException("Can only add over-entire-line elements once the inline elements have been positioned.");

					holder.LastLayoutGeneration = Generation;

					_Holders.Add(holder);
				}

				/// <summary>
				/// Each scope scheduled for this pass receives the slot's existing element and may
				/// return it unchanged. A different result, including null, detaches the old holder
				/// and replaces it. Null scopes and scopes for other passes leave their slot
				/// untouched.
				/// </summary>
				public void AddPresentersFromExternalSources(LineLayoutPass lctx, IScheduledEditorElementSource[] scopes, AdvancedEditorLayoutPass pass)
				{
					for(int i = 0; i < scopes.Length; i++)
					{
						var es = scopes[i];
						if(es == null || es.Pass != pass)
							continue;
						var presenter = scopes[i]?.CreateLineRelatedElement(lctx, _Line._ExternalElements[i]?.Element);
						if(presenter != _Line._ExternalElements[i]?.Element)
						{
							_Line._ExternalElements[i]?.DetachFromElement();

							if(presenter != null)
								_Line._ExternalElements[i] = new ExternalElementPresenterHolder(_Line, i, presenter);
							else
								_Line._ExternalElements[i] = null;
						}

						AddOrDetachIfBroken(_Line._ExternalElements[i]);
					}
				}

				public TokenMark LocatePrecedingTextElement(double x, double y, out int columnDelta)
				{
					ThrowIfInlineLayoutIncomplete();

					columnDelta = 0;
					LineElementPresenterHolder bestHit = null;

					int tgtLine = 0;
					var summary = SubLines;
					// The target sub-line is computed only for wrapped lines. For example, y 45,
					// TopMargin 5 and BaseHeight 20 give (int)40 / 20 = 2.
					if(summary.Count > 1 && _Line.BaseHeight > 0)
						tgtLine = (int)(y - _Line.TopMargin) / _Line.BaseHeight;

					// Holders are scanned in layout order, and bestHit tracks the last inline
					// token seen. The first one on or after the target sub-line whose right edge
					// is not left of x is returned.
					foreach(var holder in _Holders.OfType<LineElementPresenterHolder>())
					{
						var fragment = holder.Element as TokenMark;
						if(holder.Presenter?.LayoutKind == LineElementLayoutKind.Inline && fragment != null)
						{
							bestHit = holder;
							if(holder.SubLineIfWrapped >= tgtLine && !(holder.InlineX + holder.InlineWidth < x))
							{
								if(holder.Presenter is IMultiCharacterItemPresenter mci)
									columnDelta = mci.ComputeColumnDelta(x - holder.InlineX);
								else
								{
									var dft = bestHit?.Element as TokenMark;
									if(dft != null)
									{
										var xCenter = holder.InlineX + holder.InlineWidth / 2;

										// For a single-unit presenter, a click past its center
										// places the column after the element.
										if(x > xCenter)
											columnDelta = dft.Length;
									}
								}
								return fragment;
							}
						}
					}

					// When nothing is hit, the last inline token is returned with its full length
					// as the delta, which puts the position after it. When there are no tokens,
					// the result is null with a delta of 0.
					var ftb = bestHit?.Element as TokenMark;
					if(ftb != null)
						columnDelta = ftb.Length;
					else if(bestHit?.Presenter is EmptySpacePresenter)
						columnDelta = 1;
					return bestHit?.Element as TokenMark;
				}

				private void ThrowIfInlineLayoutIncomplete()
				{
					if(_CurrentAdvancedPass < AdvancedEditorLayoutPass.PositionedInlineElements)
						throw new AdvancedEditorLayoutOrderException("Inline element positions are not yet available.");
				}

				public InLinePosition StructuredPositionToPixels(LineElement fragment, int columnOffset)
				{
					ThrowIfInlineLayoutIncomplete();

					if(columnOffset == int.MaxValue)
					{
						foreach(var holder in Enumerable.Reverse(_Holders))
						{
							if(holder.Presenter?.LayoutKind != LineElementLayoutKind.Inline)
								continue;

							if(holder?.Presenter is IMeasureablePresenter mp)
								return new InLinePosition(mp.Offset.X + mp.Size.Width, holder.SubLineIfWrapped, _Line.BaseHeight);
						}

						return new InLinePosition(_InlineAreaRelativeToLine.Left, 0, _Line.BaseHeight);
					}

					var holder2 = fragment?.ExtensionData as IElementPresenterHolderInternal;
					if(holder2 == null)
						return new InLinePosition(_InlineAreaRelativeToLine.Left, 0, _Line.BaseHeight);

					double xOffset;
					// A single-unit presenter has only two positions: offset 0 maps to its left
					// edge, and any other offset maps to its right edge.
					if(holder2.Presenter is IMultiCharacterItemPresenter mci)
						xOffset = mci.CharOffsetToPixels(columnOffset);
					else
						xOffset = (columnOffset == 0) ? 0 : holder2.InlineWidth;

					return new InLinePosition(holder2.InlineX + xOffset, holder2.SubLineIfWrapped, _Line.BaseHeight);
				}
			}

			private enum ExternalInvalidationReason
			{
				None,
				ChangedTheme,
				ChangedOwningLine
			}
		}

		private partial class InteractivePopupBase : Popup
		{
			protected readonly AdvancedEditorPresenter _Editor;
			protected readonly SourceCoordinates? _SpecificCoordinates;
			/// <summary>
			/// Set before IsOpen is cleared, so it is already true by the time closing is handled.
			/// </summary>
			protected bool _CloseRequested;

			public InteractivePopupBase(AdvancedEditorPresenter editor, SourceCoordinates? specificCoordinates)
			{
				_Editor = editor;
				_SpecificCoordinates = specificCoordinates;
				PlacementTarget = editor;
				// With StaysOpen false, WPF closes the popup when focus or clicks move outside it.
				// Placement is computed by the custom callback.
				StaysOpen = false;
				SnapsToDevicePixels = true;
				Placement = PlacementMode.Custom;
				CustomPopupPlacementCallback = InteractivePopup_PlacementCallback;

				Opened += (s, e) => HandleOpened();
				Closed += (s, e) => HandleClosed();
			}

			protected virtual void HandleOpened()
			{
			}

			public virtual void RequestClose()
			{
				_CloseRequested = true;
				IsOpen = false;
			}

			protected virtual void HandleClosed()
			{
				// Every close, however it was triggered, returns focus to the text area.
				_Editor._TextArea.FocusProgrammatically();
			}

			/// <summary>
			/// Only the popup size is used here. The target size and offset supplied by WPF are
			/// ignored, and the position is converted with a vertical primary axis.
			/// </summary>
			private CustomPopupPlacement[] InteractivePopup_PlacementCallback(Size popupSize, Size targetSize, Point offset)
			{
				return PortableGUIService.ComputePopupPlacement(ComputePosition(popupSize), _Editor, PopupPrimaryAxis.Vertical);
			}
		}
	}
}

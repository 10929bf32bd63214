using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Theming;
using ZalmeZa.Editor.TextDocumentCommands;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// The editor's layout: bars along the edges, the document's lines in the text area between
	/// them (laid out by DocumentLayoutPass in editor coordinates), the caret, the highlighted
	/// line, the scroll bars and the overlays; and scrolling, hit testing and the document switch.
	/// </summary>
	public partial class AdvancedEditorPresenter
	{
		/// <summary>
		/// The widest horizontal scroll the last layout allowed (pixels).
		/// </summary>
		int _MaxScrollX;

		/// <summary>
		/// Lines the last layout showed in the text area.
		/// </summary>
		int _LinesRendered;

		static DispatcherTimer CreateDisabledTimer(int intervalMilliseconds, EventHandler tick)
		{
			var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(intervalMilliseconds) };
			timer.Tick += tick;
			return timer;
		}

		public FrameworkElement Control => this;

		/// <summary>
		/// The status tray's choice of line endings or indentation goes to the document; a
		/// document that takes no commands (read-only) keeps its own.
		/// </summary>
		internal void RequestLineClassChange(ContentKind kind)
		{
			if (kind == ContentKind.Unknown)
				return;
			_CommandTarget?.Editing.ChangeLineClass(_Document?.ToContext(), kind);
		}

		/// <summary>
		/// A debugger tip opens over this editor.
		/// </summary>
		public void AttachPopup(Popup popup)
		{
			popup.PlacementTarget = this;
		}

		public void FocusProgrammatically()
		{
			_TextArea.FocusProgrammatically();
		}

		/// <summary>
		/// An auto focus receiver is a focus target of the focus manager: it takes the focus when
		/// its window or page gives it to its primary target.
		/// </summary>
		void ApplyAutoFocusReceiver(bool value)
		{
			AdvancedFocusManager.SetAdvancedFocusRole(this, value ? AdvancedFocusRole.FocusTarget : AdvancedFocusRole.None);
		}

		protected override void OnPropertyChanged(PortablePropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.MatchesProperty(DocumentProperty))
				OnDocumentChanged(Document);
			else if (e.MatchesProperty(IsAutoFocusReceiverProperty))
				ApplyAutoFocusReceiver(IsAutoFocusReceiver);
			else if (e.MatchesProperty(ShowLineNumberBarProperty))
			{
				_LineNumberBar?.SetVisibilityPortable(ShowLineNumberBar);
				InvalidateArrange();
			}
			else if (e.MatchesProperty(TokenColorsProperty))
			{
				_TokenColors = TokenColors;
				_ThemeGeneration++;
				InvalidateEverything();
			}
		}

		/// <summary>
		/// Shows another document: its view gives the lines, and it takes the editing commands when
		/// it is an IEditableDocument (a document that is not only shows its text). The old lines,
		/// drag and scroll state go.
		/// </summary>
		void OnDocumentChanged(ITextBuffer document)
		{
			if (_Document == document && _TextArea != null && (_View == document?.View))
				return;
			_Document = document;
			_View = document?.View;
			_CommandTarget = document as IEditableDocument;
			if (_CommandTarget is EditableTextTarget target)
				target.IsReadOnly = _IsReadOnly;
			_TextArea.ResetLines();
			_TextArea.OnDocumentChanged(document);
			_ScrollX = 0;
			_ScrollingFractionAccumulator = default(ScrollingFractionAccumulator);
			_LogicalDocumentHeight = 0;
			InvalidateEverything();
		}

		/// <summary>
		/// The brush of a token type by the editor's token colours; null when they give it no
		/// colour (the text then takes the foreground). The brush is kept on the token type until
		/// the theme or the colours change.
		/// </summary>
		Brush DoComputeTokenBrush(IColorMappable tokenType)
		{
			if (tokenType == null)
				return null;
			var colors = _TokenColors ?? TokenColors;
			int generation = unchecked(_ThemeGeneration * 397 ^ (colors?.Generation ?? 0));
			if (tokenType.PresenterCache is BrushCache cache && cache.Generation == generation)
				return cache.Brush;

			Brush brush = null;
			var color = colors?.GetTokenColor(tokenType.RawValueForColorMapping);
			if (color.HasValue)
			{
				brush = new SolidColorBrush(color.Value);
				brush.Freeze();
			}
			tokenType.PresenterCache = new BrushCache(brush, generation);
			return brush;
		}

		/// <summary>
		/// The same line object, or two lines the view puts at the same place.
		/// </summary>
		bool IsSameLine(IInstructionNode first, IInstructionNode second)
		{
			if (first == second)
				return true;
			if (first == null || second == null || _View == null)
				return false;
			return _View.CompareLocations(new CharPosition(first, null, 0), new CharPosition(second, null, 0)) == 0;
		}

		/// <summary>
		/// The document position under a point of this control; invalid where no line is shown.
		/// </summary>
		CharPosition PixelCoordinatesToVisualPosition(Point point)
		{
			if (_Document == null || !_LastKnownTextAreaClip.Contains(point))
				return default(CharPosition);
			return _TextArea.TranslatePixelCoordinatesToPosition(TranslatePoint(point, _TextArea), out _);
		}

		/// <summary>
		/// X: pixels scrolled to the right; Y: the view's scroll position (its first shown line).
		/// Values past the ends are cut to them.
		/// </summary>
		public Vector ScrollOffset
		{
			get => new Vector(_ScrollX, _View?.Viewport?.Position ?? 0);
			set
			{
				_ScrollX = Math.Max(0, Math.Min(value.X, _MaxScrollX));
				var viewport = _View?.Viewport;
				if (viewport != null)
				{
					double y = Math.Max(0, value.Y);
					if (_LogicalDocumentHeight > 0)
						y = Math.Min(y, Math.Max(0, _LogicalDocumentHeight - 1));
					viewport.Position = y;
				}
				_ScrollingFractionAccumulator.OnScrollOffsetApplied(ScrollOffset);
				InvalidateLayout();
			}
		}

		/// <summary>
		/// Scrolls by delta (pixels across, view units down) and brings the bars along. What the
		/// view did not take of a vertical step smaller than one unit (a fraction of a line from a
		/// smooth wheel) is kept and added to the next step.
		/// </summary>
		void DoScrollAndUpdateBars(Vector delta)
		{
			var offset = ScrollOffset;
			_ScrollingFractionAccumulator.ApplyAccumulatedOffset(ref offset);
			var requested = offset + delta;
			ScrollOffset = requested;
			var applied = ScrollOffset;
			if (applied.Y != requested.Y && Math.Abs(requested.Y - applied.Y) < 1 && applied.X == Math.Max(0, Math.Min(requested.X, _MaxScrollX)))
				_ScrollingFractionAccumulator.OnScrollingDeferred(applied, requested);
			UpdateScrollBars();
		}

		/// <summary>
		/// Auto-hidden bars show while the pointer is near their edge (within twice their
		/// thickness, as the last layout measured it).
		/// </summary>
		void UpdateAutoHiddenScrollBars(Point pointerPosition)
		{
			_LastKnownPointerPositionForScrollBars = pointerPosition;
			bool changed = false;
			if (AutoHideVScrollBar && _VerticalScrollBar != null)
			{
				bool show = pointerPosition.X >= _RightAutoHideBarTrigger;
				if ((_VerticalScrollBar.Visibility == Visibility.Visible) != show)
				{
					_VerticalScrollBar.SetVisibilityPortable(show);
					changed = true;
				}
			}
			if (AutoHideHScrollBar && _HorizontalScrollbarTray != null)
			{
				bool show = !_HideHorizontalScrollBar && pointerPosition.Y >= _BottomAutoHideBarTrigger;
				changed |= (_HorizontalScrollbarTray.Control.Visibility == Visibility.Visible) != show;
				_HorizontalScrollbarTray.ShouldShow = show;
			}
			if (changed)
				InvalidateArrange();
		}

		void UpdateScrollBars()
		{
			double textAreaWidth = _LastKnownTextAreaClip.Width;
			if (_VerticalScrollBar != null)
			{
				int visible = Math.Max(1, _LinesRendered);
				_VerticalScrollBar.SmallChange = 1;
				_VerticalScrollBar.LargeChange = visible;
				_VerticalScrollBar.ViewportSize = visible;
				_VerticalScrollBar.MaxValue = Math.Max(0, _LogicalDocumentHeight - visible);
				_VerticalScrollBar.Value = Math.Min(_VerticalScrollBar.MaxValue, _View?.Viewport?.Position ?? 0);
			}
			if (_HorizontalScrollbarTray != null)
			{
				var bar = _HorizontalScrollbarTray.Bar;
				bar.SmallChange = 1;
				bar.LargeChange = Math.Max(1, textAreaWidth);
				bar.ViewportSize = Math.Max(1, textAreaWidth);
				bar.MaxValue = _MaxScrollX;
				bar.Value = Math.Min(_MaxScrollX, _ScrollX);
				if (!AutoHideHScrollBar)
					_HorizontalScrollbarTray.ShouldShow = !_HideHorizontalScrollBar && !IsSingleLine && _MaxScrollX > 0;
			}
		}

		/// <summary>
		/// Shows a panel in the given slot (the top-right corner), replacing the one shown there;
		/// null removes it.
		/// </summary>
		public void ShowContentAsOverlay(OverlaySlot slot, IPresentableModel content)
		{
			var old = _TopRightOverlay;
			if (old != null)
			{
				_TopRightOverlay = null;
				old.Dispose();
				Children.Remove(old.Control);
				old.Controller.OnIsDisplayedChanged(false);
			}

			if (content != null)
			{
				var control = content.PresentableControl as FrameworkElement ?? throw new InvalidOperationException("Invalid/missing control");
				Children.Add(control);
				_TopRightOverlay = new PresentableOverlay(this, content, control, slot);
				content.OnIsDisplayedChanged(true);
			}
			InvalidateArrange();
		}

		protected override Size MeasureOverride(Size constraint)
		{
			foreach (var bar in _Bars)
				bar.Control?.Measure(constraint);
			var size = base.MeasureOverride(constraint);
			// A single-line editor is one line high (with its padding and bars).
			if (IsSingleLine)
			{
				double bars = _Bars.Where(b => (b.Edge == PortableDirection.Top || b.Edge == PortableDirection.Bottom) && b.Control.Visibility != Visibility.Collapsed).Sum(b => b.Control.DesiredSize.Height);
				size.Height = GlyphFactory.LineHeight + Padding.Top + Padding.Bottom + bars;
			}
			if (double.IsInfinity(size.Width))
				size.Width = 0;
			if (double.IsInfinity(size.Height))
				size.Height = 0;
			return size;
		}

		/// <summary>
		/// Bars take the edges (top and bottom ones across the whole width, then the side ones
		/// between them); the rest, inside the padding, is the text area. The lines are laid out in
		/// editor coordinates, so the text area control covers the whole editor and is clipped to
		/// the text area.
		/// </summary>
		protected override Size ArrangeOverride(Size finalSize)
		{
			_LayoutInProgress++;
			try
			{
				using (_ArrangeTimeAnalyzer.Analyze())
				{
					var padding = Padding;
					double left = padding.Left, top = padding.Top;
					double right = Math.Max(left, finalSize.Width - padding.Right), bottom = Math.Max(top, finalSize.Height - padding.Bottom);

					foreach (var bar in OrderedBars)
					{
						var control = bar.Control;
						if (control == null || control.Visibility == Visibility.Collapsed)
							continue;
						var desired = control.DesiredSize;
						switch (bar.Edge)
						{
							case PortableDirection.Top:
								control.Arrange(new Rect(left, top, right - left, desired.Height));
								top = Math.Min(bottom, top + desired.Height);
								break;
							case PortableDirection.Bottom:
								bottom = Math.Max(top, bottom - desired.Height);
								control.Arrange(new Rect(left, bottom, right - left, desired.Height));
								break;
							case PortableDirection.Left:
								control.Arrange(new Rect(left, top, desired.Width, bottom - top));
								left = Math.Min(right, left + desired.Width);
								break;
							case PortableDirection.Right:
								right = Math.Max(left, right - desired.Width);
								control.Arrange(new Rect(right, top, desired.Width, bottom - top));
								break;
						}
					}

					var textArea = new Rect(left, top, right - left, bottom - top);
					_LastKnownTextAreaClip = textArea;
					_TextAreaSize = textArea.Size;
					_RightAutoHideBarTrigger = (int)(finalSize.Width - 2 * (_VerticalScrollBar?.DesiredSize.Width ?? 0));
					_BottomAutoHideBarTrigger = (int)(finalSize.Height - 2 * (_HorizontalScrollbarTray?.Control.DesiredSize.Height ?? 0));

					var fullRect = new Rect(finalSize);
					_TextArea.Arrange(fullRect);
					_TextArea.Clip = new RectangleGeometry(textArea);
					_OverlayLayer.Arrange(fullRect);

					var summary = RunLayoutPass(textArea);
					PlaceCaret(summary, textArea);
					UpdateSplitLines(summary.SplitLines);

					_MaxScrollX = summary.MaxScrollLimit;
					_LinesRendered = summary.LinesRendered;
					// The document may grow (a log, a terminal), so its length is counted again on
					// each layout.
					_LogicalDocumentHeight = _View?.EnumerateLines(null, 0, 1, false).Count() ?? 0;
					if (_ScrollX > _MaxScrollX)
						_ScrollX = _MaxScrollX;
					UpdateScrollBars();

					_TopRightOverlay?.Rearrange(finalSize, new PortableThickness { Left = left, Top = top, Right = finalSize.Width - right, Bottom = finalSize.Height - bottom });
					_LineLinkedOverlay?.OnLayoutPassCompleted(summary, textArea);
				}

				if (MeasureFPS)
					FPSText = _ArrangeTimeAnalyzer.ToString();
			}
			catch (Exception ex) when (CatchExceptions)
			{
				_Document?.LogError(ex, "failed to arrange the editor");
			}
			finally
			{
				_LayoutInProgress--;
			}
			return finalSize;
		}

		DocumentLayoutPass.PassSummary RunLayoutPass(Rect textArea)
		{
			_LayoutGeneration++;
			var summary = default(DocumentLayoutPass.PassSummary);
			if (_View != null)
			{
				using (var pass = new DocumentLayoutPass(this, _LayoutGeneration))
					summary = pass.Run(new LayoutPassClip(textArea, (int)_ScrollX), _Document?.Selection.End ?? default(CharPosition));
			}
			else
				summary.RelativeCaretLineNumber = -1;
			_TextArea.PostArrange(_LayoutGeneration);
			return summary;
		}

		/// <summary>
		/// The caret goes where the layout found it (it blinks only while the text area has the
		/// focus); it is removed when its line is not shown, it is clipped out or HideCaret is set.
		/// The edited line is highlighted across the text area when HighlightEditedLine is set.
		/// </summary>
		void PlaceCaret(DocumentLayoutPass.PassSummary summary, Rect textArea)
		{
			_LastKnownRelativeCaretLine = summary.RelativeCaretLineNumber;
			_CaretIsWithinViewport = !summary.IsCaretMissingOrVerticallyClipped((int)textArea.Bottom);

			var rect = summary.Caret.CaretRect;
			if (!summary.FoundCaret || summary.Caret.ClippedOut || HideCaret || rect.IsEmpty)
			{
				if (_Caret != null)
				{
					_TextArea.OverlayLayer.VisualChildren.Remove(_Caret);
					_Caret = null;
				}
			}
			else
			{
				// The caret is drawn once, so a new size or colour makes a new one.
				if (_Caret == null || _Caret.Width != rect.Width || _Caret.Height != rect.Height || _Caret.LastUsedBrush != Foreground)
				{
					if (_Caret != null)
						_TextArea.OverlayLayer.VisualChildren.Remove(_Caret);
					_Caret = new CaretPresenter(this, rect.Width, rect.Height);
					_TextArea.OverlayLayer.VisualChildren.Add(_Caret);
					_Caret.Opacity = _TextArea.IsKeyboardFocused ? 1 : 0;
				}
				_Caret.Offset = new Vector(rect.X, rect.Y);
			}

			if (HighlightEditedLine && summary.FoundCaret && !rect.IsEmpty)
				_TextArea.HighlightedLineRect = new Rect(textArea.Left, rect.Top, textArea.Width, rect.Height);
			else
				_TextArea.HighlightedLineRect = new Rect(0, 0, 0, 0);
		}

		void UpdateSplitLines(SplitLineSummary lines)
		{
			if (_SplitLines != null && lines != null && _SplitLines.Lines.IsMatch(lines))
				return;
			if (_SplitLines != null)
				_TextArea.OverlayLayer.VisualChildren.Remove(_SplitLines);
			_SplitLines = lines == null ? null : new SplitLinePresenter(_Theme, lines);
			if (_SplitLines != null)
				_TextArea.OverlayLayer.VisualChildren.Add(_SplitLines);
		}
	}
}

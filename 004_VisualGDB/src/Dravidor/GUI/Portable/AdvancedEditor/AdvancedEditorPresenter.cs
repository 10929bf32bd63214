/*
 * Builds a text editor control that owns a text area, an overlay layer, a line number bar, scroll
 * bars and any number of extra edge bars as its children. Mouse, wheel and scroll bar input is
 * turned into scrolling, into clicks handed to the document root, or into terminal-style cell
 * events for subscribers. The constructor sets things up in order: the caret timer, the rebuilder
 * and the service locator, then the text area and overlay, then the bars and their scroll events,
 * then the selection highlight source, the document, the theme bindings and the fonts. _Bars,
 * _ElementSources and _BarDestinations are kept in step by adding and removing bars, and element
 * sources cannot change while a layout counter is above zero. The second partial exposes the
 * dependency-property wrappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using JetBrains.Annotations;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls;
using Dravidor.GUI.Portable.Theming;
using Dravidor.GUI.Portable.Tools;
using Dravidor.ObjectSystem.Keyboard;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	public partial class AdvancedEditorPresenter : Dravidor.GUI.Portable.Abstractions.PortableSimpleControlWithChildren
		, IEditorHost3
		, IEditorSurface
		, Dravidor.GUI.Portable.AttachedProperties.IElementWithFocusHook
		, IDebuggerTipPopupHost
	{
		/// <summary>
		/// Backing field for IsReadOnly. It is kept even when there is no command target to receive
		/// it.
		/// </summary>
		private bool
			_IsReadOnly;

		private ITextBuffer
			_Document;

		private bool
			_ScrollBarUpdatePending;

		private Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorPresenter.ArrangeTimeAnalyzer
			_ArrangeTimeAnalyzer
				= new ArrangeTimeAnalyzer();

		private Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls.LineNumberBar
			_LineNumberBar;

		private Dravidor.GUI.Portable.Abstractions.PortableGlyphFactory
			_GlyphFactory;

		/// <summary>
		/// Created on first access. Its EMSize and LineHeight size the terminal cells and scale
		/// horizontal scroll deltas.
		/// </summary>
		public Dravidor.GUI.Portable.Abstractions.PortableGlyphFactory GlyphFactory => _GlyphFactory ?? (_GlyphFactory = new Dravidor.GUI.Portable.Abstractions.PortableGlyphFactory(this));

		private Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorPresenter.CaretPresenter
			_Caret;

		private System.Windows.Threading.DispatcherTimer
			_CaretTimer;

		private Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls.InteractiveContentLayer
			_OverlayLayer;

		private Dravidor.GUI.Portable.AdvancedEditor.AdvancedScrollBar
			_VerticalScrollBar;

		private Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls.IHorizontalScrollBarTray
			_HorizontalScrollbarTray;

		private TextEditorBase _View;

		private Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorPresenter.TextArea
			_TextArea;

		private System.Windows.Size
			_TextAreaSize;

		/// <summary>
		/// Fixed at construction from the EnableTerminalCaretSemantics flag.
		/// </summary>
		private readonly bool _EnableTerminalCaretSemantics;

		private SystematicEditorObject _EditorObject;
		private Rebuilder _Rebuilder;
		protected readonly Dravidor.GUI.Portable.Services.GUIServiceLocator _GUIServiceLocator;
		private double _ScrollX;
		private ScrollingFractionAccumulator _ScrollingFractionAccumulator;
		private int _LayoutGeneration;
		/// <summary>
		/// Acts as a counter. While it is above zero, adding or removing an element source throws
		/// InvalidOperationException.
		/// </summary>
		private int _LayoutInProgress;
		private System.DateTime _MeasurementStart;
		private double _LogicalDocumentHeight;
		private ScrollIntoViewAction _PendingScrollIntoViewAction;
		private bool _ScrollToEndPending;
		private int _LastKnownRelativeCaretLine;
		private bool _CaretIsWithinViewport;
		private ZalmeZa.Editor.TextDocumentCommands.IEditableDocument _CommandTarget;
		private CommandTargetRegistration _CommandTargetRegistration;
		private KeyboardShortcutSink _KeyboardShortcutSink;
		private Dravidor.GUI.Portable.Tooltips.AdvancedTooltipManager _TooltipManager;
		private System.Windows.Point _LastKnownPointerPositionForScrollBars;

		protected Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorThemeOverrides
			_ThemeOverrides;

		private AdvancedEditorTheme _Theme = new AdvancedEditorTheme();

		public AdvancedEditorTheme PortableTheme => _Theme;

		/// <summary>
		/// Order matters: a bar added with toFront goes to index 0, and OrderedBars keeps this
		/// order within each edge group.
		/// </summary>
		private List<IAdvancedEditorBar> _Bars = new List<IAdvancedEditorBar>();

		/// <summary>
		/// Filled only for line-level bars that have an element source and whose destination is the
		/// internal destination type.
		/// </summary>
		private Dictionary<ILineRelatedElementDestinationInternal, ILineLevelAdvancedEditorBar>
			_BarDestinations = new Dictionary<ILineRelatedElementDestinationInternal, ILineLevelAdvancedEditorBar>();

		/// <summary>
		/// Gives the keyboard focus to the editor, whose text area takes the keys.
		/// </summary>
		public void FocusOnTextArea()
		{
			Focus();
		}

		public bool IsReadOnly
		{
			get => _IsReadOnly;
			set
			{
				_IsReadOnly = value;
				// Only an EditableTextTarget receives the flag. Any other command target, or none,
				// leaves it stored only in _IsReadOnly.
				if (_CommandTarget is EditableTextTarget target)
					target.IsReadOnly = value;
			}
		}

		private bool DisplayCaret
		{
			// The caret counts as shown only when its opacity is exactly 1. With no caret, this
			// reads false and setting it does nothing.
			get => _Caret?.Opacity == 1;
			set
			{
				if (_Caret != null)
				{
					_Caret.Opacity = value ? 1 : 0;
					// Turning the caret on starts a stopped blink timer. Turning it off leaves the
					// timer running, so CaretTimer_Tick keeps toggling it.
					if (value && !_CaretTimer.IsEnabled)
						_CaretTimer.Start();
				}
			}
		}

		/// <summary>
		/// Yields top and bottom bars first, then left and right bars, each group in _Bars order. A
		/// bar whose Edge is none of the four does not appear.
		/// </summary>
		private IEnumerable<IAdvancedEditorBar> OrderedBars 
			=> _Bars.Where(b => b.Edge == PortableDirection.Top || b.Edge == PortableDirection.Bottom)
				.Concat(_Bars.Where(b => b.Edge == PortableDirection.Left || b.Edge == PortableDirection.Right));

		/// <summary>
		/// For a line-level bar with an element source, this goes through AddCustomElementSource,
		/// so it throws if called during a layout.
		/// </summary>
		public void AddEditorBar([NotNull] Dravidor.GUI.Portable.AdvancedEditor.IAdvancedEditorBar bar, bool toFront = false)
		{
			if (toFront)
				_Bars.Insert(0, bar);
			else
				_Bars.Add(bar);
			Children.Add(bar.Control);
			if (bar is ILineLevelAdvancedEditorBar lb && lb.ElementSource != null)
			{
				AddCustomElementSource(lb.ElementSource);
                if (lb.ElementDestination is ILineRelatedElementDestinationInternal destInt)
                    _BarDestinations[destInt] = lb;
			}

			InvalidateArrange();
		}

		/// <summary>
		/// Undoes AddEditorBar step for step. If the bar's element source is not in the list, the
		/// source removal does nothing.
		/// </summary>
		public void RemoveEditorBar([NotNull] Dravidor.GUI.Portable.AdvancedEditor.IAdvancedEditorBar bar)
		{
			_Bars.Remove(bar);
			Children.Remove(bar.Control);
			if (bar is ILineLevelAdvancedEditorBar lb && lb.ElementSource != null)
			{
				RemoveCustomElementSource(lb.ElementSource);
				if (lb.ElementDestination is ILineRelatedElementDestinationInternal destInt)
					_BarDestinations.Remove(destInt);
			}
			InvalidateArrange();
		}

		/// <summary>
		/// Always true here, so the wheel and scroll bar handlers log exceptions to the document
		/// instead of letting them escape.
		/// </summary>
		private bool
			CatchExceptions { get; }
				= true;

		public event System.EventHandler<KeyHandledEventArgs> PreviewPortableKeyboardEvent;

		/// <summary>
		/// Returns the Handled flag after every subscriber has run. With no subscribers, it returns
		/// whatever the event args already hold.
		/// </summary>
		bool RaisePreviewPortableKeyboardEvent(KeyHandledEventArgs evt)
		{
			PreviewPortableKeyboardEvent?.Invoke(this, evt);
			return evt.Handled;
		}

		/// <summary>
		/// Maps the pointer to a visual text position and offers a ClickArgs to the document root.
		/// A position outside the text returns false and leaves e untouched. Only a click the root
		/// marks as handled sets e.Handled and returns true.
		/// </summary>
		private bool
			RaiseClickedWithModifiers(PortableKeyModifiers modifiers, System.Windows.Input.MouseEventArgs e, bool isOnMouseUpInvocation = false)
		{
			var point = e.GetPosition(this);
			var visual = PixelCoordinatesToVisualPosition(point);
			if (!visual.IsValid)
				return false;
			var arg = new ClickArgs(modifiers, visual, isOnMouseUpInvocation);
			_Document?.Root?.HandleClickWithModifiers(arg);
			if (!arg.Handled)
				return false;

			e.Handled = true;
			return true;
		}

		void GoToVisualPosition(ILogWriter context, CharPosition pos, ThreadPriority viewMode, bool updateSelection, bool enableCaretsAtInvisibleCharacters)
		{
			// Does nothing when there is no command target.
			_CommandTarget?.Selection.GoToVisualPosition(context, pos, viewMode, updateSelection, enableCaretsAtInvisibleCharacters);
		}

		void
			AutoCopySelectionIfEnabled()
		{
			// Copies only when auto-copy is on, the document is an EditorContext3 and the
			// selection is valid and not empty.
			if (AutoCopySelection && _Document is EditorContext3 editor)
			{
				var selection = editor.Snapshot.SelectionRange;
				if (selection.IsValid && selection.ExclusiveEnd != selection.InclusiveStart)
				{
					try
					{
						// Any exception from the clipboard copy is swallowed, so a failed copy
						// leaves the selection and the caller unaffected.
						_CommandTarget?.Editing.CopyToClipboard(_Document?.ToContext(), false);
					}
					catch
					{

					}
				}
			}
		}

		protected event System.EventHandler<InputEvents> PreviewTerminalMouseEvent;

		/// <summary>
		/// Converts a point into a cell by truncating division. With EMSize 8 and LineHeight 16,
		/// point (37, 50) gives cell (4, 3), and x = -3 truncates to column 0. If either size is
		/// zero, it returns the default cursor instead of dividing by zero.
		/// </summary>
		LineCursor GetTerminalCoordinates(Point point)
		{
			double width = GlyphFactory.EMSize;
			double height = GlyphFactory.LineHeight;
			if (width == 0 || height == 0)
				return default(LineCursor);
			return new LineCursor((int)(point.X / width), (int)(point.Y / height));
		}

		bool RaisePreviewTerminalMouseEvent(System.Windows.Input.MouseButtonEventArgs e)
		{
			if (PreviewTerminalMouseEvent == null)
				return false;

			InputEvents.MouseButtonEvent arg;
			// Each press or release of the left, right or middle button becomes a button event
			// measured against the text area. The bool marks a release.
			switch (e.GetPointerUpdateKind())
			{
				case PointerUpdateKind.LeftButtonPressed:
					arg = new InputEvents.MouseButtonEvent(GetTerminalCoordinates(e.GetPosition(_TextArea)), MouseButton2.Left2, LastKnownKeyModifiers, false);
					break;
				case PointerUpdateKind.LeftButtonReleased:
					arg = new InputEvents.MouseButtonEvent(GetTerminalCoordinates(e.GetPosition(_TextArea)), MouseButton2.Left2, LastKnownKeyModifiers, true);
					break;
				case PointerUpdateKind.RightButtonPressed:
					arg = new InputEvents.MouseButtonEvent(GetTerminalCoordinates(e.GetPosition(_TextArea)), MouseButton2.Right2, LastKnownKeyModifiers, false);
					break;
				case PointerUpdateKind.RightButtonReleased:
					arg = new InputEvents.MouseButtonEvent(GetTerminalCoordinates(e.GetPosition(_TextArea)), MouseButton2.Right2, LastKnownKeyModifiers, true);
					break;
				case PointerUpdateKind.MiddleButtonPressed:
					arg = new InputEvents.MouseButtonEvent(GetTerminalCoordinates(e.GetPosition(_TextArea)), MouseButton2.Middle2, LastKnownKeyModifiers, false);
					break;
				case PointerUpdateKind.MiddleButtonReleased:
					arg = new InputEvents.MouseButtonEvent(GetTerminalCoordinates(e.GetPosition(_TextArea)), MouseButton2.Middle2, LastKnownKeyModifiers, true);
					break;
				default:
					// Any other pointer update produces no event, and the method returns false.
					arg = null;
					break;
			}

			if (arg != null)
				PreviewTerminalMouseEvent?.Invoke(this, arg);
			return arg?.Handled ?? false;
		}

		bool RaisePreviewTerminalMouseEvent(System.Windows.Input.MouseEventArgs e)
		{
			if (PreviewTerminalMouseEvent == null)
				return false;

			// Every mouse move is forwarded, provided there are subscribers.
			var args = new InputEvents.MouseMoveEvent(GetTerminalCoordinates(e.GetPosition(_TextArea)), LastKnownKeyModifiers);
				PreviewTerminalMouseEvent?.Invoke(this, args);
			return args.Handled;
		}

		bool
			RaisePreviewTerminalMouseEvent(PointerWheelEventArgs e)
		{
			if (PreviewTerminalMouseEvent == null)
				return false;

			// The vertical wheel delta is truncated to an int, so a fractional delta such as 0.5
			// arrives as 0.
			var args = new InputEvents.MouseWheelEvent(GetTerminalCoordinates(e.GetPosition(_TextArea)), LastKnownKeyModifiers, (int)e.Delta.Y);
			PreviewTerminalMouseEvent?.Invoke(this, args);
			return args.Handled;
		}

		/// <summary>
		/// The multiplier applied to vertical wheel and scroll bar deltas.
		/// </summary>
		private double
			_VerticalScrollingSpeed
				= 3;

		private System.Collections.Generic.List<Dravidor.GUI.Portable.AdvancedEditor.IAdvancedEditorElementSource>
			_ElementSources = new System.Collections.Generic.List<Dravidor.GUI.Portable.AdvancedEditor.IAdvancedEditorElementSource>();

		public Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorPresenter.ObservableThemeWrapper ObservableTheme { get; }
			= new ObservableThemeWrapper();

		private int
			_ThemeGeneration
				= 1;

		public double
			ScrollToEndProportion { get; set; } = 0.75;

		private int
			_RightAutoHideBarTrigger = int.MaxValue;

		private int
			_BottomAutoHideBarTrigger = int.MaxValue;

		public int
			MaxLineAttachmentHeightInLines { get; set; } = 10;

		public AdvancedEditorPresenter()
			: this(null, AdvancedEditorPresenterFlags.UseCodeFonts)
		{
		}

		public AdvancedEditorPresenter(ITextBuffer document, AdvancedEditorPresenterFlags flags = AdvancedEditorPresenterFlags.UseCodeFonts)
		{
			// The blink timer is created stopped. The DisplayCaret setter starts it when the caret
			// is shown.
			_CaretTimer = CreateDisabledTimer(_Theme.CaretBlinkInterval, CaretTimer_Tick);

			_Rebuilder = new Rebuilder(this);
			_GUIServiceLocator = new Dravidor.GUI.Portable.Services.GUIServiceLocator(this);
			_EnableTerminalCaretSemantics = (flags & AdvancedEditorPresenterFlags.EnableTerminalCaretSemantics) != 0;

			Children.Add(_TextArea = new TextArea(this));
			Children.Add(_OverlayLayer = new AuxiliaryControls.InteractiveContentLayer());
			TextAreaCursor = System.Windows.Input.Cursors.IBeam;
			// Bars are appended in order: line numbers, the vertical scroll bar if enabled, then
			// the horizontal tray.
			AddEditorBar(_LineNumberBar = new Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls.LineNumberBar(this));

			if ((flags & AdvancedEditorPresenterFlags.HideVerticalScrollBar) == 0)
				AddEditorBar(_VerticalScrollBar = new Dravidor.GUI.Portable.AdvancedEditor.AdvancedScrollBar { Orientation = System.Windows.Controls.Orientation.Vertical });

			// A tray is always assigned (a dummy one when CreateAdvancedTray is absent), so the
			// horizontal scroll hookups below run either way.
			if ((flags & AdvancedEditorPresenterFlags.CreateAdvancedTray) != 0)
				AddEditorBar(_HorizontalScrollbarTray = new Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls.HorizontalScrollBarTray(new Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls.HorizontalScrollBarTray.ModelImpl(this)));
			else
				AddEditorBar(_HorizontalScrollbarTray = new Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls.DummyHorizontalScrollBarTray());

			if (_VerticalScrollBar != null)
			{
				_VerticalScrollBar.FilterScrollDelta += _VerticalScrollBar_FilterScrollDelta;
				_VerticalScrollBar.FilterScrollBarAction += _VerticalScrollBar_FilterScrollBarAction;
				_VerticalScrollBar.AdvancedScrollBarScrolled += OnScrollBarScrolled;
			}

			if (_HorizontalScrollbarTray != null)
			{
				_HorizontalScrollbarTray.Bar.FilterScrollDelta += HorizontalScrollBar_FilterScrollDelta;
				_HorizontalScrollbarTray.Bar.AdvancedScrollBarScrolled += OnScrollBarScrolled;
			}

			AddCustomElementSource(new Dravidor.GUI.Portable.AdvancedEditor.SelectionHighlightSource());
			// Wheel events are caught in the preview phase and wrapped so they share a path with
			// the terminal wheel event.
			PreviewMouseWheel += (s, e) => HandlePreviewMouseWheel(s, new PointerWheelEventArgs(e));

			Document = document;
			OnDocumentChanged(document);
			ApplyAutoFocusReceiver(IsAutoFocusReceiver);

			// Unless the regular text box colors are reused, the foreground and background follow
			// ObservableTheme through bindings on the control itself.
			if ((flags & AdvancedEditorPresenterFlags.ReuseRegularTextBoxColors) == 0)
			{
				SetBinding(ForegroundProperty, new System.Windows.Data.Binding("ObservableTheme.Foreground") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.Self) });
				SetBinding(BackgroundProperty, new System.Windows.Data.Binding("ObservableTheme.Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.Self) });
			}

			// If both font flags are set, code fonts win. The parameterless constructor asks for
			// code fonts.
			if ((flags & AdvancedEditorPresenterFlags.UseCodeFonts) != 0)
				UseCodeFont = true;
			else if ((flags & AdvancedEditorPresenterFlags.UseTerminalFonts) != 0)
				UseTerminalFont = true;
		}

		private void _VerticalScrollBar_FilterScrollBarAction(object sender, ScrollBarActionEventArgs e)
		{
			// The scroll bar action is passed on only when the view's viewport is IAnchorable.
			if (_View?.Viewport is IAnchorable v)
				v.HandleScrollBarFilter(e);
		}

		public bool AutoHideHScrollBar
		{
			get => _AutoHideHScrollBar;
			set
			{
				_AutoHideHScrollBar = value;
				// Turning auto-hide on re-evaluates the bars at once, using the last pointer
				// position seen. Turning it off only invalidates.
				if (value)
					UpdateAutoHiddenScrollBars(_LastKnownPointerPositionForScrollBars);
				InvalidateEverything();
			}
		}

		private bool
			_AutoHideHScrollBar;

		bool
			_HideCaret;

		public bool HideCaret
		{
			get => _HideCaret;
			set
			{
				// Setting the same value returns early, which avoids a full invalidation.
				if (_HideCaret == value)
					return;
				_HideCaret = value;
				InvalidateEverything();
			}
		}

		protected System.Windows.Input.Cursor TextAreaCursor
		{
			get => _TextArea.Cursor;
			set => _TextArea.Cursor = value;
		}

		public void InvalidateEverything()
		{
			InvalidateArrange();
			_TextArea?.InvalidateVisual();
			foreach (var bar in _Bars)
				bar.Control?.InvalidateVisual();
			foreach (var child in Children)
				(child as UIElement)?.InvalidateVisual();
		}

		bool
			_UseCodeFont, _UseTerminalFont, _MeasureFPS;

		public bool
			EnableTerminalScrollingLimits { get; set; }

		public bool AutoCopySelection { get; set; }
		public bool AutoHideVScrollBar { get; set; }

		/// <summary>
		/// Setting this to false only clears the flag; the font resource references set earlier
		/// stay in place.
		/// </summary>
		public bool UseCodeFont
		{
			get => _UseCodeFont;
			set
			{
				_UseCodeFont = value;
				if (value)
				{
					SetResourceReference(PortableSimpleControl.FontFamilyProperty, Dravidor.GUI.Portable.CommonThemeKeys.Fonts.CodeFontFamilyKey);
					SetResourceReference(PortableSimpleControl.FontSizeProperty, Dravidor.GUI.Portable.CommonThemeKeys.Fonts.CodeFontSizeKey);
				}
			}
		}

		public bool UseTerminalFont
		{
			get => _UseTerminalFont;
			set
			{
				_UseTerminalFont = value;
				if (value)
				{
					SetResourceReference(PortableSimpleControl.FontFamilyProperty, Dravidor.GUI.Portable.CommonThemeKeys.Fonts.TerminalFontFamilyKey);
					SetResourceReference(PortableSimpleControl.FontSizeProperty, Dravidor.GUI.Portable.CommonThemeKeys.Fonts.TerminalFontSizeKey);
				}
			}
		}

		double _FPSPhase;

		private void HorizontalScrollBar_FilterScrollDelta(ref double delta)
		{
			// Converts a delta in characters into pixels. A delta of 2 with EMSize 8 becomes 16.
			delta *= GlyphFactory.EMSize;
		}

		private void _VerticalScrollBar_FilterScrollDelta(ref double delta)
		{
			// With the default speed of 3, a delta of 1 becomes 3.
			delta *= _VerticalScrollingSpeed;
		}

		private void HandlePreviewMouseWheel(object s, PointerWheelEventArgs e)
		{
			try
			{
				// Ignores wheel events whose source is outside this control's visual tree. A
				// source that is not a DependencyObject yields null, which is not false, so
				// processing continues.
				if ((e.Source as DependencyObject)?.WalkVisualStack().Any(x => x == this) == false)
					return;

				// Wheel events from inside the line-linked overlay are left for the overlay.
				if (_LineLinkedOverlay != null && ((e.Source as DependencyObject)?.WalkVisualStack().Contains(_LineLinkedOverlay) ?? false))
					return;

				var p0 = e.GetPosition(this);
				// Terminal subscribers get the wheel first; if they handle it, no scrolling
				// happens.
				if (RaisePreviewTerminalMouseEvent(e))
					return;

				// Scrolls only when the pointer is inside the text area clip recorded at the last
				// layout.
				if (_LastKnownTextAreaClip.Contains(p0))
				{
					// Deltas are negated so that a positive wheel delta scrolls up. For example,
					// Delta.Y = 1 gives dy = -1, which the filter turns into -3.
					double dx = -e.Delta.X, dy = -e.Delta.Y;
					HorizontalScrollBar_FilterScrollDelta(ref dx);
					_VerticalScrollBar_FilterScrollDelta(ref dy);
					DoScrollAndUpdateBars(new Vector(dx, dy));
				}
			}
			catch (System.Exception ex) when (CatchExceptions)
			{
				_Document?.LogError(ex, "failed to process mouse wheel");
			}
		}

		private void OnScrollBarScrolled(object sender, AdvancedScrollBarScrolledEventArgs e)
		{
			try
			{
				// The vertical bar sets the Y offset. Any other sender, meaning the horizontal
				// tray's bar, sets X.
				if (sender == _VerticalScrollBar)
					ScrollOffset = new Vector(ScrollOffset.X, e.NewValue);
				else
					ScrollOffset = new Vector(e.NewValue, ScrollOffset.Y);
			}
			catch (System.Exception ex) when (CatchExceptions)
			{
				_Document?.LogError(ex, "failed to process scroll bar update");
			}
		}

		private System.Windows.Rect
			_LastKnownTextAreaClip;

		System.IDisposable
			_ThemeHandle;

		public void AddCustomElementSource([JetBrains.Annotations.NotNull] IAdvancedEditorElementSource source)
		{
			if (_LayoutInProgress > 0)
				throw new System.InvalidOperationException("Cannot add custom element sources while the a layout is active");

			// Duplicates are allowed. A source's list index matters, because removal tells the
			// text area which index went away.
			_ElementSources.Add(source);
			InvalidateLayout();
		}

		public void RemoveCustomElementSource([JetBrains.Annotations.NotNull] IAdvancedEditorElementSource source)
		{
			if (_LayoutInProgress > 0)
				throw new System.InvalidOperationException("Cannot add custom element sources while the a layout is active");
			// Only the first occurrence is removed. Its former index is passed to the text area
			// once the list has shifted.
			var i = _ElementSources.IndexOf(source);
			if (i < 0)
				return;
			_ElementSources.RemoveAt(i);
			_TextArea.OnCustomElementSourceDeleted(i);

			InvalidateLayout();
		}

		Dravidor.GUI.Portable.AdvancedEditor.AdvancedEditorPresenter.SplitLinePresenter
			_SplitLines;

		private void CaretTimer_Tick(object sender, EventArgs e)
		{
			if (_Caret == null)
				return;
			// Each tick flips the caret's visibility, which makes it blink while the timer runs.
			DisplayCaret = !DisplayCaret;
		}

		bool
			_HideHorizontalScrollBar;

		public bool
			WrapLines { get; set; }

		InteractivePopup
			_GenericInteractivePopup;

		CompletionPopup _ActiveCompletionPopup;
		ArgumentHintPopup _ActiveHintPopup;

		PresentableOverlay _TopRightOverlay;

		public bool IsSingleLine { get; set; }

		IEnumColorManager _TokenColors;

		public IEnumColorManager TokenColors
		{
			get => TokenColorsProperty.GetValue(this);
			set => TokenColorsProperty.SetValue(this, value);
		}

		PortableThickness
			_Padding;

		LineLinkedOverlay _LineLinkedOverlay;

		public IVisualScrollBarOverlayModel LeftScrollBarOverlay
		{
			// Without a vertical scroll bar, these overlay getters return null and their setters
			// are ignored.
			get => _VerticalScrollBar?.LeftOverlay;
			set
			{
				if (_VerticalScrollBar != null)
					_VerticalScrollBar.LeftOverlay = value;
			}
		}

		public IVisualScrollBarOverlayModel RightScrollBarOverlay
		{
			get => _VerticalScrollBar?.RightOverlay;
			set
			{
				if (_VerticalScrollBar != null)
					_VerticalScrollBar.RightOverlay = value;
			}
		}
		public IVisualScrollBarOverlayModel MidScrollBarOverlay
		{
			get => _VerticalScrollBar?.MidOverlay;
			set
			{
				if (_VerticalScrollBar != null)
					_VerticalScrollBar.MidOverlay = value;
			}
		}

		/// <summary>
		/// Element source changes only need a new arrange pass, not a new measure.
		/// </summary>
		private void InvalidateLayout() => this.InvalidateArrange();

        public bool HighlightEditedLine { get; set; }
    }

	public partial class AdvancedEditorPresenter
	{
		/// <summary>
		/// May be null. The constructor assigns it and then calls OnDocumentChanged directly.
		/// </summary>
		[JetBrains.Annotations.CanBeNull]
		public ITextBuffer Document
		{
			get => GetValue(DocumentProperty);
			set => SetValue(DocumentProperty, value);
		}

		public string FPSText
		{
			get => GetValue(FPSTextProperty);
			set => SetValue(FPSTextProperty, value);
		}

		public bool MeasureFPS
		{
			get => GetValue(MeasureFPSProperty);
			set => SetValue(MeasureFPSProperty, value);
		}

		public bool ShowLineNumberBar
		{
			get => GetValue(ShowLineNumberBarProperty);
			set => SetValue(ShowLineNumberBarProperty, value);
		}

		/// <summary>
		/// Read once in the constructor through ApplyAutoFocusReceiver.
		/// </summary>
		public bool IsAutoFocusReceiver
		{
			get => IsAutoFocusReceiverProperty.GetValue(this);
			set => IsAutoFocusReceiverProperty.SetValue(this, value);
		}

		public Thickness Padding
		{
			get => PaddingProperty.GetValue(this);
			set => PaddingProperty.SetValue(this, value);
		}

		public System.Windows.Media.Brush Background
		{
			get => (System.Windows.Media.Brush)GetValue(BackgroundProperty);
			set => SetValue(BackgroundProperty, value);
		}

		public System.Windows.Media.Brush Foreground
		{
			get => (System.Windows.Media.Brush)GetValue(ForegroundProperty);
			set => SetValue(ForegroundProperty, value);
		}
	}
}

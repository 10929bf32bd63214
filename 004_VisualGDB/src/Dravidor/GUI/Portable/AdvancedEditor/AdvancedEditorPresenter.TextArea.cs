/*
 * Defines the editor presenter's styled properties and a nested text area that holds the line
 * visuals, maps pixel points to document positions and back, and turns mouse and keyboard input
 * into caret moves, selection, typing and auto-scrolling. Line presenters are added during layout
 * and tagged with a layout generation. After arrange, PostArrange drops presenters and highlight
 * elements from older generations and sorts the remaining lines by vertical position, which the
 * coordinate lookups depend on. Input handlers share the drag flag, the auto-scroll delta and the
 * scroll timer. Small helper types cover the view scroll command, an observable brush pair and a
 * brush tagged with a generation.
 */
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls;
using Dravidor.GUI.Portable.AttachedProperties;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Theming;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.TextDocumentCommands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    public partial class AdvancedEditorPresenter : PortableSimpleControlWithChildren, IEditorHost3, IEditorSurface, IElementWithFocusHook, IDebuggerTipPopupHost
    {
        /// <summary>
        /// Registered with a null default, so the presenter starts with no document until one is
        /// bound or assigned.
        /// </summary>
        public static readonly StyledProperty<ITextBuffer> DocumentProperty = PortablePropertyFactory<ITextBuffer>.Register<AdvancedEditorPresenter>(nameof(Document), null);

        /// <summary>
        /// Registered as two-way, so a value written by the presenter can flow back to a bound
        /// source.
        /// </summary>
        public static readonly StyledProperty<string> FPSTextProperty = PortablePropertyFactory<string>.Register<AdvancedEditorPresenter>(nameof(FPSText), null, PortablePropertyFlags.IsTwoWay);

        public static readonly StyledProperty<bool> MeasureFPSProperty = PortablePropertyFactory<bool>.Register<AdvancedEditorPresenter>(nameof(MeasureFPS), defaultValue: false);

        public static readonly StyledProperty<bool> ShowLineNumberBarProperty = PortablePropertyFactory<bool>.Register<AdvancedEditorPresenter>(nameof(ShowLineNumberBar), defaultValue: true);

        public static readonly StyledProperty<IEnumColorManager> TokenColorsProperty = PortablePropertyFactory<IEnumColorManager>.Register<AdvancedEditorPresenter>(nameof(TokenColors), null);

        public static readonly StyledProperty<bool> IsAutoFocusReceiverProperty = PortablePropertyFactory<bool>.Register<AdvancedEditorPresenter>(nameof(IsAutoFocusReceiver), true);

        /// <summary>
        /// Changing the padding triggers both a new measure pass and a redraw.
        /// </summary>
        public static readonly StyledProperty<System.Windows.Thickness> PaddingProperty = PortablePropertyFactory<System.Windows.Thickness>.Register<AdvancedEditorPresenter>(nameof(Padding), default(System.Windows.Thickness), PortablePropertyFlags.AffectsMeasure | PortablePropertyFlags.AffectsRender);

        /// <summary>
        /// Background and Foreground reuse the standard Control properties through AddOwner rather
        /// than registering new ones, so they keep the same property identity.
        /// </summary>
        public static readonly System.Windows.DependencyProperty BackgroundProperty = System.Windows.Controls.Control.BackgroundProperty.AddOwner(typeof(AdvancedEditorPresenter));
        public static readonly System.Windows.DependencyProperty ForegroundProperty = System.Windows.Controls.Control.ForegroundProperty.AddOwner(typeof(AdvancedEditorPresenter));

        /// <summary>
        /// Child control that draws the editor background and holds, in child order, four highlight
        /// layers, then the line visuals, then OverlayLayer on top.
        /// </summary>
        class TextArea : PortableSimpleControlWithChildren, IElementWithFocusHook
        {
            AdvancedEditorPresenter _Editor;
            /// <summary>
            /// Main line presenters, sorted by RelativeY after each PostArrange; the pixel lookups
            /// scan this list in order and stop at the first match.
            /// </summary>
            readonly List<LinePresenter> _OrderedLines = new List<LinePresenter>();
            /// <summary>
            /// Extra presenters that are placed among the children and cleaned up by generation,
            /// but never searched by the coordinate lookups.
            /// </summary>
            readonly List<LinePresenter> _AuxiliaryLines = new List<LinePresenter>();
            public readonly StaticContentLayer U1_SelectedLineHighlight, U2_CustomTextHighlights, U3_DebuggerHighlights, U4_SelectionHighlights, OverlayLayer;
            /// <summary>
            /// Set by a left press and cleared on release or document change; while set, mouse
            /// moves extend the selection.
            /// </summary>
            bool _IsMouseDown;
            DispatcherTimer _ScrollTimer;

            public TextArea(AdvancedEditorPresenter editor)
            {
                _Editor = editor;
                // The timer starts disabled and is only enabled by mouse moves during a drag that
                // leave the text; each tick scrolls by AutoScrollDelta.
                _ScrollTimer = CreateDisabledTimer(_Editor._Theme.AutoScrollInterval, AutoScrollTimer_Tick);
                // Children are added in this order so that the highlight layers come first and
                // OverlayLayer is last; AddLinePresenter relies on OverlayLayer staying the last
                // child.
                Children.Add(U1_SelectedLineHighlight = new StaticContentLayer());
                Children.Add(U2_CustomTextHighlights = new StaticContentLayer());
                Children.Add(U3_DebuggerHighlights = new StaticContentLayer());
                Children.Add(U4_SelectionHighlights = new StaticContentLayer());
                Children.Add(OverlayLayer = new StaticContentLayer());
                Focusable = true;
            }

            /// <summary>
            /// Removes every line visual from Children and detaches each presenter from its line;
            /// the five layers stay in place.
            /// </summary>
            public void ResetLines()
            {
                // The visuals are collected into a set first so that all of them are removed from
                // Children in one call.
                Children.RemoveAll(_OrderedLines.Concat(_AuxiliaryLines).Select(x => x.InlinePresenter).ToHashSet());
                foreach (var line in _OrderedLines.Concat(_AuxiliaryLines))
                    line.DetachFromLine();
                _OrderedLines.Clear();
                _AuxiliaryLines.Clear();
            }

            void AutoScrollTimer_Tick(object sender, EventArgs e)
            {
                _Editor.DoScrollAndUpdateBars(new System.Windows.Vector(0, AutoScrollDelta));
            }

            protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
            {
                base.OnRender(drawingContext);
                // Fills the whole control with the editor's Background brush before any child
                // visual is drawn over it.
                drawingContext.DrawRectangle(_Editor.Background, null, Bounds);
            }

            public void AddLinePresenter(LinePresenter linePresenter, bool isAuxiliary = false)
            {
                // Inserting at Count - 1 puts the line visual just before OverlayLayer, so overlay
                // content stays after every line in child order.
                Children.Insert(Children.Count - 1, linePresenter.InlinePresenter);
                if (isAuxiliary)
                    _AuxiliaryLines.Add(linePresenter);
                else
                    _OrderedLines.Add(linePresenter);
            }

            public CharPosition TranslatePixelCoordinatesToPosition(System.Windows.Point pos, out ThreadPriority viewMode)
                => TranslatePixelCoordinatesToPosition(new System.Windows.Vector(pos.X, pos.Y), out viewMode);

            /// <summary>
            /// Finds the first line whose bottom reaches pos.Y, or the last line if none does, so
            /// points below the text map to the last line. Example: lines at Y 0 and 16, each 16
            /// high, pos.Y 20: the first bottom (16) is below 20 and is skipped, so the second line
            /// is used. A point above the first line maps to the first line. With no lines it
            /// returns a default position and ThreadPriority.None.
            /// </summary>
            public CharPosition TranslatePixelCoordinatesToPosition(System.Windows.Vector pos, out ThreadPriority viewMode)
            {
                for (int i=0; i<_OrderedLines.Count; i++)
                {
                    var ol = _OrderedLines[i];
                    if (ol.InlinePresenter.RelativeY + ol.Height < pos.Y && ol != _OrderedLines.LastOrDefault())
                        continue;

                    double x = pos.X - ol.InlinePresenter.RelativeX;
                    // X is made relative to the line visual; the presenter returned here, possibly
                    // a different one, supplies the line, view mode and element lookup.
                    var resultOrigin = ol.SubstituteAuxiliaryLine(x);
                    viewMode = resultOrigin.LastViewMode;

                    int flags;
                    // The Y passed on is relative to the top of the line visual, and the flags
                    // from the lookup go into the resulting position.
                    var el = resultOrigin.LocatePrecedingTextElement(x, pos.Y - ol.InlinePresenter.RelativeY, out flags);
                    return new CharPosition(resultOrigin.Line, el, flags);
                }

                viewMode = ThreadPriority.None;
                return default(CharPosition);


            }

            /// <summary>
            /// Returns the pixel point of a source location inside this control, or null when the
            /// document cannot map it to a line or that line has no presenter in the ordered list.
            /// </summary>
            public System.Windows.Point? TranslateCoordinatesToPosition(SourceCoordinates coordinates)
            {
                var language = _Editor.Document.LanguageInformation.TranslateCoordinatesToLanguageCoordinates(coordinates);
                if (language.Line == null)
                    return null;
                foreach (var ol in _OrderedLines)
                {
                    if (ol.Line == language.Line)
                    {
                        var inline = ol.StructuredPositionToPixels(language.Element, language.Offset);
                        // The line's TopMargin is added to Y, so the point is measured from the
                        // visual's top edge and not from the text's top.
                        return new System.Windows.Point(ol.InlinePresenter.RelativeX + inline.X, ol.InlinePresenter.RelativeY + ol.TopMargin + inline.Y);
                    }
                }
                return null;
            }

            /// <summary>
            /// Bottom edge of the given line's visual in this control's coordinates, or null when
            /// that line is not among the ordered presenters.
            /// </summary>
            public double? GetLineBottom(IInstructionNode line)
            {
                foreach(var ol in _OrderedLines)
                {
                    if (ol.Line == line)
                        return ol.InlinePresenter.RelativeY + ol.Height;
                }

                return null;
            }

            /// <summary>
            /// Same rule as the pixel lookup: the first line whose bottom is at or below y,
            /// otherwise the last line; null only when there are no lines.
            /// </summary>
            public IInstructionNode LocateLineForPosition(int y)
            {
                for (int i = 0; i < _OrderedLines.Count; i++)
                {
                    var ol = _OrderedLines[i];
                    if (ol.InlinePresenter.RelativeY + ol.Height >= y || ol == _OrderedLines.LastOrDefault())
                        return ol.Line;
                }

                return null;
            }
            protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
            {
                return base.ArrangeOverride(finalSize);
            }

            /// <summary>
            /// Runs after arrange with the current layout generation: presenters not refreshed in
            /// this pass are removed, the rest are sorted by RelativeY, and each layer drops
            /// elements from other generations.
            /// </summary>
            internal void PostArrange(int layoutGeneration)
            {
                CleanupPresenters(_OrderedLines, layoutGeneration);
                if(_AuxiliaryLines.Count>0)
                    CleanupPresenters(_AuxiliaryLines, layoutGeneration);
                // The sort restores the top-to-bottom order that the linear lookups above assume,
                // since presenters may have been added in any order during layout.
                _OrderedLines.Sort((x, y) => x.InlinePresenter.RelativeY.CompareTo(y.InlinePresenter.RelativeY));
                U1_SelectedLineHighlight.CleanupElementsOutsideGeneration(layoutGeneration);
                U2_CustomTextHighlights.CleanupElementsOutsideGeneration(layoutGeneration);
                U3_DebuggerHighlights.CleanupElementsOutsideGeneration(layoutGeneration);
                U4_SelectionHighlights.CleanupElementsOutsideGeneration(layoutGeneration);
                OverlayLayer.CleanupElementsOutsideGeneration(layoutGeneration);
            }

            /// <summary>
            /// Visuals of stale presenters are collected into a set first, so the list is not
            /// changed while it is indexed; both the list and Children are then filtered in one
            /// pass each.
            /// </summary>
            private void CleanupPresenters(List<LinePresenter> lines, int layoutGeneration)
            {
                HashSet<System.Windows.Media.Visual> removedPresenters = new HashSet<System.Windows.Media.Visual>();
                for (int i = 0; i < lines.Count; i++)
                    if (lines[i].Generation != layoutGeneration)
                    {
                        // Each stale presenter is detached from its line before its visual is
                        // removed.
                        lines[i].DetachFromLine();
                        removedPresenters.Add(lines[i].InlinePresenter);
                    }
                lines.RemoveAll(x => removedPresenters.Contains(x.InlinePresenter));

                Children.RemoveAll(removedPresenters);
            }

            /// <summary>
            /// Forwards the deleted index to every presenter, auxiliary ones included.
            /// </summary>
            public void OnCustomElementSourceDeleted(int index)
            {
                foreach (var ol in _OrderedLines)
                    ol.OnCustomElementSourceDeleted(index);
                foreach (var ol in _AuxiliaryLines)
                    ol.OnCustomElementSourceDeleted(index);
            }

            ITextBuffer Document => _Editor._Document;

            /// <summary>
            /// Scope helper wrapped around keyboard handling: it records the overwrite mode when
            /// created and, on Dispose, compares it with the current mode.
            /// </summary>
            class SelectionUpdater : IDisposable
            {
                TextArea _TextArea;
                bool _WasOverwriteMode;

                public SelectionUpdater(TextArea textArea)
                {
                    _TextArea = textArea;
                    var editor = textArea._Editor;
                    // A missing command target is recorded as overwrite mode off.
                    _WasOverwriteMode = editor._CommandTarget?.Editing.IsOverwriteMode == true;
                }

                public void Dispose()
                {
                    // When the mode changed during the keystroke, the layout is invalidated, and a
                    // running caret timer is stopped and started again so its interval counts from
                    // now.
                    if (_TextArea._Editor._CommandTarget?.Editing.IsOverwriteMode != _WasOverwriteMode)
                    {
                        _TextArea._Editor.InvalidateLayout();
                        if (_TextArea._Editor._CaretTimer.IsEnabled)
                        {
                            _TextArea._Editor._CaretTimer.Stop();
                            _TextArea._Editor._CaretTimer.Start();
                        }
                    }

                }
            }

            /// <summary>
            /// Order matters: focus on left press, then the terminal preview hook, then the
            /// document check, then a modifier click that may consume the event, then word
            /// selection or caret placement. Only a left press starts a drag with mouse capture.
            /// </summary>
            protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
            {
                base.OnMouseDown(e);

                try
                {
                    bool isLeft = e.GetPointerUpdateKind() == PointerUpdateKind.LeftButtonPressed;
                    if (isLeft)
                        Focus();

                    if (_Editor.RaisePreviewTerminalMouseEvent(e))
                        return;

                    if (Document == null)
                        return;

                    if (isLeft && LastKnownKeyModifiers != default(PortableKeyModifiers) && _Editor.RaiseClickedWithModifiers(LastKnownKeyModifiers, e))
                        return;

                    // Non-left buttons are dropped while the tooltip manager blocks text editing;
                    // if not blocked they fall through to the caret placement below.
                    if (!isLeft && _Editor.Document.TooltipManager.BlockTextEditing)
                        return;

                    // A left double click selects the word at the point instead of moving the
                    // caret.
                    if (e.ClickCount == 2 && isLeft)
                    {
                        var position = TranslatePixelCoordinatesToPosition(e.GetPosition(this), out _);
                        _Editor._CommandTarget?.Selection.SelectCurrentWordEx(_Editor._Document?.ToContext(), position, enableCaretsAtInvisibleCharacters: _Editor._EnableTerminalCaretSemantics);
                        _Editor.AutoCopySelectionIfEnabled();
                    }
                    else
                    {
                        var position = TranslatePixelCoordinatesToPosition(e.GetPosition(this), out var viewMode);
                        // With Shift held the caret move extends the selection; otherwise it just
                        // moves the caret.
                        _Editor.GoToVisualPosition(_Editor._Document?.ToContext(), position, viewMode, IsSelectionModifierActive, enableCaretsAtInvisibleCharacters: _Editor._EnableTerminalCaretSemantics);
                    }

                    if (isLeft)
                    {
                        _IsMouseDown = true;
                        e.CaptureMouse(this, true);
                    }
                }
                catch (Exception ex) when (_Editor.CatchExceptions)
                {
                    _Editor._Document?.LogError(ex, "failed to process mouse down");
                }
            }

            /// <summary>
            /// The editor's preview handler can consume the event before the text area sees it.
            /// </summary>
            protected override void OnPortableKeyboardEvent(KeyHandledEventArgs evt)
            {
                if (_Editor.RaisePreviewPortableKeyboardEvent(evt))
                    return;
                DoHandlePortableKeyboardEvent(evt);
            }

            private void DoHandlePortableKeyboardEvent(KeyHandledEventArgs evt)
            {
                try
                {
                    using (new SelectionUpdater(this))
                    {  if (evt is KeyHandledEventArgs.KeyDownEventArgs kd && kd.Code == PortableKeyCode.Enter && kd.Modifiers == default(PortableKeyModifiers))
                        {
                            HandleKeyEvent(new KeyHandledEventArgs.TextInputEventArgs("\n"));
                            kd.Handled = true;
                        }
                        else if(_Editor._KeyboardShortcutSink!=null && evt is KeyHandledEventArgs.KeyDownEventArgs)
                        {
                            if(_Editor._KeyboardShortcutSink?.TryProcessShortcut(((KeyHandledEventArgs.KeyDownEventArgs)evt).ToKeyInput()) ?? false)
                                evt.Handled = true;
                        }
                        else//Be careful when moving it before the SelectionUpdater or after it.
                            HandleKeyEvent(evt);
                    }
                }
                catch(Exception ex) when (_Editor.CatchExceptions)
                {
                    _Editor._Document?.LogError(ex, "failed to process keydown");
                }
            }

            /// <summary>
            /// -1 while a drag is above the line under the pointer, 1 while below the text, 0
            /// otherwise; read by the scroll timer and by the final caret placement on release.
            /// </summary>
            public int AutoScrollDelta { get; private set; }

            bool IsSelectionModifierActive => (LastKnownKeyModifiers & PortableKeyModifiers.Shift) != 0;

            /// <summary>
            /// Key-downs go to the canonical command handler; text input is typed at the command
            /// target. Nothing happens when there is no command target.
            /// </summary>
            void HandleKeyEvent(KeyHandledEventArgs evt)
            {
                var target = _Editor._CommandTarget;
                if (target == null)
                    return;
               
                if (evt is KeyHandledEventArgs.KeyDownEventArgs ke)
                {
                    if (CommandKeyHandler.TryProcessAsCanonicalCommands(ke, target))
                        ke.Handled = true;
                }
                else if(evt is KeyHandledEventArgs.TextInputEventArgs ce)
                {
                    // Both "\r" and "\n" become a single "\n".
                    if(ce.Text == "\r" || ce.Text == "\n")
                        target.Editing.ProcessTypedText(null, "\n");
                    else if(ce.Text.Length > 0 && ce.Text[0] >= ' ')
                        target.Editing.ProcessTypedText(null, ce.Text);
                    ce.Handled = true;
                }
            }

            protected override void OnMouseUp(System.Windows.Input.MouseButtonEventArgs e)
            {
                base.OnMouseUp(e);
                if (_Editor.RaisePreviewTerminalMouseEvent(e))
                    return;

                // Only a left release ends a drag; other buttons are ignored after the preview
                // hook.
                if (Document == null || e.GetPointerUpdateKind() != PointerUpdateKind.LeftButtonReleased)
                    return;
                ProcessMouseUp(e);
            }

            /// <summary>
            /// Ends a drag: clears the flag, stops the timer and releases capture. It is also
            /// called from mouse move when the button is found released, so a missed release still
            /// ends the drag.
            /// </summary>
            private void ProcessMouseUp(System.Windows.Input.MouseEventArgs e)
            {
                try
                {
                    _IsMouseDown = false;
                    _ScrollTimer.IsEnabled = false;
                    e.CaptureMouse(this, false);
                    if (AutoScrollDelta != 0)
                    {
                        // If auto-scroll was active, the caret is placed at the bottom-right
                        // corner of the area when scrolling down or the top-left when scrolling
                        // up, so the selection ends at the visible edge.
                        var position = TranslatePixelCoordinatesToPosition(AutoScrollDelta > 0 ? new System.Windows.Vector(Bounds.Width, Bounds.Height) : new System.Windows.Vector(0, 0), out var viewMode);
                        _Editor.GoToVisualPosition(_Editor._Document?.ToContext(), position, viewMode, IsSelectionModifierActive, enableCaretsAtInvisibleCharacters: _Editor._EnableTerminalCaretSemantics);
                    }
                    AutoScrollDelta = 0;
                    // The mouse-up modifier click is raised only for a real left release, not when
                    // this runs from mouse move with plain move arguments.
                    if ((e as System.Windows.Input.MouseButtonEventArgs)?.GetPointerUpdateKind() is PointerUpdateKind.LeftButtonReleased && LastKnownKeyModifiers != default(PortableKeyModifiers))
                        _Editor.RaiseClickedWithModifiers(LastKnownKeyModifiers, e, isOnMouseUpInvocation:true);
                }
                catch (Exception ex) when (_Editor.CatchExceptions)
                {
                    _Editor._Document?.LogError(ex, "failed to process mouse up");
                }
            }

            protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
            {
                base.OnMouseMove(e);
                try
                {
                    // The auto-hidden scroll bars are updated on every move, before the preview
                    // hook can consume the event.
                    _Editor.UpdateAutoHiddenScrollBars(e.GetPosition(_Editor));
                    if (_Editor.RaisePreviewTerminalMouseEvent(e))
                        return;

                    if (_IsMouseDown)
                    {
                        if (!e.IsLeftButtonDown(this))
                        {
                            ProcessMouseUp(e);
                            return;
                        }

                        var pos = e.GetPosition(this);
                        var coords = TranslatePixelCoordinatesToPosition(pos, out var viewMode);
                        // Scrolling up starts when the pointer is above the top of the line it
                        // maps to, which only happens above the first line. Scrolling down needs
                        // the pointer below that line's bottom and below the control. Example:
                        // height 300, last line bottom 296; Y 310 gives 1, Y 298 gives 0.
                        if (coords.Line?.Presenter is LinePresenter presenter && pos.Y < presenter.InlinePresenter.RelativeY)
                            AutoScrollDelta = -1;
                        else if (coords.Line?.Presenter is LinePresenter presenter2 && pos.Y > presenter2.InlinePresenter.RelativeY + presenter2.Height && pos.Y > Bounds.Height)
                            AutoScrollDelta = 1;
                        else
                            AutoScrollDelta = 0;

                        _ScrollTimer.IsEnabled = AutoScrollDelta != 0;
                        // During a drag the selection is always extended to the pointer, whatever
                        // the Shift state.
                        _Editor.GoToVisualPosition(_Editor._Document?.ToContext(), coords, viewMode, true, enableCaretsAtInvisibleCharacters: _Editor._EnableTerminalCaretSemantics);
                        _Editor.AutoCopySelectionIfEnabled();
                    }

                }
                catch (Exception ex) when (_Editor.CatchExceptions)
                {
                    _Editor._Document?.LogError(ex, "failed to process mouse move");
                }
            }


            protected override void OnIsKeyboardFocusedChanged(System.Windows.DependencyPropertyChangedEventArgs e)
            {
                // The caret is shown and its timer runs only while this control has keyboard
                // focus.
                _Editor.DisplayCaret = _Editor._CaretTimer.IsEnabled = IsKeyboardFocused;
                base.OnIsKeyboardFocusedChanged(e);
            }

            internal void OnDocumentChanged(ITextBuffer document)
            {
                // A new document cancels any drag in progress.
                _IsMouseDown = false;
            }

            System.Windows.Rect _HighlightedLineRect;
            SelectedLineHighlightPresenter _SelectedLineFill, _SelectedLineBorder;

            internal System.Windows.Rect HighlightedLineRect
            {
                get => _HighlightedLineRect;
                // Equal values are ignored; a zero-by-zero rect removes both presenters. A
                // presenter of the same size is moved in place, otherwise it is disposed and
                // rebuilt.
                set
                {
                    if (_HighlightedLineRect == value)
                        return;
                    _HighlightedLineRect = value;

                    if (value.Width == 0 && value.Height == 0)
                    {
                        ActionDisposable.DisposeAndClear(ref _SelectedLineFill);
                        ActionDisposable.DisposeAndClear(ref _SelectedLineBorder);
                        return;
                    }

                    // True only when border and fill are solid brushes of the same color; then the
                    // fill is drawn one pixel larger on each side and no border presenter is made.
                    bool isBorderAndFillSame = _Editor._Theme.EditedLineBorder is System.Windows.Media.SolidColorBrush bs && _Editor._Theme.EditedLineFill is System.Windows.Media.SolidColorBrush bf && bs.Color == bf.Color;

                    if (_SelectedLineFill?.TryMove(value) != true)
                    {
                        ActionDisposable.DisposeAndClear(ref _SelectedLineFill);
                        if (_Editor._Theme.EditedLineFill != null)
                            _SelectedLineFill = new SelectedLineHighlightPresenter(U1_SelectedLineHighlight, _Editor, value, false, isBorderAndFillSame);
                    }

                    if (_SelectedLineBorder?.TryMove(value) != true)
                    {
                        ActionDisposable.DisposeAndClear(ref _SelectedLineBorder);
                        if (_Editor._Theme.EditedLineBorder != null && !isBorderAndFillSame)
                            _SelectedLineBorder = new SelectedLineHighlightPresenter(OverlayLayer, _Editor, value, true);
                    }

                }
            }

            /// <summary>
            /// Draws one fill or frame rectangle at local origin with the size fixed at
            /// construction; only its Offset changes when moved.
            /// </summary>
            class SelectedLineHighlightPresenter : PortableDrawingVisual, IDisposable
            {
                private readonly PortableContainerVisual _Container;
                AdvancedEditorPresenter _Editor;
                private readonly bool _IsFrame;
                private readonly bool _ExtendRect;
                System.Windows.Size _Size;

                /// <summary>
                /// Adds itself to the container on construction and removes itself on Dispose, so
                /// its lifetime controls its presence in the layer.
                /// </summary>
                public SelectedLineHighlightPresenter(PortableContainerVisual container, AdvancedEditorPresenter editor, System.Windows.Rect rect, bool isFrame, bool extendRect = false)
                {
                    _Container = container;
                    _Editor = editor;
                    _IsFrame = isFrame;
                    _ExtendRect = extendRect;
                    _Size = rect.Size;
                    _Container.VisualChildren.Add(this);
                    TryMove(rect);
                }

                public override void Render(System.Windows.Media.DrawingContext context)
                {
                    System.Windows.Rect rect = new System.Windows.Rect(new System.Windows.Point(0, 0), _Size);
                    // Extended rect example: size 100 by 16 gives (-1, -1, 102, 18).
                    if (_ExtendRect)
                        rect = new System.Windows.Rect(-1, -1, _Size.Width + 2, _Size.Height + 2);

                    if (_IsFrame)
                        context.DrawRectangle(null, new System.Windows.Media.Pen(_Editor.PortableTheme.EditedLineBorder, 1), rect);
                    else
                        context.DrawRectangle(_Editor._Theme.EditedLineFill, null, rect);
                }

                /// <summary>
                /// Fails when the size differs, because the drawn content depends on the stored
                /// size; the caller then builds a new presenter.
                /// </summary>
                public bool TryMove(System.Windows.Rect value)
                {
                    if (value.Size != _Size)
                        return false;
                    Offset = new System.Windows.Vector(value.Left, value.Top);
                    return true;
                }

                public void Dispose()
                {
                    _Container.VisualChildren.Remove(this);
                }
            }

            /// <summary>
            /// Drops both highlight presenters; new ones are built only by a later
            /// HighlightedLineRect change.
            /// </summary>
            internal void OnThemeChanged()
            {
                ActionDisposable.DisposeAndClear(ref _SelectedLineFill);
                ActionDisposable.DisposeAndClear(ref _SelectedLineBorder);
            }

            public void FocusProgrammatically()
            {
                // If the overlay's controller accepts the lock for a text-editor refocus, focus is
                // not moved.
                if (_Editor._TopRightOverlay?.Controller is OverlayController locker && locker.TryLock(FocusReason.TextEditorRefocus))
                    return;
                Focus();
            }

            /// <summary>
            /// Character 8 and tab become Back and Tab key-downs; any other character becomes
            /// one-character text input. Preview hooks are bypassed because
            /// DoHandlePortableKeyboardEvent is called directly.
            /// </summary>
            internal void SynthesizeCharEvent(char ch)
            {
                if (ch == 8)
                    DoHandlePortableKeyboardEvent(new KeyHandledEventArgs.KeyDownEventArgs(PortableKeyCode.Back, PortableKeyModifiers.None));
                else if (ch == '\t')
                    DoHandlePortableKeyboardEvent(new KeyHandledEventArgs.KeyDownEventArgs(PortableKeyCode.Tab, PortableKeyModifiers.None));
                else
                    DoHandlePortableKeyboardEvent(new KeyHandledEventArgs.TextInputEventArgs(new string(ch, 1)));
            }

            /// <summary>
            /// Runs the event through the same path as real keys, without the preview hook, and
            /// reports whether anything handled it.
            /// </summary>
            public bool ProcessSynthesizedEvent(KeyHandledEventArgs evt)
            {
                DoHandlePortableKeyboardEvent(evt);
                return evt.Handled;
            }
        }


        class ViewCommandsImpl : IDocumentViewCommands, IViewCommandSink
        {
            AdvancedEditorPresenter _Editor;
            public ViewCommandsImpl(AdvancedEditorPresenter editor)
            {
                _Editor = editor;
            }

            /// <summary>
            /// The delta is passed unchanged as the vertical part of the scroll vector.
            /// </summary>
            public void ScrollLines(ILogWriter context, int delta)
            {
                _Editor.DoScrollAndUpdateBars(new System.Windows.Vector(0, delta));
            }
        }

        class SystematicEditorObject : LanguageServiceBase
        {
            public SystematicEditorObject(ServiceContainer node) : base(node)
            {

            }
        }

        public class ObservableThemeWrapper : ObservableBase
        {
            private System.Windows.Media.Brush _Foreground;
            private System.Windows.Media.Brush _Background;

            /// <summary>
            /// Each set raises the change notification, even when the new brush equals the old one.
            /// </summary>
            public System.Windows.Media.Brush Foreground
            {
                get { return _Foreground; }
                set { _Foreground = value; OnPropertyChanged(nameof(Foreground)); }
            }

            public System.Windows.Media.Brush Background
            {
                get { return _Background; }
                set { _Background = value; OnPropertyChanged(nameof(Background)); }
            }
        }

        /// <summary>
        /// Immutable pair of a brush and the generation number it was stored with.
        /// </summary>
        class BrushCache
        {
            public readonly System.Windows.Media.Brush Brush;
            public readonly int Generation;
            public BrushCache(System.Windows.Media.Brush brush, int generation)
            {
                Brush = brush;
                Generation = generation;
            }
        }

        partial class CaretPresenter : PortableDrawingVisualInvisibleToHitTest
        {
            readonly AdvancedEditorPresenter _Editor;
            public readonly double Width, Height;
        }
    }
}

/*
 * Popups and overlays that the editor presenter shows over its text. Each popup type derives from
 * InteractivePopupBase, whose ComputePosition anchors the popup at the translated coordinates or
 * the caret, moves it below an open hint popup, and flips it above the anchor when it would run
 * past the bottom of the window's screen rect. CompletionPopup and ArgumentHintPopup listen to the
 * editor's preview keyboard event, so each can consume keys before the editor acts on them. The
 * presenter's _ActiveCompletionPopup and _ActiveHintPopup fields are shared state that the popups
 * read, shift and clear when they close. PresentableOverlay places a control in the top-right
 * corner and can be resized by dragging its left edge. LineLinkedOverlay draws an element with a
 * tag and a connector beside one document line, and it is re-placed after every layout pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Dravidor.ObjectSystem;
using Dravidor.GUI.Portable.Converters;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Dravidor.ObjectSystem.Keyboard;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Tools;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    public partial class AdvancedEditorPresenter : PortableSimpleControlWithChildren, IEditorHost3, IEditorSurface, IElementWithFocusHook, IDebuggerTipPopupHost
    {
        partial class InteractivePopupBase : Popup
        {
            /// <summary>
            /// Returns a point relative to PlacementTarget. Normally this is the anchor moved down
            /// by the caret height, so the popup opens under the caret line.
            /// </summary>
            protected Point ComputePosition(Size desiredSize)
            {
                // With no caret the height is 0, so the popup sits exactly on the anchor.
                double caretHeight = _Editor._Caret?.Height ?? 0;

                Point point;

                // If the requested coordinates cannot be translated (a null result), the code
                // falls back to the caret offset, the same as when no coordinates are given.
                if (_SpecificCoordinates != null)
                {
                    var pos = _Editor._TextArea.TranslateCoordinatesToPosition(_SpecificCoordinates.Value);
                    if (pos != null)
                        point = pos.Value;
                    else
                    {
                        // With no caret, default(Vector) gives an anchor of (0,0).
                        var caretOffset = _Editor._Caret?.Offset ?? default(Vector);
                        point = new Point(caretOffset.X, caretOffset.Y);
                    }
                }
                else
                {
                    var caretOffset = _Editor._Caret?.Offset ?? default(Vector);
                    point = new Point(caretOffset.X, caretOffset.Y);
                }

                // The check against this keeps a hint popup from pushing itself down when it
                // computes its own position.
                var activeHintPopup = _Editor._ActiveHintPopup;

                //If there's already a hint popup visible, we prefer to display completion below it because it's unlikely to be moved

                if (activeHintPopup != null && activeHintPopup.IsOpen && activeHintPopup != this)
                    if (activeHintPopup.Child is FrameworkElement hintElement)
                        point = point.WithY(point.Y + hintElement.GetActualHeight() + 1);

                //Try to make sure that at least part of the popup is visible

                if (PlacementTarget.GetScreenRectFromContainingWindow() is Rect screenRect)
                {
                    // Compares the popup's bottom edge on screen with the screen rect bottom.
                    // Example: anchor at screen Y 700, caret 16 tall, popup 120 tall, rect bottom
                    // at 800: 836 > 800, so the popup goes 120 above the anchor.
                    if (PlacementTarget.PointToScreen(point).Y + caretHeight + desiredSize.Height > screenRect.Bottom)
                    {
                        // The above-anchor placement does not add caretHeight, so the popup's
                        // bottom edge lands on the anchor's top edge.
                        double paddedOffset = desiredSize.Height;
                        return new Point(point.X, point.Y - paddedOffset);
                    }
                }

                // Example: anchor Y 40 and caret 16 tall give Y 56.
                return point + new Vector(0, caretHeight);
            }
        }

        /// <summary>
        /// A popup that shows the control of an IPopupRequest and closes when that request asks to
        /// close.
        /// </summary>
        class InteractivePopup : InteractivePopupBase
        {
            readonly IPopupRequest _Popup;

            /// <param name="specificCoordinates">
            /// The optional point that is used when computing the popup position.
            /// By default (if null) is the caret position.
            /// </param>
            public InteractivePopup(AdvancedEditorPresenter editor, IPopupRequest popup, SourceCoordinates? specificCoordinates) : base(editor, specificCoordinates)
            {
                _Popup = popup;
                // A missing or non-FrameworkElement control throws before RequestingClose is
                // subscribed, so a failed construction leaves no handler attached to the request.
                Child = popup.PresentableControl as FrameworkElement ?? throw new InvalidOperationException("Invalid/missing control");
                popup.RequestingClose += Popup_RequestingClose;
            }

            private void Popup_RequestingClose(IPresentableModel sender, EventArgs args)
            {
                RequestClose();
            }

            /// <summary>
            /// Unsubscribes before base.HandleClosed so that a late close request cannot call
            /// RequestClose again, then tells the request that it is no longer displayed.
            /// </summary>
            protected override void HandleClosed()
            {
                _Popup.RequestingClose -= Popup_RequestingClose;
                base.HandleClosed();
                _Popup?.OnIsDisplayedChanged(false);
            }
        }

        /// <summary>
        /// Hosts the completion list of an IEditorView. It forwards caret moves, navigation keys,
        /// typed characters and document edits to that view until it disconnects.
        /// </summary>
        private class CompletionPopup : InteractivePopupBase
        {
            private IEditorView _Controller;
            private EditorContext3 _Document;
            /// <summary>
            /// Set by DisconnectFromEditor, so that the unhooking runs only once, whether closing
            /// goes through RequestClose, HandleClosed or both.
            /// </summary>
            private bool _Disconnected;

            public CompletionPopup(AdvancedEditorPresenter editor, IEditorView controller, SourceCoordinates? specificCoordinates, EditorContext3 doc2) : base(editor, specificCoordinates)
            {
                _Controller = controller;
                Child = controller.Control as FrameworkElement ?? throw new InvalidOperationException("Invalid/missing control");
                controller.CloseRequested += RequestClose;

                _Document = doc2;
                _Document.LogicalSelection.CaretMoved += LogicalSelection_CaretMoved;
                _Editor.PreviewPortableKeyboardEvent += _Editor_PreviewPortableKeyboardEvent;
                // Every edit to the storage triggers a refilter. The handler is registered with
                // HandlerOptions.WorkThread.
                _Document.Storage.DocumentEdited.Subscribe(_Editor_DocumentEdited, HandlerOptions.WorkThread);
            }

            /// <summary>
            /// Disposes the controller after the base close handling. The disconnect afterwards
            /// does nothing if RequestClose already ran it.
            /// </summary>
            protected override void HandleClosed()
            {
                base.HandleClosed();
                _Controller.Dispose();

                DisconnectFromEditor();
            }

            private void DisconnectFromEditor()
            {
                if (_Disconnected)
                    return;
                _Disconnected = true;
                _Document.LogicalSelection.CaretMoved -= LogicalSelection_CaretMoved;
                _Editor.PreviewPortableKeyboardEvent -= _Editor_PreviewPortableKeyboardEvent;
                _Document.Storage.DocumentEdited.TryUnsubscribe(_Editor_DocumentEdited);
                // The pointer is cleared only while it still refers to this popup, so a newer
                // completion popup stored there is left in place.
                if (_Editor._ActiveCompletionPopup == this)
                    _Editor._ActiveCompletionPopup = null;
            }

            /// <summary>
            /// Disconnects first, so no more keys, caret moves or edits reach the controller while
            /// the popup is closing.
            /// </summary>
            public override void RequestClose()
            {
                DisconnectFromEditor();
                base.RequestClose();
            }

            /// <summary>
            /// A refilter failure is logged through Document and not passed back to the storage
            /// event. If Document is null, nothing is logged.
            /// </summary>
            private void _Editor_DocumentEdited(TextBuffer sender, EditorEventArgs args)
            {
                try
                {
                    _Controller.RefilterCollection();
                }
                catch (Exception ex)
                {
                    _Editor.Document?.LogError(ex, "failed to refilter suggestions");
                }
            }

            /// <summary>
            /// Up, Down, PageUp and PageDown each map to a different LogLevel value passed to
            /// OnCompletionKeyIntercepted. The key is consumed only if that call returns true.
            /// Other keys are not touched here.
            /// </summary>
            private void _Editor_PreviewPortableKeyboardEvent(object sender, KeyHandledEventArgs e)
            {
                switch (e)
                {
                    case KeyHandledEventArgs.KeyDownEventArgs ev:
                        switch (ev.Code)
                        {
                            case PortableKeyCode.Up:
                                e.Handled = _Controller.OnCompletionKeyIntercepted(LogLevel.Low);
                                break;

                            case PortableKeyCode.Down:
                                e.Handled = _Controller.OnCompletionKeyIntercepted(LogLevel.Normal);
                                break;

                            case PortableKeyCode.PageUp:
                                e.Handled = _Controller.OnCompletionKeyIntercepted(LogLevel.High);
                                break;

                            case PortableKeyCode.PageDown:
                                e.Handled = _Controller.OnCompletionKeyIntercepted(LogLevel.Critical);
                                break;

                            // Escape always closes the popup and is always consumed, so the editor
                            // never sees it.
                            case PortableKeyCode.Escape:
                                RequestClose();
                                e.Handled = true;
                                break;

                            // Tab goes through the same character path as typed text, as '\t'.
                            case PortableKeyCode.Tab:
                                ProcessTypedChar(e, '\t');
                                break;
                        }

                        break;

                    // Only single-character text input is forwarded. Null or longer strings reach
                    // the editor without going through the controller.
                    case KeyHandledEventArgs.TextInputEventArgs text:
                        if (text.Text?.Length == 1)
                            ProcessTypedChar(e, text.Text[0]);
                        break;
                }
            }

            /// <summary>
            /// The key is swallowed only when the controller reports SuppressInput; otherwise the
            /// character is still typed into the document.
            /// </summary>
            private void ProcessTypedChar(KeyHandledEventArgs e, char ch)
            {
                if (_Controller.OnCharacterIntercepted(ch).SuppressInput)
                    e.Handled = true;
            }

            /// <summary>
            /// Sends the position read from LogicalSelection at that moment, not data from the
            /// event args.
            /// </summary>
            private void LogicalSelection_CaretMoved(object sender, SelectionEventArgs e)
            {
                _Controller.OnCaretMoved(_Document.LogicalSelection.CaretPosition);
            }
        }

        /// <summary>
        /// Shows the signatures of an ArgumentHintSession. It closes when the session is dismissed
        /// or on Escape.
        /// </summary>
        private class ArgumentHintPopup : InteractivePopupBase
        {
            private ArgumentHintSession _Session;
            /// <summary>
            /// Pixel gap between this popup and a completion popup placed below it. It matches the
            /// +1 that ComputePosition uses.
            /// </summary>
            public const int ArgumentHintToCompletionPopupOffset = 1;

            public ArgumentHintPopup(AdvancedEditorPresenter editor, ArgumentHintSession session, SourceCoordinates? specificCoordinates) : base(editor, specificCoordinates)
            {
                _Session = session;
                Child = new AuxiliaryControls.ArgumentHintPopupPresenter(session);
                _Session.Dismissed += _Session_Dismissed;
                _Editor.PreviewPortableKeyboardEvent += _Editor_PreviewPortableKeyboardEvent;
            }

            /// <summary>
            /// A completion popup that was already open is pushed down by this popup's height plus
            /// the gap. Example: a hint 40 tall moves it down by 41. Completion popups opened later
            /// are moved instead by ComputePosition.
            /// </summary>
            protected override void HandleOpened()
            {
                base.HandleOpened();
                if (_Editor._ActiveCompletionPopup != null)
                    if (Child is FrameworkElement child)
                        _Editor._ActiveCompletionPopup.VerticalOffset += child.GetActualHeight() + ArgumentHintToCompletionPopupOffset;
            }

            private void _Editor_PreviewPortableKeyboardEvent(object sender, KeyHandledEventArgs e)
            {
                switch (e)
                {
                    case KeyHandledEventArgs.KeyDownEventArgs ev:
                        switch (ev.Code)
                        {
                            case PortableKeyCode.Escape:
                                RequestClose();
                                e.Handled = true;
                                break;

                            // Up and Down rotate the signature (Up by -1, Down by +1) only while
                            // no completion popup is open, because that popup uses these keys. If
                            // the rotation returns false, the key stays unhandled.
                            case PortableKeyCode.Up:
                            case PortableKeyCode.Down:
                                if (_Editor._ActiveCompletionPopup == null)
                                    if (_Session.RotateCurrentSignature(ev.Code == PortableKeyCode.Up ? -1 : 1))
                                        e.Handled = true;
                                break;
                        }

                        break;
                }
            }

            private void _Session_Dismissed(object sender, EventArgs e)
            {
                RequestClose();
            }

            /// <summary>
            /// Clears the editor's hint pointer. Dismissed is detached before Abort, so any
            /// Dismissed raised during the abort no longer reaches this popup.
            /// </summary>
            protected override void HandleClosed()
            {
                base.HandleClosed();
                _Editor._ActiveHintPopup = null;
                _Session.Dismissed -= _Session_Dismissed;
                _Session.Abort();
                _Editor.PreviewPortableKeyboardEvent -= _Editor_PreviewPortableKeyboardEvent;
            }
        }

        /// <summary>
        /// Pairs a model with its control for a corner overlay slot. For an OverlayController, the
        /// control can be widened or narrowed by dragging its left edge.
        /// </summary>
        class PresentableOverlay : IDisposable
        {
            public IPresentableModel Controller;
            public FrameworkElement Control;
            private AdvancedEditorPresenter _Presenter;
            private OverlaySlot _Slot;
            private Rect _LastRect;
            /// <summary>
            /// Non-null only while a resize drag is in progress. It holds the drag start X in
            /// presenter coordinates plus the control width, so the new width is this value minus
            /// the current X. Example: press at 600 with width 200 gives 800; moving to 550 gives
            /// width 250.
            /// </summary>
            private double? _ResizeBase;

            public PresentableOverlay(AdvancedEditorPresenter presenter, IPresentableModel controller, FrameworkElement control, OverlaySlot slot)
            {
                Controller = controller;
                Control = control;
                _Presenter = presenter;
                _Slot = slot;
                controller.RequestingClose += OnRequestingClose;
                // Mouse handlers are attached only for an OverlayController. Removing them in
                // Dispose is harmless when they were never added, because removing an unattached
                // handler from a .NET event does nothing.
                if (Controller is OverlayController)
                {
                    Control.MouseMove += Control_MouseMove;
                    Control.MouseDown += Control_MouseDown;
                    Control.MouseUp += Control_MouseUp;
                }
            }

            private void Control_MouseUp(object sender, MouseButtonEventArgs e)
            {
                if (_ResizeBase != null)
                {
                    _ResizeBase = null;
                    e.CaptureMouse(Control, false);
                }
            }

            private void Control_MouseDown(object sender, MouseButtonEventArgs e)
            {
                var pt = e.GetPosition(Control);
                // The grab zone is the strip strictly between X 0 and X 5 of the control.
                if (pt.X > 0 && pt.X < 5)
                {
                    double curWidth = Control.ActualWidth;
                    _ResizeBase = e.GetPosition(_Presenter).X + curWidth;
                    // Captures the mouse so that moves outside the narrow strip still reach
                    // Control_MouseMove during the drag.
                    e.CaptureMouse(Control, true);
                }
            }

            private void Control_MouseMove(object sender, MouseEventArgs e)
            {
                if (_ResizeBase != null)
                {
                    (Controller as OverlayController).Resize(_ResizeBase.Value - e.GetPosition(_Presenter).X);
                    // The arrange pass then calls Rearrange, which applies the new width.
                    _Presenter.InvalidateArrange();
                }
                else
                {
                    var pt = e.GetPosition(Control);
                    if (pt.X > 0 && pt.X < 5)
                        Control.Cursor = Cursors.SizeWE;
                    else
                        Control.Cursor = null;
                }
            }

            /// <summary>
            /// Acts only while this overlay is the presenter's top-right overlay. It then empties
            /// the slot by showing null in it.
            /// </summary>
            private void OnRequestingClose(IPresentableModel sender, EventArgs e)
            {
                if (_Presenter._TopRightOverlay == this)
                    _Presenter.ShowContentAsOverlay(_Slot, null);
            }

            public void Dispose()
            {
                Control.MouseMove -= Control_MouseMove;
                Control.MouseDown -= Control_MouseDown;
                Control.MouseUp -= Control_MouseUp;
                Controller.RequestingClose -= OnRequestingClose;
            }

            /// <summary>
            /// Measures within the bounds less the bar margins, then right-aligns the control at
            /// the right margin and the top margin. Example: bounds 1000x600, right margin 20, top
            /// margin 10 and desired size 300x200 give the rect (680,10,300,200). A zero desired
            /// width or height skips Arrange.
            /// </summary>
            internal void Rearrange(Size arrangeBounds, PortableThickness barMargins)
            {
                Control.Measure(new Size(arrangeBounds.Width - barMargins.TotalHorizontal, arrangeBounds.Height - barMargins.TotalVertical));
                var desiredSize = Control.DesiredSize;
                if (desiredSize.Width > 0 && desiredSize.Height > 0)
                {
                    double width = Math.Min(desiredSize.Width, arrangeBounds.Width);
                    double height = Math.Min(desiredSize.Height, arrangeBounds.Height);
                    var rect = new Rect(arrangeBounds.Width - barMargins.Right - width, barMargins.Top, width, height);
                    Control.Arrange(_LastRect = rect);
                }
            }
        }

        /// <summary>
        /// An element shown beside one instruction line, with a connector and a tag. It adds itself
        /// to the presenter's children when constructed and removes itself in Dispose.
        /// </summary>
        private class LineLinkedOverlay : PortableSimpleControlWithChildren, IDisposable
        {
            private AdvancedEditorPresenter _Presenter;
            private IPresentableModel _Content;
            private readonly FrameworkElement _Element;
            private IInstructionNode _PresentedLine;
            private LayoutMetrics _Metrics;
            private Rect _ElementRect;
            private Size _LastReportedElementSize;
            /// <summary>
            /// Gap after the furthest line end, and the width of the tag's triangle. Both are in
            /// pixels and shape ArrangeOverride and OnRender.
            /// </summary>
            int _PostLineContentMargin = 10;
            int _TagTriangleWidth = 10;

            public LineLinkedOverlay(AdvancedEditorPresenter advancedEditorPresenter, IPresentableModel content, FrameworkElement element, IInstructionNode presentedLine)
            {
                _Presenter = advancedEditorPresenter;
                _Presenter.Children.Add(this);
                _Content = content;
                _Element = element;
                _PresentedLine = presentedLine;
                Children.Add(element);
            }

            protected override Size MeasureOverride(Size constraint)
            {
                //We want to limit the number of lines we can cover to equal to the current maximum number of lines that could be partially visible to improve performance
                _Element.Measure(new Size(constraint.Width, Math.Min(constraint.Height, _Presenter.GlyphFactory.LineHeight * _Presenter.MaxLineAttachmentHeightInLines)));
                var size = _Element.DesiredSize;
                // A change in the element's size redraws the overlay, because the tag drawn in
                // OnRender depends on the element rect.
                if (_LastReportedElementSize != size)
                {
                    _LastReportedElementSize = size;
                    this.InvalidateVisual();
                }

                return size;
            }

            /// <summary>
            /// X is placed after the furthest line end plus both margins, capped at the final
            /// width. Example: line ends at 300 and 420 give 440. The height comes from the
            /// metrics, not from the desired size.
            /// </summary>
            protected override Size ArrangeOverride(Size finalSize)
            {
                var maxWidth = finalSize.Width;
                var desiredSize = _Element.DesiredSize;
                double width = Math.Min(maxWidth, desiredSize.Width);
                double x = Math.Min(Math.Max(_Metrics.MaxAffectedLineEndX, _Metrics.MaxTriggerLineX) + _PostLineContentMargin + _TagTriangleWidth, finalSize.Width);

                _ElementRect = new Rect(x, _Metrics.ElementTop, width, _Metrics.ElementHeight);
                _Element.Arrange(_ElementRect);
                return base.ArrangeOverride(finalSize);
            }

            /// <summary>
            /// Draws the connector from the trigger line's end plus the margin to the tag's point,
            /// at the line's center Y. The tag then wraps the element with its triangle to the
            /// left.
            /// </summary>
            protected override void OnRender(DrawingContext drawingContext)
            {
                base.OnRender(drawingContext);
                drawingContext.DrawHorizontalLine(new Pen(_Presenter.Foreground, 1), _Metrics.MaxTriggerLineX + _PostLineContentMargin, _ElementRect.Left - _TagTriangleWidth, _Metrics.ElementTop + _Metrics.CenterMarkerOffset);
                var geom = CommonGeometryFactory.CreateTag(_ElementRect.Left - _TagTriangleWidth, _ElementRect.Top, _TagTriangleWidth, _ElementRect.Width, _ElementRect.Height, _ElementRect.Top + _Metrics.CenterMarkerOffset);
                drawingContext.DrawGeometry(_Presenter.Background, new Pen(_Presenter.Foreground, 1), geom);
            }

            public void Dispose()
            {
                _Presenter.Children.Remove(this);
            }

            /// <summary>
            /// Runs after each layout pass and hides the overlay when its line is not among the
            /// presented lines. A caught exception also leaves it hidden, because found stays
            /// false.
            /// </summary>
            internal void OnLayoutPassCompleted(DocumentLayoutPass.PassSummary summary, Rect textAreaClip)
            {
                bool found = false;
                var lines = summary.PresentedLines;
                for (int i = 0; i < lines?.Count; i++)
                {
                    var pres = lines[i];
                    if (pres.Line == _PresentedLine)
                    {
                        try
                        {
                            this.SetVisibilityPortable(true);
                            var relativePosition = pres.InlinePresenter.OffsetRelativeToEditor;

                            // Center of the trigger line in editor coordinates, truncated to int.
                            int idealElementCenterY = (int)(relativePosition.Y + pres.Height / 2);
                            var elementDesiredSize = _Element.DesiredSize;

                            // The element is at least one line tall and centered on the line, then
                            // clamped into the clip. The bottom clamp runs last, so it wins when
                            // the element is taller than the clip. Example: center 100 and height
                            // 60 give top 70, and a clip top of 80 moves it to 80.
                            var desiredElementHeight = Math.Max(elementDesiredSize.Height, pres.Height);
                            var desiredElementTop = idealElementCenterY - desiredElementHeight / 2;

                            desiredElementTop = Math.Max(desiredElementTop, textAreaClip.Top);
                            desiredElementTop = Math.Min(desiredElementTop, textAreaClip.Bottom - desiredElementHeight);

                            // Asking for position int.MaxValue gives the line's end pixel.
                            // Subtracting _ScrollX converts it to visible coordinates.
                            double maxTriggerLineEnd = pres.StructuredPositionToPixels(null, int.MaxValue).X - _Presenter._ScrollX;
                            maxTriggerLineEnd = Math.Min(maxTriggerLineEnd, textAreaClip.Width);
                            double maxAffectedLineEnd = 0;
                            // Scans up from the trigger line, itself included, then down,
                            // collecting the end X of every line that overlaps the element's
                            // vertical span. The breaks assume PresentedLines is ordered top to
                            // bottom.
                            for (int j = i; j >= 0; j--)
                            {
                                var lpres = lines[j];
                                relativePosition = lpres.InlinePresenter.OffsetRelativeToEditor;
                                if (relativePosition.Y + lpres.Height < desiredElementTop)
                                    break;
                                maxAffectedLineEnd =
                                    Math.Max(maxAffectedLineEnd, lpres.StructuredPositionToPixels(null, int.MaxValue).X - _Presenter._ScrollX);
                            }

                            for (int j = i + 1; j < lines.Count; j++)
                            {
                                var lpres = lines[j];
                                relativePosition = lpres.InlinePresenter.OffsetRelativeToEditor;
                                if (relativePosition.Y > desiredElementTop + desiredElementHeight)
                                    break;
                                maxAffectedLineEnd =
                                    Math.Max(maxAffectedLineEnd, lpres.StructuredPositionToPixels(null, int.MaxValue).X - _Presenter._ScrollX);
                            }

                            // The overlay covers the whole text-area clip, so the element and the
                            // drawing use clip-relative coordinates.
                            Arrange(textAreaClip);
                            // ElementTop is stored relative to the clip top to match that
                            // arrangement. CenterMarkerOffset is the distance from the element's
                            // top to the line center.
                            var newMetrics = new LayoutMetrics((int)(idealElementCenterY - desiredElementTop), maxTriggerLineEnd, maxAffectedLineEnd, desiredElementTop - textAreaClip.Top, desiredElementHeight);
                            // LayoutMetrics is a record struct, so this is a value comparison.
                            // Layout and rendering are redone only when a value actually changes.
                            if (_Metrics != newMetrics)
                            {
                                _Metrics = newMetrics;
                                InvalidateArrange();
                                InvalidateVisual();
                            }
                            found = true;
                        }
                        catch when (_Presenter.CatchExceptions)
                        {
                            //Do nothing for now
                        }

                        break;
                    }
                }

                if (!found)
                    this.SetVisibilityPortable(false);
            }

            record struct LayoutMetrics(int CenterMarkerOffset, double MaxTriggerLineX, double MaxAffectedLineEndX, double ElementTop, double ElementHeight);
        }

        /// <summary>
        /// Bit flags that can be combined with |. AdvancedEditorPresenterWithSystemColors passes
        /// only ReuseRegularTextBoxColors.
        /// </summary>
        [Flags]
        public enum AdvancedEditorPresenterFlags
        {
            None = 0,
            CreateAdvancedTray = 1,
            UseCodeFonts = 2,
            ReuseRegularTextBoxColors = 8,
            EnableTerminalCaretSemantics = 16,
            HideVerticalScrollBar = 32,
            UseTerminalFonts = 64,
        }

        enum ScrollIntoViewAction
        {
            None,
            OffsetPreserving,
            RecenterIfNotVisible,
            ForceRecenter,
        }
    }
}

/*
 * Draws a clickable underline under a rectangle in the editor and raises Clicked when the left
 * mouse button is pressed on it. The rectangle sets both the measured size and the hit area. The
 * element marks left-button presses and releases as handled, so they do not pass to controls
 * beneath it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Services;

namespace Dravidor.GUI.Portable.AdvancedEditor
{ 
    public class EditorHyperlinkElementClickedEventArgs : EventArgs
    {
    }
    public class EditorHyperlinkElement : PortableSimpleControl
    {
        public Rect Rectangle;
        Brush _Brush;
        public event EventHandler<EditorHyperlinkElementClickedEventArgs> Clicked;

        public EditorHyperlinkElement(Rect rect, Brush brush, EventHandler<EditorHyperlinkElementClickedEventArgs> handler = null)
        {
            Rectangle = rect;
            _Brush = brush;
            if (handler != null)
                Clicked += handler;
            Cursor = Cursors.Hand;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // The desired size reaches from the origin to the rectangle's far corner. For example,
            // a rect at (10,5) sized 40x12 measures 50x17, so the whole rectangle lies inside the
            // element.
            return new Size(Rectangle.Right, Rectangle.Bottom);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            //For hit testing only, so that mouse up/down do not go through
            drawingContext.DrawRectangle(Brushes.Transparent, null, Rectangle);

            // Drawing at Bottom + 0.5 centres the 1-unit pen half a unit below the rectangle, so
            // the line covers the band from Bottom to Bottom + 1.
            drawingContext.DrawLine(new Pen(_Brush, 1), new Point(Rectangle.Left, Rectangle.Bottom + 0.5), new Point(Rectangle.Right, Rectangle.Bottom + 0.5));
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.GetPointerUpdateKind() == PointerUpdateKind.LeftButtonPressed)
            {
                e.Handled = true;
                try
                {
                    Clicked?.Invoke(this, new EditorHyperlinkElementClickedEventArgs());
                }
                catch (Exception ex)
                {
                    // Exceptions thrown by Clicked handlers are passed to the reporting service
                    // instead of escaping the mouse event.
                    PortableGUIService.ReportException(this, ex);
                }
            }
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            // Handling the matching release keeps it from reaching elements below, just as the
            // press is.
            if (e.GetPointerUpdateKind() == PointerUpdateKind.LeftButtonReleased)
                e.Handled = true;
        }
    }
}

/*
 * A bar of fixed thickness on one edge of the editor, filled with a single brush. The constructor
 * fixes the size on the cross axis, and measuring takes the full available size along the edge.
 */
using System.Collections.Immutable;
using Dravidor.ObjectSystem;
using Dravidor.GUI.Portable.Converters;
using System.Windows;
using System.Windows.Controls;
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
    public class SolidColorBar : PortableSimpleControl, IAdvancedEditorBar
    {
        Brush _Brush;
        readonly int Thickness;
        public PortableDirection Edge { get; private set; }
        public FrameworkElement Control => this;
        /// <summary>
        /// A constant order of 0 for every instance.
        /// </summary>
        public int Order => 0;


        public SolidColorBar(Brush color, PortableDirection position, int thickness)
        {
            _Brush = color;
            Edge = position;
            Thickness = thickness;
            // Left and Right fix Width. Every other edge, including Top and Bottom, fixes Height.
            if (Edge == PortableDirection.Left || Edge == PortableDirection.Right)
                Width = Thickness;
            else
                Height = Thickness;
        }

        /// <summary>
        /// Example: a Left bar 6 thick with 400 pixels of height available measures 6x400, and a
        /// Top bar 6 thick in 800 of width measures 800x6.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            if (Edge == PortableDirection.Left || Edge == PortableDirection.Right)
                return new Size(Thickness, availableSize.Height);
            else
                return new Size(availableSize.Width, Thickness);
        }

        /// <summary>
        /// Fills the whole bounds with the brush and draws no outline.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(_Brush, null, new Rect(0, 0, Bounds.Width, Bounds.Height));
        }

        public override string ToString()
        {
            // Shows the brush and edge, which makes bars easy to tell apart in debugger views and
            // logs.
            return $"{_Brush} ({Edge})";
        }
    }
}

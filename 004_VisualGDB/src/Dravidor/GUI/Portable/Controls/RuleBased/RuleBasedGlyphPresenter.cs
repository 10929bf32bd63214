/*
 * Draws a vector glyph looked up from Value in the glyph library of a located PortableGUIService,
 * stroking the glyph's geometry with the Foreground brush. The glyph is resolved lazily and cached
 * in _CachedGlyph. A change of Value clears the cache and asks for a new measure and render, while
 * a Foreground change only re-renders. Measuring picks a height and derives the width from the
 * glyph's proportions. Exceptions during lookup, measuring and rendering are swallowed, leaving
 * default sizing or nothing drawn.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Theming;

namespace Dravidor.GUI.Portable.Controls.RuleBased
{
    public class RuleBasedGlyphPresenter : Control
    {
        public static readonly StyledProperty<object> ValueProperty = PortablePropertyFactory<object>.Register<RuleBasedGlyphPresenter>(nameof(Value));

        PortableGUIService _Service;

        public object Value
        {
            get { return ValueProperty.GetValue(this); }
            set { ValueProperty.SetValue(this, value); }
        }

        LoadedVectorGlyph? _CachedGlyph;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (ValueProperty.MatchesProperty(e.Property))
            {
                _CachedGlyph = null;
                InvalidateMeasure();
                InvalidateVisual();
            }
            else if(e.Property == ForegroundProperty)
                InvalidateVisual();
        }

        LoadedVectorGlyph ResolveGlyph(int height)
        {
            try
            {
                if (_Service == null)
                    _Service = PortableGUIService.LocateOnce(this, false);

                // The cache ignores height: the glyph resolved for the first requested height is
                // reused until Value changes.
                if (_CachedGlyph == null)
                    _CachedGlyph = _Service?.GlyphLibrary?.ResolveEnum(Value, new VectorGlyphRequest { Height = height }) ?? default(LoadedVectorGlyph);
                return _CachedGlyph.Value;
            }
            catch
            {
                return default(LoadedVectorGlyph);
            }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            try
            {
                int height = 16;
                // Heights outside the open range 0 to 1000, such as an infinite constraint, fall
                // back to 16.
                if (constraint.Height > 0 && constraint.Height < 1000)
                    height = (int)constraint.Height;
                var data = ResolveGlyph(height);
                if (data.Geometry != null)
                {
                    var size = data.EffectiveSize;
                    // Example: constraint height 24 and effective size 32×16 give a ratio of 2 and
                    // a measured size of 48×24.
                    var AR = size.Width / size.Height;
                    return new Size((int)Math.Round(height * AR), height);
                }
            }
            catch
            {

            }

            return base.MeasureOverride(constraint);
        }

        protected override void OnRender(DrawingContext dc)
        {
            try
            {
                DoRender(dc, this.ActualHeight);
            }
            catch
            {

            }
            base.OnRender(dc);
        }

        void DoRender(DrawingContext dc, double height)
        {
            var data = ResolveGlyph((int)Math.Round(height));
            if (data.Geometry != null)
                dc.DrawGeometry(null, new Pen(Foreground, 1) { LineJoin = data.LineJoin }, data.Geometry);
        }
    }
}

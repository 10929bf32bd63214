/*
 * Draws a small vector glyph picked by the Glyph property, building its geometry at render time
 * with CommonGeometryFactory. OnRender fills the optional Background over the whole control, sizes
 * the glyph to the smaller of its bounds and BaseSize, and places it at the top-left origin. The
 * hollow arrow is outlined with a one-unit foreground pen, and the other glyphs are filled with
 * the foreground brush. Glyph is registered with AffectsRender, so changing it redraws the
 * control.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;

namespace Dravidor.GUI.Portable.Controls.Basic
{
	public class ComputedGlyphPresenter : PortableSimpleControl
	{
		/// <summary>
		/// This caps the glyph's side length. It is a plain property, so setting it does not by
		/// itself invalidate rendering.
		/// </summary>
		public int BaseSize { get; set; } = 16;

		public static readonly StyledProperty<ComputedGlyphType> GlyphProperty = PortablePropertyFactory<ComputedGlyphType>.Register<ComputedGlyphPresenter>(nameof(Glyph), ComputedGlyphType.HollowLeftArrow, PortablePropertyFlags.AffectsRender);
		public static readonly StyledProperty<Brush> BackgroundProperty = PortablePropertyFactory<Brush>.Register<ComputedGlyphPresenter>(nameof(Background));

		public ComputedGlyphType Glyph
		{
			get => GlyphProperty.GetValue(this);
			set => GlyphProperty.SetValue(this, value);
		}

		/// <summary>
		/// This hides the inherited Background with a separately registered property, which
		/// OnRender reads to paint the full control rectangle.
		/// </summary>
		public new Brush Background
		{
			get => BackgroundProperty.GetValue(this);
			set => BackgroundProperty.SetValue(this, value);
		}
		protected override Size MeasureOverride(Size availableSize)
		{
			return base.MeasureOverride(availableSize);
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			var foreground = GetValue(Control.ForegroundProperty) as Brush;
			// With no foreground brush nothing is drawn, not even the background.
			if (foreground == null)
				return;

			var background = Background;
			if (background != null)
				drawingContext.DrawRectangle(background, null, new Rect(0, 0, this.GetActualWidth(), this.GetActualHeight()));

			// The glyph side is the smaller bound, capped at BaseSize. For example, a 20x12
			// control gives 12, and a 40x40 control with BaseSize 16 gives 16.
			var sizeFactor = Math.Min(Math.Min(Bounds.Width, Bounds.Height), BaseSize);

			PathGeometry geometry = null;
			// The flag picks outline drawing instead of fill for the arrow.
			bool hollowArrow = false;
			switch (Glyph)
			{
				case ComputedGlyphType.HollowLeftArrow:
					hollowArrow = true;
					geometry = CommonGeometryFactory.CreateLeftArrow(0, 0, sizeFactor);
					break;
				case ComputedGlyphType.DownTriangle:
					geometry = CommonGeometryFactory.CreateTriangle(PortableDirection.Bottom, 0, 0, sizeFactor, sizeFactor);
					break;
				case ComputedGlyphType.RightTriangle:
					geometry = CommonGeometryFactory.CreateTriangle(PortableDirection.Right, 0, 0, sizeFactor, sizeFactor);
					break;
				case ComputedGlyphType.Plus:
					geometry = CommonGeometryFactory.CreatePlus(0, 0, sizeFactor, sizeFactor, 0.25);
					break;
				case ComputedGlyphType.Close:
					geometry = CommonGeometryFactory.CreateCloseX(0, 0, sizeFactor, sizeFactor, 0.25);
					break;
			}
			// A Glyph value the switch does not handle leaves geometry null, so only the
			// background gets drawn.
			if (geometry == null)
				return;


			if (hollowArrow)
				drawingContext.DrawGeometry(null, new Pen(foreground, 1), geometry);
			else
				drawingContext.DrawGeometry(foreground, null, geometry);
		}
	}
}

/*
 * Hosts an HSV color picker whose color travels as text through the two-way Color property and is
 * held by a ColorEditingModel. The HS matrix paints hue across its width and saturation down its
 * height at full value, and the V strip paints value across its width for the hue and saturation
 * in its XY point. The two coordinate presenters turn mouse drags into a 0–1 XY point and a 0–1 V,
 * clamped to their bounds, and draw a marker there.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;

namespace GardaTec.Controls
{
	/// <summary>
	/// Interaction logic for ColorPickerControl.xaml
	/// </summary>
	public partial class ColorPickerControl : UserControl
	{
		public ColorPickerControl()
		{
			// The model is created before InitializeComponent, so it already exists while the XAML
			// is loaded.
			this.Model = new ColorEditingModel();
			InitializeComponent();
			Model.ColorChanged += Model_ColorChanged;
		}

		public ColorEditingModel Model { get; }

		/// <summary>
		/// Writing Color here reaches OnPropertyChanged, which passes the new text back to
		/// Model.ApplyColor.
		/// </summary>
		private void Model_ColorChanged(Color obj)
		{
			this.Color = obj.ToString();
		}

		public static readonly StyledProperty<string> ColorProperty = PortablePropertyFactory<string>.Register<ColorPickerControl>(nameof(Color), null, PortablePropertyFlags.IsTwoWay);

		public string Color { get { return ColorProperty.GetValue(this); } set { ColorProperty.SetValue(this, value); } }

		/// <summary>
		/// Any change to Color, whether made by a binding or by Model_ColorChanged, is sent to the
		/// model as a string, or as null if the new value is not a string.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (ColorProperty.MatchesProperty(e.Property))
				Model.ApplyColor(e.NewValue as string);
		}
	}

	public class HSMatrixPresenter : PortableSimpleControl
	{
		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			int width = (int)this.GetActualWidth();
			int height = (int)this.GetActualHeight();
			// A zero-size layout would allocate an empty bitmap, so drawing is skipped.
			if (width <= 0 || height <= 0)
				return;
			int[] pixels = new int[width * height];
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					// Hue runs from 0 at the left column to 360 at the right one; with width 361,
					// x = 180 gives 180 / 360 * 360 = 180.
					double h = (double)x / (width - 1) * 360;
					// Saturation is 1 on the top row and 0 on the bottom row; with height 101, y =
					// 25 gives 1 - 0.25 = 0.75.
					double s = 1 - (double)y / (height - 1);
					var c = ColorEditingModel.FromHSV(h, s, 1);
					// R goes in bits 16–23, G in 8–15 and B in 0–7, so in little-endian memory the
					// bytes come out as B, G, R, unused, which is the layout Bgr32 expects.
					pixels[y * width + x] = (c.R << 16) | (c.G << 8) | c.B;
				}
			}

			var bitmap = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
			// The stride is width * 4 bytes because every pixel is one 4-byte int.
			bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);

			drawingContext.DrawImage(bitmap, new Rect(0, 0, width, height));
		}
	}
	public class VMatrixPresenter : PortableSimpleControl
	{
		public static readonly StyledProperty<Point> XYProperty = PortablePropertyFactory<Point>.Register<VMatrixPresenter>(nameof(XY), new Point(), PortablePropertyFlags.AffectsRender);

		public Point XY { get { return XYProperty.GetValue(this); } set { XYProperty.SetValue(this, value); } }
		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			int width = (int)this.GetActualWidth();
			int height = (int)this.GetActualHeight();
			if (width <= 0 || height <= 0)
				return;

			// XY uses the same mapping as the HS matrix, so XY (0.5, 0.25) gives hue 180 and
			// saturation 0.75.
			var xy = XY;
			double hue = xy.X * 360;
			double saturation = 1 - xy.Y;
			int[] pixels = new int[width];
			for (int x = 0; x < width; x++)
			{
				double v = (double)x / (width - 1);
				var c = ColorEditingModel.FromHSV(hue, saturation, v);
				pixels[x] = (c.R << 16) | (c.G << 8) | c.B;
			}

			// Only a single row is rendered, and DrawImage stretches it to the full height, since
			// value changes only along x.
			var bitmap = new WriteableBitmap(width, 1, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
			bitmap.WritePixels(new Int32Rect(0, 0, width, 1), pixels, width * 4, 0);
			drawingContext.DrawImage(bitmap, new Rect(0, 0, width, height));
		}
	}

	public class HSVCoordinatePresenter : PortableSimpleControl
	{
		public static readonly StyledProperty<Point> XYProperty = PortablePropertyFactory<Point>.Register<HSVCoordinatePresenter>(nameof(XY), new Point(), PortablePropertyFlags.IsTwoWay | PortablePropertyFlags.AffectsRender);

		public Point XY { get { return XYProperty.GetValue(this); } set { XYProperty.SetValue(this, value); } }

		protected override void OnRender(DrawingContext ctx)
		{
			base.OnRender(ctx);
			// The transparent fill makes the whole area hit-testable, so mouse presses register
			// even where nothing else is drawn.
			ctx.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, this.GetActualWidth(), this.GetActualHeight()));
			// XY is a 0–1 fraction of the control's size, so the ring's center scales with the
			// actual width and height.
			var pt = new Point(XY.X * this.GetActualWidth(), XY.Y * this.GetActualHeight());
			ctx.DrawEllipse(null, new Pen(Brushes.Black, 2), pt, 5, 5);
		}

		bool _IsMouseDown;
		private void UpdateXYFromEvent(MouseEventArgs e)
		{
			var pt = e.GetPosition(this);
			// Clamping keeps XY inside 0–1 while the drag leaves the control; at width 200, a
			// pointer at X = 250 gives 1.25, stored as 1.
			double x = Math.Max(0, Math.Min(1, pt.X / this.GetActualWidth()));
			double y = Math.Max(0, Math.Min(1, pt.Y / this.GetActualHeight()));
			this.XY = new Point(x, y);
		}
		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			_IsMouseDown = true;
			// With the mouse captured, move and up events keep arriving after the pointer leaves
			// the control, so the drag goes on and the button release is seen.
			this.CaptureMouse();
			UpdateXYFromEvent(e);
		}
		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			_IsMouseDown = false;
			this.ReleaseMouseCapture();
		}
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (_IsMouseDown)
				UpdateXYFromEvent(e);
		}
	}
	public class VCoordinatePresenter : PortableSimpleControl
	{
		public static readonly StyledProperty<double> VProperty = PortablePropertyFactory<double>.Register<VCoordinatePresenter>(nameof(V), 0.0, PortablePropertyFlags.IsTwoWay | PortablePropertyFlags.AffectsRender);

		public double V { get { return VProperty.GetValue(this); } set { VProperty.SetValue(this, value); } }

		protected override void OnRender(DrawingContext ctx)
		{
			base.OnRender(ctx);
			ctx.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, this.GetActualWidth(), this.GetActualHeight()));
			double x = V * this.GetActualWidth();
			// The marker is a 4-pixel-wide outlined bar centered on V times the width, running the
			// full height.
			ctx.DrawRectangle(null, new Pen(Brushes.Black, 2), new Rect(x -2, 0, 4, this.GetActualHeight()));
		}

		bool _IsMouseDown;
		private void UpdateVFromEvent(MouseEventArgs e)
		{
			var pt = e.GetPosition(this);
			// Only the horizontal position counts, clamped to 0–1 as in the HSV presenter.
			this.V = Math.Max(0, Math.Min(1, pt.X / this.GetActualWidth()));
		}
		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			_IsMouseDown = true;
			this.CaptureMouse();
			UpdateVFromEvent(e);
		}
		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			_IsMouseDown = false;
			this.ReleaseMouseCapture();
		}
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (_IsMouseDown)
				UpdateVFromEvent(e);
		}
	}
}

/*
 * Draws a square corner grip of parallel diagonal lines and lets a left-button drag resize
 * whatever it belongs to. On a left press it raises ProvideWindowResizer so a host can supply an
 * ISimpleWindowResizer. If no host supplies one and the grip sits inside a Popup, it falls back to
 * PopupResizer. _ActiveResizer and _CapturePoint are set on press, read on every move, and cleared
 * on release, which also releases mouse capture and disposes the resizer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Tools;

namespace Dravidor.GUI.Portable.Controls.Specialized
{
	public class DiagonalResizeGrip : PortableSimpleControl
	{
		public int Size
		{
			get => _Size;
			set
			{
				_Size = value;
				InvalidateVisual();
			}
		}

		public int LineStep
		{
			get => _LineStep;
			set
			{
				_LineStep = value;
				InvalidateVisual();
			}
		}

		int _Size = 16;
		int _LineStep = 4;

		ISimpleWindowResizer _ActiveResizer;
		Point _CapturePoint;

		public DiagonalResizeGrip()
		{
			HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
			VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
			Cursor = Cursors.SizeNWSE;
		}

		/// <summary>
		/// The desired size is always Size by Size, whatever space is available.
		/// </summary>
		protected override Size MeasureOverride(Size availableSize)
		{
			return new Size(Size, Size);
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			base.OnRender(drawingContext);

			double width = this.GetActualWidth();
			double height = this.GetActualHeight();

			// A transparent fill makes the whole square hit-testable, so presses between the lines
			// still reach the grip.
			drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
			var pen = new Pen(GetValue(ForegroundProperty) as Brush ?? Brushes.Gray, 1);

			double lineSize = Math.Min(width, height);

			// Each line runs from (width, p2) to (p3, height), and both ends advance by LineStep.
			// With 16x16 and step 4 this draws five lines: from (16,0)-(0,16) through
			// (16,16)-(16,16), where the last one is a single point.
			double p1 = width;
			double p2 = 0;
			double p3 = 0;
			double p4 = height;

			while (p2 <= lineSize)
			{
				drawingContext.DrawLine(pen, new Point(p1, p2), new Point(p3, p4));
				p2 += LineStep;
				p3 += LineStep;
			}
		}


		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.GetPointerUpdateKind() != PointerUpdateKind.LeftButtonPressed)
				return;


			// The host gets the first chance to supply a resizer.
			var args = new ProvideWindowResizerEventArgs();
			ProvideWindowResizer?.Invoke(this, args);


			if (args.Resizer == null)
			{
				var popup = GUITools.FindLogicalParent<Popup>(this);
				if (popup != null)
					args.Resizer = new PopupResizer(popup);
			}

			// Without a resizer the press is left unhandled and no capture is taken.
			if (args.Resizer == null)
				return;

			_ActiveResizer = args.Resizer;
			// The press point is stored in screen coordinates so later deltas stay correct while
			// the grip itself moves with the growing window.
			_CapturePoint = this.PointToScreen(e.GetPosition(this));
			e.CaptureMouse(this, true);
			e.Handled = true;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (_ActiveResizer == null)
				return;
			var p2 = e.GetPosition(this);
			// The delta is the total movement since the press, not per move, so each resizer
			// applies it to the size it had at the start.
			var delta = this.PointToScreen(p2) - _CapturePoint;
			var target = PresentationSource.FromVisual(this)?.CompositionTarget;
			if(target != null)
			{
				// Dividing by the device transform scale turns screen pixels into
				// device-independent units. At 150% scaling (M11 = 1.5), a 30-pixel move becomes
				// 20.
				delta.X = delta.X / target.TransformToDevice.M11;
				delta.Y = delta.Y / target.TransformToDevice.M22;
			}
			_ActiveResizer.ApplyDelta(delta);
			e.Handled = true;
		}

		protected override void OnMouseUp(MouseButtonEventArgs e)
		{
			base.OnMouseUp(e);
			if (_ActiveResizer == null)
				return;

			e.CaptureMouse(this, false);
			_ActiveResizer.Dispose();
			_ActiveResizer = null;
			e.Handled = true;
		}

		public event EventHandler<ProvideWindowResizerEventArgs> ProvideWindowResizer;

		/// <summary>
		/// Resizes a Popup by adding the drag delta to the size the popup had when the drag began.
		/// Both dimensions are clamped at 0. A popup without an explicit size (NaN) starts from its
		/// child's rendered size, or from 0 if it has no child.
		/// </summary>
		class PopupResizer : ISimpleWindowResizer
		{
			private readonly Popup _Target;
			private readonly double _InitialWidth;
			private readonly double _InitialHeight;
			public PopupResizer(Popup target)
			{
				_Target = target;
				_InitialWidth = double.IsNaN(target.Width) ? (target.Child?.RenderSize.Width ?? 0) : target.Width;
				_InitialHeight = double.IsNaN(target.Height) ? (target.Child?.RenderSize.Height ?? 0) : target.Height;
			}
			public void ApplyDelta(Vector delta)
			{
				_Target.Width = Math.Max(0, _InitialWidth + delta.X);
				_Target.Height = Math.Max(0, _InitialHeight + delta.Y);
			}

			public void Dispose()
			{
			}
		}
	}
	public class ProvideWindowResizerEventArgs : EventArgs
	{
		public ISimpleWindowResizer Resizer { get; set; }
	}
}

/*
 * Resizes the hosting Window from eight thumbs, one per edge and corner. Each DragDelta handler
 * passes a fixed ResizeDirection to PerformResize, which applies that thumb's drag offsets. Right
 * and bottom edges change only the size. Top and left edges move the window position by the offset
 * and shrink the size by the same amount, so the opposite edge stays put.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Dravidor.GUI.Portable.Controls.Specialized
{
	/// <summary>
	/// Interaction logic for ResizeThumbGroupControl.xaml
	/// </summary>
	public partial class ResizeThumbGroupControl : UserControl
	{
		public ResizeThumbGroupControl()
		{
			InitializeComponent();
		}

		public enum ResizeDirection
		{
			TopLeft,
			Top,
			TopRight,
			Right,
			BottomRight,
			Bottom,
			BottomLeft,
			Left,
		}
		/// <summary>
		/// Applies one drag step to the window found from this control's position in the tree.
		/// Sizes are clamped so they never go below 0.
		/// </summary>
		void PerformResize(ResizeDirection direction, DragDeltaEventArgs e)
		{
			var window = Window.GetWindow(this);
			// A control that is not hosted in a Window does nothing.
			if (window == null)
				return;

			// These are the offsets reported for this drag step.
			var dx = e.HorizontalChange;
			var dy = e.VerticalChange;

			switch (direction)
			{
				// For example, dx = -10 moves Left ten units left and widens the window by ten, so
				// the right edge stays where it was.
				case ResizeDirection.TopLeft:
					window.Left = window.Left + dx;
					window.Top = window.Top + dy;
					window.Width = Math.Max(0, window.Width - dx);
					window.Height = Math.Max(0, window.Height - dy);
					break;

				case ResizeDirection.Top:
					window.Top = window.Top + dy;
					window.Height = Math.Max(0, window.Height - dy);
					break;

				case ResizeDirection.TopRight:
					window.Top = window.Top + dy;
					window.Width = Math.Max(0, window.Width + dx);
					window.Height = Math.Max(0, window.Height - dy);
					break;

				// Right and bottom edges leave Left and Top untouched and only grow or shrink the
				// size.
				case ResizeDirection.Right:
					window.Width = Math.Max(0, window.Width + dx);
					break;

				case ResizeDirection.BottomRight:
					window.Width = Math.Max(0, window.Width + dx);
					window.Height = Math.Max(0, window.Height + dy);
					break;

				case ResizeDirection.Bottom:
					window.Height = Math.Max(0, window.Height + dy);
					break;

				case ResizeDirection.BottomLeft:
					window.Left = window.Left + dx;
					window.Width = Math.Max(0, window.Width - dx);
					window.Height = Math.Max(0, window.Height + dy);
					break;

				case ResizeDirection.Left:
					window.Left = window.Left + dx;
					window.Width = Math.Max(0, window.Width - dx);
					break;
			}
		}

		private void TopLeftThumb_DragDelta(object sender, DragDeltaEventArgs e)
		{
			PerformResize(ResizeDirection.TopLeft, e);
		}

		private void TopThumb_DragDelta(object sender, DragDeltaEventArgs e)
		{
			PerformResize(ResizeDirection.Top, e);
		}

		private void TopRightThumb_DragDelta(object sender, DragDeltaEventArgs e)
		{
			PerformResize(ResizeDirection.TopRight, e);
		}

		private void RightThumb_DragDelta(object sender, DragDeltaEventArgs e)
		{
			PerformResize(ResizeDirection.Right, e);
		}

		private void BottomRightThumb_DragDelta(object sender, DragDeltaEventArgs e)
		{
			PerformResize(ResizeDirection.BottomRight, e);
		}

		private void BottomThumb_DragDelta(object sender, DragDeltaEventArgs e)
		{
			PerformResize(ResizeDirection.Bottom, e);
		}

		private void BottomLeftThumb_DragDelta(object sender, DragDeltaEventArgs e)
		{
			PerformResize(ResizeDirection.BottomLeft, e);
		}

		private void LeftThumb_DragDelta(object sender, DragDeltaEventArgs e)
		{
			PerformResize(ResizeDirection.Left, e);
		}
	}
}

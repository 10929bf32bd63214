/*
 * A horizontal strip docked at the bottom edge of an advanced editor. It holds a horizontal scroll
 * bar plus auxiliary controls placed before or after it. Measuring asks for the full offered width
 * and the height of the tallest child. Arranging gives each auxiliary control its desired width
 * and the bar whatever remains. If the auxiliary controls alone do not fit, they are collapsed and
 * the bar takes the whole strip. Exceptions from adding, measuring or arranging are raised through
 * UncaughtException instead of propagating.
 */
using Dravidor.GUI.WPF.Controls.ComboBoxes;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls;
using Dravidor.GUI.WPF.AttachedProperties;
using Dravidor.GUI.Portable.Controls.RuleBased;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.AdvancedEditor.AuxiliaryControls
{
	public class HorizontalScrollbarTray : PortableSimpleControlWithChildren, IAdvancedEditorBar
	{
		public readonly AdvancedScrollBar Bar;

		public HorizontalScrollbarTray()
		{
			Bar = new AdvancedScrollBar { Orientation = Orientation.Horizontal };
			Children.Add(Bar);
		}

		public event Action<Exception> UncaughtException;

		/// <summary>
		/// Insertion point for controls placed before the bar; it starts at 0 and grows with each
		/// such insert, so adding A then B before the bar yields A, B, Bar.
		/// </summary>
		int _BarIndex;

		public void AddAuxiliaryControl(UIElement control, bool beforeBar)
		{
			try
			{
				if (beforeBar)
					Children.Insert(_BarIndex++, control);
				else
					Children.Add(control);
			}
			catch (Exception ex)
			{
				UncaughtException?.Invoke(ex);
			}
		}

		#region IAdvancedEditorBar Members

		public FrameworkElement Control => this;

		public PortableDirection Edge => PortableDirection.Bottom;

		public int Order => 0;

		#endregion

		protected override Size MeasureOverride(Size constraint)
		{
			try
			{
				int totalHeight = 0;
				foreach (var ctl in Children.OfType<UIElement>())
				{
					ctl.Measure(constraint);
					var size = ctl.DesiredSize;
					totalHeight = Math.Max(totalHeight, (int)Math.Round(size.Height));
				}
				// The desired width is the offered width, not the children's sum, so the tray
				// claims the full row.
				return new Size(constraint.Width, totalHeight);
			}
			catch (Exception ex)
			{
				UncaughtException?.Invoke(ex);
				return constraint;
			}
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			try
			{
				int x = 0;
				// Relies on DesiredSize values computed by the preceding MeasureOverride, summing
				// rounded widths of every child except the bar.
				int desiredWidth = (int)Children.OfType<UIElement>().Where(c => c != Bar).Sum(c => Math.Round(c.DesiredSize.Width));
				// If the auxiliary controls need more than the available width, they get empty
				// rects and the bar spans the full size.
				if (desiredWidth > finalSize.Width)
				{
					foreach (var child in Children.OfType<UIElement>())
					{
						if (child == Bar)
							child.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
						else
							child.Arrange(new Rect(0, 0, 0, 0));
					}
				}
				else
				{
					foreach (var child in Children.OfType<UIElement>())
					{
						// With a final width of 500 and controls of 60 and 40, the bar gets 400;
						// children are laid out left to right in Children order.
						var width = (int)Math.Round(child != Bar ? child.DesiredSize.Width : finalSize.Width - desiredWidth);
						child.Arrange(new Rect(x, 0, width, finalSize.Height));
						x += width;
					}
				}
			}
			catch (Exception ex)
			{
				UncaughtException?.Invoke(ex);
			}
			return finalSize;
		}
	}
}

/*
 * Declares an attached bool FillRemainingWidth property for toolbar items, default false, with
 * plain get and set accessors.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.AttachedProperties
{
	public class ToolBarProperties
	{
		public static readonly DependencyProperty FillRemainingWidthProperty = DependencyProperty.RegisterAttached("FillRemainingWidth", typeof(bool), typeof(ToolBarProperties), new PropertyMetadata(false));

		public static bool GetFillRemainingWidth(DependencyObject obj)
		{
			return (bool)obj.GetValue(FillRemainingWidthProperty);
		}

		public static void SetFillRemainingWidth(DependencyObject obj, bool value)
		{
			obj.SetValue(FillRemainingWidthProperty, value);
		}
	}
}

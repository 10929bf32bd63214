using System;
using System.Globalization;
using System.Windows;

namespace VisualGDB.WPF.Wizards.Linux.KernelRelease
{
	/// <summary>
	/// Shows an element while the bound flag is true and collapses it otherwise.
	/// </summary>
	public class VisibilityConverter : System.Windows.Data.IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value is bool b && b ? Visibility.Visible : Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value is Visibility v && v == Visibility.Visible;
		}
	}
}

using System;
using System.Globalization;
using System.Windows;

namespace VisualGDB.WPF.Wizards.Linux.KernelRelease
{
	/// <summary>
	/// Collapses an element while the bound flag is true and shows it otherwise.
	/// </summary>
	public class ReverseVisibilityConverter : System.Windows.Data.IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return !(value is Visibility v && v == Visibility.Visible);
		}
	}
}

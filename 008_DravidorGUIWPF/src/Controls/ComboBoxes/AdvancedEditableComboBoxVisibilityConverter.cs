/*
 * Maps a value to Visible when whether it is an IAdvancedEditableComboBoxItemFactory matches
 * ShowForNewItemCreator, otherwise Collapsed; a null value counts as not a factory.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Dravidor.GUI.WPF.Controls.ComboBoxes
{
	public class AdvancedEditableComboBoxVisibilityConverter : IValueConverter
	{
		public bool ShowForNewItemCreator { get; set; }
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is IAdvancedEditableComboBoxItemFactory == ShowForNewItemCreator)
				return Visibility.Visible;
			else
				return Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}

/*
 * One-way binding converter that turns a ColorWrapper into a solid brush by casting its four
 * channels to bytes. Any other value, null included, gives a white brush, and converting back
 * always throws.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

using VisualTTY.DeviceTerminal;

namespace SmarTTY.GUI
{
	public class ColorWrapperConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is DeviceTerminalSettings.ColorWrapper cw)
				return new SolidColorBrush(Color.FromArgb((byte)cw.Alpha, (byte)cw.Red, (byte)cw.Green, (byte)cw.Blue));
			return Brushes.White;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}

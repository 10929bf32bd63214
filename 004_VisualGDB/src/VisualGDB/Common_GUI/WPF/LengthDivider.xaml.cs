/*
 * A binding converter that applies a semicolon-separated list of arithmetic steps, given as the
 * parameter, to a numeric value from left to right.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VisualGDB.Common_GUI.WPF {
	public class LengthDivider : IValueConverter {
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			if (parameter is string s) {
				try {
					var v = System.Convert.ToDouble(value);
					// For example, value 100 with parameter "/2;-10" gives 50 and then 40; a step
					// with any other leading character is ignored.
					foreach (var p in s.Split(';')) {
						if (p.StartsWith("-")) {
							v -= Double.Parse(p.Substring(1));
						} else if (p.StartsWith("+")) {
							v += Double.Parse(p.Substring(1));
						} else if (p.StartsWith("*")) {
							v *= Double.Parse(p.Substring(1));
						} else if (p.StartsWith("/")) {
							v /= Double.Parse(p.Substring(1));
						}
					}
					return v;
				} catch {}
			}
			// A non-string parameter, or any conversion or parse failure, returns the input
			// unchanged.
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			throw new NotSupportedException();
		}
	}
}

/*
 * Code-behind for a drop-down user control, plus a one-way converter that turns a boolean into a
 * font weight for bound text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// Interaction logic for CodeExplorerFilterDropDown.xaml
	/// </summary>
	public partial class CodeExplorerFilterDropDown : UserControl
	{
		public CodeExplorerFilterDropDown()
		{
			this.InitializeComponent();
		}
	}

	public class IsBoldConverter : IValueConverter
	{
		/// <summary>
		/// Only a boxed true gives Bold; false, null or any non-bool value gives Normal.
		/// </summary>
		public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
		{
			if (value is bool && (bool)value)
				return FontWeights.Bold;
			return FontWeights.Normal;
		}
		/// <summary>
		/// Converting back is unsupported, so bindings that use this converter must be one-way.
		/// </summary>
		public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
		{
			throw new System.NotSupportedException();
		}
	}
}

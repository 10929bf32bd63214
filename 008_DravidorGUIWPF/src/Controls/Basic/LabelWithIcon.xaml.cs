/*
 * Declares the bindable settings of a label that shows an image next to text: the label column
 * width, image margin and size, image source, text, and an optional label template. Each setting
 * is a dependency property with a CLR wrapper over GetValue and SetValue, so it can be bound,
 * styled or set in markup. The control has no logic of its own beyond loading its component.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.WPF.Controls.Basic
{
	/// <summary>
	/// Interaction logic for LabelWithIcon.xaml
	/// </summary>
	public partial class LabelWithIcon : UserControl
	{
		/// <summary>
		/// Auto sizes the label column to fit its content by default.
		/// </summary>
		public static readonly DependencyProperty LabelColumnWidthProperty = DependencyProperty.Register(nameof(LabelColumnWidth), typeof(GridLength), typeof(LabelWithIcon), new PropertyMetadata(GridLength.Auto));
		/// <summary>
		/// By default the image gets 5 units of space on its right side only.
		/// </summary>
		public static readonly DependencyProperty ImageMarginProperty = DependencyProperty.Register(nameof(ImageMargin), typeof(Thickness), typeof(LabelWithIcon), new PropertyMetadata(new Thickness(0, 0, 5, 0)));
		/// <summary>
		/// The default is written as 16.0 because it must be a double; an int default would fail
		/// the registration's type check.
		/// </summary>
		public static readonly DependencyProperty ImageSizeProperty = DependencyProperty.Register(nameof(ImageSize), typeof(double), typeof(LabelWithIcon), new PropertyMetadata(16.0));
		/// <summary>
		/// Image, Text and LabelTemplate have no default value, so each reads null until it is set.
		/// </summary>
		public static readonly DependencyProperty ImageProperty = DependencyProperty.Register(nameof(Image), typeof(ImageSource), typeof(LabelWithIcon), new PropertyMetadata());
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(LabelWithIcon), new PropertyMetadata());
		public static readonly DependencyProperty LabelTemplateProperty = DependencyProperty.Register(nameof(LabelTemplate), typeof(DataTemplate), typeof(LabelWithIcon), new PropertyMetadata());

		public LabelWithIcon()
		{
			InitializeComponent();
		}

		public GridLength LabelColumnWidth { get => (GridLength)GetValue(LabelColumnWidthProperty); set => SetValue(LabelColumnWidthProperty, value); }
		public Thickness ImageMargin { get => (Thickness)GetValue(ImageMarginProperty); set => SetValue(ImageMarginProperty, value); }
		public double ImageSize { get => (double)GetValue(ImageSizeProperty); set => SetValue(ImageSizeProperty, value); }
		public ImageSource Image { get => (ImageSource)GetValue(ImageProperty); set => SetValue(ImageProperty, value); }
		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
		public DataTemplate LabelTemplate { get => (DataTemplate)GetValue(LabelTemplateProperty); set => SetValue(LabelTemplateProperty, value); }
	}
}

/*
 * A user control exposing six dependency properties: a grid column width, an image margin, an
 * image size, an image source, a text and a data template. The CLR properties only wrap GetValue
 * and SetValue, so values from bindings, styles and code all share one store. Their defaults come
 * only from the registration metadata.
 */
namespace VisualGDB.Common_GUI.WPF {
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;

	/// <summary>
	/// Interaction logic for LabelWithIcon.xaml
	/// </summary>
	public partial class LabelWithIcon : UserControl {
		public LabelWithIcon() {
			InitializeComponent();
		}

		/// <summary>
		/// Defaults to Auto when nothing is set.
		/// </summary>
		public static readonly DependencyProperty LabelColumnWidthProperty = DependencyProperty.Register("LabelColumnWidth", typeof(GridLength), typeof(LabelWithIcon), new PropertyMetadata(GridLength.Auto));
		/// <summary>
		/// The default margin is zero on every side except 5 on the right.
		/// </summary>
		public static readonly DependencyProperty ImageMarginProperty = DependencyProperty.Register("ImageMargin", typeof(Thickness), typeof(LabelWithIcon), new PropertyMetadata(new Thickness(0, 0, 5, 0)));
		/// <summary>
		/// The default is the double 16.0, since the property type is double and an int default
		/// would fail registration.
		/// </summary>
		public static readonly DependencyProperty ImageSizeProperty = DependencyProperty.Register("ImageSize", typeof(double), typeof(LabelWithIcon), new PropertyMetadata(16.0));
		/// <summary>
		/// Image, Text and LabelTemplate have no metadata, so each starts as null.
		/// </summary>
		public static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image", typeof(ImageSource), typeof(LabelWithIcon));
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(LabelWithIcon));
		public static readonly DependencyProperty LabelTemplateProperty = DependencyProperty.Register("LabelTemplate", typeof(DataTemplate), typeof(LabelWithIcon));

		public GridLength LabelColumnWidth {
			get => (GridLength)GetValue(LabelColumnWidthProperty);
			set => SetValue(LabelColumnWidthProperty, value);
		}

		public Thickness ImageMargin {
			get => (Thickness)GetValue(ImageMarginProperty);
			set => SetValue(ImageMarginProperty, value);
		}

		public double ImageSize {
			get => (double)GetValue(ImageSizeProperty);
			set => SetValue(ImageSizeProperty, value);
		}

		public ImageSource Image {
			get => (ImageSource)GetValue(ImageProperty);
			set => SetValue(ImageProperty, value);
		}

		public string Text {
			get => (string)GetValue(TextProperty);
			set => SetValue(TextProperty, value);
		}

		public DataTemplate LabelTemplate {
			get => (DataTemplate)GetValue(LabelTemplateProperty);
			set => SetValue(LabelTemplateProperty, value);
		}
	}
}

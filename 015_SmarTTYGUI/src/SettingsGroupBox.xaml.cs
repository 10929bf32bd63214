/*
 * Content control that adds three dependency properties, an image, a header text and a header
 * background, which a style or template can bind to when drawing a header around the content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SmarTTY.GUI
{
	public class SettingsGroupBox : ContentControl
	{
		public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register(nameof(ImageSource), typeof(ImageSource), typeof(SettingsGroupBox), new PropertyMetadata(null));
		public ImageSource ImageSource { get => (ImageSource)GetValue(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }
		/// <summary>
		/// Text defaults to an empty string and ImageSource to null.
		/// </summary>
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(SettingsGroupBox), new PropertyMetadata(""));
		public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

		/// <summary>
		/// The default header brush is the system control brush, read once when the property is
		/// registered.
		/// </summary>
		public static readonly DependencyProperty HeaderBackgroundProperty = DependencyProperty.Register(nameof(HeaderBackground), typeof(Brush), typeof(SettingsGroupBox), new PropertyMetadata(SystemColors.ControlBrush));
		public Brush HeaderBackground { get => (Brush)GetValue(HeaderBackgroundProperty); set => SetValue(HeaderBackgroundProperty, value); }
	}
}

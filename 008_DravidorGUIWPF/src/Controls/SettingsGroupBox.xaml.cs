/*
 * A content control with a header image, header text and header background, all exposed as
 * dependency properties so XAML can bind or style them. Its constructor merges the control's own
 * XAML resource dictionary into each instance's resources, which lets the control find its style
 * without the application having to merge that dictionary.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.WPF.Controls
{
    public class SettingsGroupBox : ContentControl
    {
        public ImageSource ImageSource
        {
            // Each wrapper reads or writes only through its registered dependency property, so
            // bindings, styles and code all see the same value.
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        public Brush HeaderBackground
        {
            get { return (Brush)GetValue(HeaderBackgroundProperty); }
            set { SetValue(HeaderBackgroundProperty, value); }
        }

        private const string StyleURL = "Controls/SettingsGroupBox.xaml";

        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register("ImageSource",
            typeof(ImageSource), typeof(SettingsGroupBox), new PropertyMetadata(null));
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text",
            typeof(string), typeof(SettingsGroupBox), new PropertyMetadata(""));
        /// <summary>
        /// The header background defaults to the system control brush, and Text defaults to an
        /// empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty HeaderBackgroundProperty = DependencyProperty.Register("HeaderBackground",
            typeof(Brush), typeof(SettingsGroupBox), new PropertyMetadata(SystemColors.ControlBrush));

        public SettingsGroupBox()
        {
            // avoid exception of resource dictionary
            var PackageName = Assembly.GetExecutingAssembly().GetName().Name;
            // The pack URI is built from the name of the assembly that holds this class, so it
            // stays correct if that assembly is renamed. An assembly named X gives
            // "/X;component/Controls/SettingsGroupBox.xaml".
            this.Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("/" + PackageName + ";component/" + StyleURL, UriKind.RelativeOrAbsolute)
            });
        }
    }
}

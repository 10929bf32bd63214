using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Diagnostics.CodeAnalysis;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
    /// <summary>
    /// Interaction logic for TextBoxWithEmptyHint.xaml
    /// </summary>
    public partial class TextBoxWithEmptyHint : TextBox
    {
        public TextBoxWithEmptyHint()
        {
            InitializeComponent();
        }

        public static readonly DependencyProperty HintTextProperty = DependencyProperty.Register("HintText", typeof(string), typeof(TextBoxWithEmptyHint), new PropertyMetadata("<search>"));
        public static readonly DependencyProperty HintImageProperty = DependencyProperty.Register("HintImage", typeof(ImageSource), typeof(TextBoxWithEmptyHint), new PropertyMetadata(null));

        public string HintText
        {
            get { return (string)GetValue(HintTextProperty); }
            set { SetValue(HintTextProperty, value); }
        }

        public ImageSource HintImage
        {
            get { return (ImageSource)GetValue(HintImageProperty); }
            set { SetValue(HintImageProperty, value); }
        }
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Diagnostics.CodeAnalysis;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
    /// <summary>
    /// Interaction logic for ClearableTextBox.xaml
    /// </summary>
    public partial class ClearableTextBox : UserControl
    {
        public ClearableTextBox()
        {
            InitializeComponent();
        }

        public Brush HoverFill
        {
            get { return (Brush)GetValue(HoverFillProperty); }
            set { SetValue(HoverFillProperty, value); }
        }

        public Brush HoverBorder
        {
            get { return (Brush)GetValue(HoverBorderProperty); }
            set { SetValue(HoverBorderProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly DependencyProperty HoverFillProperty =
            DependencyProperty.Register("HoverFill", typeof(Brush), typeof(ClearableTextBox), new PropertyMetadata(null));

        public static readonly DependencyProperty HoverBorderProperty =
            DependencyProperty.Register("HoverBorder", typeof(Brush), typeof(ClearableTextBox), new PropertyMetadata(null));

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(nameof(Text), typeof(string), typeof(ClearableTextBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            PropertyUpdater.SetValue(this, TextProperty, null, UiPriority.Normal2);
        }

        public void FocusOnTextBox()
        {
            txtBox.Focus();
        }
    }
}

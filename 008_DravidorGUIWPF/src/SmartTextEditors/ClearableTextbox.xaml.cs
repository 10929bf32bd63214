/*
 * Wraps a text box with a clear button and hover brushes. Text binds two-way by default, so edits
 * and the clear action flow back to the bound source.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
    public partial class ClearableTextBox : UserControl
    {

        public ClearableTextBox()
            : base()
        {
			InitializeComponent();
        }

		public static readonly DependencyProperty HoverFillProperty = DependencyProperty.Register("HoverFill", typeof(Brush), typeof(ClearableTextBox), new PropertyMetadata(null));
        public Brush HoverFill
        {
            get { return (Brush)GetValue(HoverFillProperty); }
            set { SetValue(HoverFillProperty, value); }
        }


		public static readonly DependencyProperty HoverBorderProperty = DependencyProperty.Register("HoverBorder", typeof(Brush), typeof(ClearableTextBox), new PropertyMetadata(null));
        public Brush HoverBorder
        {
            get { return (Brush)GetValue(HoverBorderProperty); }
            set { SetValue(HoverBorderProperty, value); }
        }

		/// <summary>
		/// BindsTwoWayByDefault lets a plain binding on Text write edits back to its source without
		/// specifying Mode=TwoWay.
		/// </summary>
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ClearableTextBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
			// Pushes null toward Text's binding source through ParsedBinding.UpdateSource with the
			// ClearDependencyProperties flag, instead of only assigning the Text property locally.
			ParsedBinding.UpdateSource(this, TextProperty, null, ParsedBindingFlags.ClearDependencyProperties);
        }

		public void FocusOnTextBox()
		{
			// Focuses the inner text box rather than the UserControl, so keyboard input goes
			// straight to the editor.
			txtBox.Focus();
		}
    }
}

/*
 * A modal dialog asking for a single string, with a title, a prompt and a label.
 */
using System.Windows;

namespace Dravidor.GUI.WPF.Dialogs
{
    /// <summary>
    /// Interaction logic for StringInputWindow.xaml
    /// </summary>
    public partial class StringInputWindow : Window
    {
        public StringInputWindow()
        {
            InitializeComponent();
        }

        public static string Run(string title, string prompt, string label, string initialValue = "")
        {
            var wnd = new StringInputWindow() { Title = title };
            wnd.txtLabel.Text = label;
            wnd.txtPrompt.Text = prompt;
            wnd.txtValue.Text = initialValue;

            // Returning null on cancel lets callers tell a cancel apart from an accepted empty
            // string.
            if (wnd.ShowDialog() == true)
                return wnd.txtValue.Text;
            else
                return null;
        }
    }
}

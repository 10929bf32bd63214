/*
 * A modal dialog for editing a list of strings, shown and edited as one string per line.
 */
using System.Windows;
using System;
using MeldeTia.Tools;

namespace Dravidor.GUI.WPF.Dialogs
{
    /// <summary>
    /// Interaction logic for MultiStringInputWindow.xaml
    /// </summary>
    public partial class MultiStringInputWindow : Window
    {
        public MultiStringInputWindow()
        {
            InitializeComponent();
        }

        public static string[] Run(string title, string prompt, string[] initialValue = null)
        {
            var wnd = new MultiStringInputWindow() { Title = title };
            wnd.txtPrompt.Text = prompt;
            // On OK, the text is split on '\n' and each trailing '\r' is trimmed, so both CRLF and
            // LF input work. For example, "a\r\nb" gives ["a","b"], and empty text gives one empty
            // string.
            wnd.txtValue.Text = String.Join("\r\n", initialValue ?? new string[0]);

            if (wnd.ShowDialog() == true)
                return (wnd.txtValue.Text ?? "").Split('\n').ArraySelect(s => s.TrimEnd('\r'));
            else
                return null;
        }
    }
}

/*
 * A modal viewer for a FastColorizedLog, bound through the log box's DataContext, with an optional
 * caption.
 */
using Dravidor.GUI.WPF.Text;
using System.Windows;

namespace Dravidor.GUI.WPF.Dialogs
{
    public partial class LogViewWindow : Window
    {
        public LogViewWindow()
        {
            InitializeComponent();
        }

        public static void Run(FastColorizedLog log, string label = null)
        {
            var wnd = new LogViewWindow();
            // The label is filled and made visible only when a caption is passed.
            if(label != null)
            {
                wnd.label.Content = label;
                wnd.label.Visibility = Visibility.Visible;
            }
            wnd.logBox.DataContext = log;
            wnd.ShowDialog();
        }
    }
}

/*
 * Fills an inactive tool window with a fixed message and a button that runs the close action
 * supplied by its creator.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// Interaction logic for ToolWindowPlaceholder.xaml
	/// </summary>
	public partial class ToolWindowPlaceholder : UserControl
    {
        private Action _CloseHandler;

        public ToolWindowPlaceholder(Action closeHandler)
        {
            InitializeComponent();
            _CloseHandler = closeHandler;
            label.Text = "VisualGDB is inactive because no compatible projects are loaded.";
            closeButton.Content = "Close all inactive VisualGDB windows";
        }

        /// <summary>
        /// Any exception from the handler is shown in a dialog instead of escaping the click event.
        /// </summary>
        private void CloseAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _CloseHandler();
            }
            catch( Exception ex )
            {
                Dialogs2.ShowException(ex);
            }
        }
    }
}

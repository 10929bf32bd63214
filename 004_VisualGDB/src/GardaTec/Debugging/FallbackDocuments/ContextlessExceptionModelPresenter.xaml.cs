/*
 * Presents an ExceptionModel with buttons that ask the model, through its ICommandHost interface,
 * to view the log or stop debugging.
 */
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Debugging.FallbackDocuments;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GardaTec.Debugging.FallbackDocuments
{
	/// <summary>
	/// Interaction logic for ContextlessExceptionModelPresenter.xaml
	/// </summary>
	public partial class ContextlessExceptionModelPresenter : UserControl
	{
		public ExceptionModel Model { get; }
		public ContextlessExceptionModelPresenter(ExceptionModel model)
		{
			this.Model = model;
			InitializeComponent();
		}

		/// <summary>
		/// Exceptions thrown by the command are passed to PortableGUIService.ReportException
		/// instead of escaping from the click handler.
		/// </summary>
		void RunCommand(DebugCommand command)
		{
			try
			{
				ICommandHost m = this.Model;
				m.RunCommandIfSupported(command);
			}
			catch (Exception ex) { PortableGUIService.ReportException(this, ex); }
		}

		private void ViewSession_Click(object sender, RoutedEventArgs e)
		{
			RunCommand(DebugCommand.ViewLog);
		}

		private void StopDebugging_Click(object sender, RoutedEventArgs e)
		{
			RunCommand(DebugCommand.StopDebugging);
		}
	}
}

/*
 * Presents a MissingSourceModel with buttons that send debugger commands to the model through
 * ICommandHost and report any failure through PortableGUIService.
 */
using Dravidor.GUI.Portable.Controls.Basic;
using GardaTec.Debugging.FallbackDocuments;
using ZalmeZa.Debugging.FallbackDocuments;
using System;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Services;

namespace GardaTec.Debugging.FallbackDocuments
{
	/// <summary>
	/// Interaction logic for MissingSourceModelPresenter.xaml
	/// </summary>
	public partial class MissingSourceModelPresenter : UserControl
	{
		public MissingSourceModelPresenter(MissingSourceModel model)
		{
			this.Model = model;
			InitializeComponent();
		}

		public MissingSourceModel Model { get; }

		/// <summary>
		/// Resume, stop, caller frame, disassembly and view log go through RunCommandIfSupported
		/// with a DebugCommand.
		/// </summary>
		void RunFallbackCommand(DebugCommand command)
		{
			try
			{
				ICommandHost m = this.Model;
				m.RunCommandIfSupported(command);
			}
			catch (Exception ex) { PortableGUIService.ReportException(this, ex); }
		}

		/// <summary>
		/// The call stack button instead goes through RunGuiCommandIfSupported with a
		/// DebuggerGuiCommand; both helpers report exceptions instead of throwing.
		/// </summary>
		void RunDebuggerGUICommand(DebuggerGuiCommand command)
		{
			try
			{
				ICommandHost m = this.Model;
				m.RunGuiCommandIfSupported(command);
			}
			catch (Exception ex) { PortableGUIService.ReportException(this, ex); }
		}

		private void ContinueDebugging_Click(object sender, RoutedEventArgs e)
		{
			RunFallbackCommand(DebugCommand.ResumeExecution);
		}

		private void StopDebugging_Click(object sender, RoutedEventArgs e)
		{
			RunFallbackCommand(DebugCommand.StopDebugging);
		}

		private void CallerFrame_Click(object sender, RoutedEventArgs e)
		{
			RunFallbackCommand(DebugCommand.ViewCallerFrame);
		}

		private void ShowCallStack_Click(object sender, RoutedEventArgs e)
		{
			RunDebuggerGUICommand(DebuggerGuiCommand.ShowCallStack);
		}

		private void ShowDisassembly_Click(object sender, RoutedEventArgs e)
		{
			RunFallbackCommand(DebugCommand.ViewDisassembly);
		}

		private void ViewSession_Click(object sender, RoutedEventArgs e)
		{
			RunFallbackCommand(DebugCommand.ViewLog);
		}
	}
}

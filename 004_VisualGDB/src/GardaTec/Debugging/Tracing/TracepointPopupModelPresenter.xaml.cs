/*
 * Shows a tracepoint popup model as a WPF control that serves as advanced tooltip content. Its
 * button opens the tracepoints tool window, selects the popup's tracepoint there and raises
 * CloseRequested so the popup can be closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Tooltips;

namespace GardaTec.Debugging.Tracing
{
	/// <summary>
	/// Interaction logic for TracepointPopupModelPresenter.xaml
	/// </summary>
	public partial class TracepointPopupModelPresenter : UserControl, IAdvancedTooltipContent
	{
		private readonly IDebuggerGUI2 _Gui;
		public TracepointPopupModel Model { get; }

		public TracepointPopupModelPresenter(TracepointPopupModel model, IDebuggerGUI2 gui)
		{
			Model = model;
			_Gui = gui;
			InitializeComponent();
		}

		public event EventHandler CloseRequested;

		private void GoToTracepointWindow_Click(object sender, RoutedEventArgs e)
		{
			// Any exception here is reported through PortableGUIService instead of escaping the
			// click handler, and CloseRequested is then not raised.
			try
			{
				var model = (_Gui?.OpenPortableToolWindow(Debugging.ToolWindows.PortableDebugToolWindowType.Tracepoints) as GardaTec.Debugging.Tracing.ToolWindows.TracepointListToolControl.ModelImpl);
				model.SelectTracepoint(Model.Tracepoint);
				CloseRequested?.Invoke(this, EventArgs.Empty);
			}
			catch (Exception ex)
			{
				Dravidor.GUI.Portable.Services.PortableGUIService.ReportException(this, ex);
			}
		}
	}

}

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalleRio.GUI;
using VisualGDB.Backend.Embedded.MemoryExplorer;
using Dravidor.GUI.WPF;
using Dravidor.GUI.Widgets;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// The Embedded Memory Explorer window: how much of each memory of the device the startup
	/// project's program takes, with the sections in each memory. The program is looked at again
	/// while the window is loaded, so a build shows up without reopening it.
	/// </summary>
	public class MemoryExplorerToolControl : UserControl, IToolWindowBase
	{
		const int RefreshPeriod = 2000;

		readonly TextBlock _Status = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
		readonly TreeView _Memories = new TreeView();

		public MemoryExplorerController Controller { get; } = new MemoryExplorerController();

		public MemoryExplorerToolControl(IEditorStyleProvider themeProvider)
		{
			// The sizes line up in the font of the IDE's memory windows when the theme gives one.
			var theme = themeProvider?.LoadMemoryEditorTheme();
			if (theme?.Font != null)
				_Memories.FontFamily = theme.Value.Font.FontFamily;

			var refresh = new Button { Content = "Refresh", Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Left };
			refresh.Click += (s, e) => Controller.Refresh(true);

			var header = new DockPanel();
			DockPanel.SetDock(refresh, Dock.Right);
			header.Children.Add(refresh);
			header.Children.Add(_Status);

			var panel = new DockPanel();
			DockPanel.SetDock(header, Dock.Top);
			panel.Children.Add(header);
			panel.Children.Add(_Memories);
			Content = panel;

			Controller.ReportChanged += (s, e) => Dispatcher.BeginInvoke(new Action(ShowReport));
			LifetimeBasedTimer.Set(this, RefreshPeriod, () => Controller.Refresh(false));
			ShowReport();
		}

		void ShowReport()
		{
			var report = Controller.Report;
			_Memories.Items.Clear();
			if (report == null)
			{
				_Status.Text = Controller.Status;
				return;
			}

			_Status.Text = Controller.TargetPath + (report.ContainsGuessedMemoryAddresses ? " (memory regions guessed from the section addresses)" : "");
			foreach (var memory in report.Memories)
			{
				if (memory.HideFromNormalView)
					continue;
				string usage = memory.Total == 0
					? string.Format("{0}: {1} bytes", memory.MemoryName, memory.Used)
					: string.Format("{0}: {1} of {2} bytes used ({3:F1}%)", memory.MemoryName, memory.Used, memory.Total, memory.Used * 100.0 / memory.Total);
				var item = new TreeViewItem { Header = usage, IsExpanded = true };
				foreach (var section in memory.Sections)
				{
					item.Items.Add(new TreeViewItem
					{
						Header = string.Format("{0,-24} 0x{1:x8}  {2,10} bytes{3}", section.Name, section.Address, section.Size, section.IsLoadView ? " (initial contents)" : ""),
					});
				}
				_Memories.Items.Add(item);
			}
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		bool IToolWindowBase.IsEnabled => IsEnabled;

		public void OnToolWindowActivating()
		{
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
		}

		public void OnShownViaMenuCommand()
		{
			Controller.Refresh(true);
		}

		public void OnToolWindowClosed()
		{
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
		}
	}
}

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Dravidor.GUI.WPF;
using GalleRio.GUI;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch
{
	/// <summary>
	/// The Live Watch window: the variables of its controller with their values, read again every
	/// half second while the window is shown. A global is added by name from the box at the top
	/// (or from the editor); Delete removes the selected ones.
	/// </summary>
	public class LiveWatchToolControl : UserControl, IToolWindowBase
	{
		const int RefreshPeriod = 500;

		readonly ListView _List = new ListView();
		readonly TextBox _NewExpression = new TextBox { Margin = new Thickness(4), MinWidth = 200 };

		public LiveWatchToolControl()
		{
			var view = new GridView();
			view.Columns.Add(new GridViewColumn { Header = "Name", DisplayMemberBinding = new Binding(nameof(LiveWatchController.WatchedVariable.Title)) });
			view.Columns.Add(new GridViewColumn { Header = "Address", DisplayMemberBinding = new Binding(nameof(LiveWatchController.WatchedVariable.Address)) { StringFormat = "0x{0:x8}" } });
			view.Columns.Add(new GridViewColumn { Header = "Type", DisplayMemberBinding = new Binding(nameof(LiveWatchController.WatchedVariable.Type)) });
			view.Columns.Add(new GridViewColumn { Header = "Value", DisplayMemberBinding = new Binding(nameof(LiveWatchController.WatchedVariable.Value)) });
			_List.View = view;
			_List.ItemsSource = Controller.Variables;
			_List.KeyDown += List_KeyDown;

			var add = new Button { Content = "Add", Margin = new Thickness(4) };
			add.Click += (s, e) => AddNewExpression();
			_NewExpression.KeyDown += (s, e) =>
			{
				if (e.Key == Key.Enter)
					AddNewExpression();
			};

			var top = new DockPanel();
			DockPanel.SetDock(add, Dock.Right);
			top.Children.Add(add);
			top.Children.Add(_NewExpression);

			var panel = new DockPanel();
			DockPanel.SetDock(top, Dock.Top);
			panel.Children.Add(top);
			panel.Children.Add(_List);
			Content = panel;

			LifetimeBasedTimer.Set(this, RefreshPeriod, Controller.Refresh);
		}

		public LiveWatchController Controller { get; } = new LiveWatchController();

		void AddNewExpression()
		{
			string expression = _NewExpression.Text.Trim();
			if (expression == "")
				return;
			try
			{
				Controller.AddLiveVariable(expression);
				_NewExpression.Text = "";
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Live Watch", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		void List_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Delete)
				return;
			foreach (var variable in _List.SelectedItems.OfType<LiveWatchController.WatchedVariable>().ToArray())
				Controller.RemoveVariable(variable);
			e.Handled = true;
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

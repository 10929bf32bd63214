using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using CppProjectEngine.CodeExplorer;
using GalleRio.GUI;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// The Code Explorer window: the C++ engine's explorer views (globals, outline...) with a switch
	/// between them, the chosen view's status and the view itself. The details pane of the view
	/// goes to the details window through the callback that the package hands in; a view that
	/// shows no details (or no view) disables that window.
	/// </summary>
	public class CodeExplorerToolControl : UserControl, IToolWindowBase, ICodeExplorerToolControl
	{
		readonly ComboBox _ViewModes = new ComboBox { Margin = new Thickness(2), MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Left };
		readonly TextBlock _Status = new TextBlock { Margin = new Thickness(4, 2, 4, 2), TextWrapping = TextWrapping.Wrap };
		readonly ContentPresenter _View = new ContentPresenter();
		ICodeExplorerController _Controller;
		CodeExplorerDetailsCallback _DetailsCallback;
		ICodeExplorerView _ActiveView;
		bool _Updating;

		public CodeExplorerToolControl()
		{
			_ViewModes.SelectionChanged += (s, e) =>
			{
				if (!_Updating && _Controller != null && _ViewModes.SelectedItem is ICodeExplorerViewMode mode)
				{
					_Controller.SelectedViewMode = mode;
					ShowActiveView(true);
				}
			};
			_ViewModes.DisplayMemberPath = nameof(ICodeExplorerViewMode.View);

			var panel = new DockPanel();
			DockPanel.SetDock(_ViewModes, Dock.Top);
			DockPanel.SetDock(_Status, Dock.Top);
			panel.Children.Add(_ViewModes);
			panel.Children.Add(_Status);
			panel.Children.Add(_View);
			Content = panel;
			PreviewMouseDown += (s, e) => _ActiveView?.PreviewMouseDown();
			ShowActiveView(false);
		}

		/// <summary>
		/// The engine's view switch; null when no project with code is loaded (the window then
		/// shows nothing).
		/// </summary>
		public ICodeExplorerController Controller
		{
			get => _Controller;
			set
			{
				_Controller = value;
				_Updating = true;
				try
				{
					_ViewModes.ItemsSource = value?.ViewModes;
					_ViewModes.SelectedItem = value?.SelectedViewMode;
				}
				finally
				{
					_Updating = false;
				}
				ShowActiveView(false);
			}
		}

		public void Initialize(ICodeExplorerController controller, CodeExplorerDetailsCallback detailsCallback)
		{
			_DetailsCallback = detailsCallback;
			Controller = controller;
		}

		void ShowActiveView(bool activateDetails)
		{
			if (_ActiveView != null)
				_ActiveView.PropertyChanged -= OnViewPropertyChanged;
			_ActiveView = _Controller?.ActiveView;
			if (_ActiveView != null)
				_ActiveView.PropertyChanged += OnViewPropertyChanged;

			_View.Content = _ActiveView;
			ShowStatus();
			_DetailsCallback?.Invoke(_ActiveView?.Details, activateDetails);
		}

		void OnViewPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				if (sender != _ActiveView)
					return;
				if (e.PropertyName == nameof(ICodeExplorerView.Status) || e.PropertyName == nameof(ICodeExplorerView.IsEnabled))
					ShowStatus();
				else if (e.PropertyName == nameof(ICodeExplorerView.Details))
					_DetailsCallback?.Invoke(_ActiveView.Details, true);
			}));
		}

		void ShowStatus()
		{
			if (_Controller == null)
				_Status.Text = "Code Explorer is available once a project with C/C++ code is loaded.";
			else
				_Status.Text = _ActiveView?.Status?.Text ?? "";
			_Status.Visibility = string.IsNullOrEmpty(_Status.Text) ? Visibility.Collapsed : Visibility.Visible;
			_View.IsEnabled = _ActiveView?.IsEnabled ?? false;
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

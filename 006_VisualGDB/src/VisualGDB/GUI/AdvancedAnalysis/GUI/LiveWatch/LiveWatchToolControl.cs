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
	/// (or from the editor); Delete removes the selected ones. Each plug-in page of the session is
	/// a tab beside them, with the tree of its nodes, updated while the tab is shown.
	/// </summary>
	public class LiveWatchToolControl : UserControl, IToolWindowBase
	{
		const int RefreshPeriod = 500;

		readonly ListView _List = new ListView();
		readonly TextBox _NewExpression = new TextBox { Margin = new Thickness(4), MinWidth = 200 };
		readonly TabControl _Tabs = new TabControl();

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
			_Tabs.Items.Add(new TabItem { Header = "Variables", Content = panel });
			_Tabs.SelectionChanged += (s, e) =>
			{
				if (e.Source == _Tabs)
					Controller.ActivePage = (_Tabs.SelectedItem as TabItem)?.Tag as LiveWatchViewBase;
			};
			Controller.PluginPages.CollectionChanged += (s, e) => ShowPluginPages();
			Content = _Tabs;

			LifetimeBasedTimer.Set(this, RefreshPeriod, Refresh);
		}

		void ShowPluginPages()
		{
			while (_Tabs.Items.Count > 1)
				_Tabs.Items.RemoveAt(1);
			foreach (var page in Controller.PluginPages)
				_Tabs.Items.Add(new TabItem { Header = page.ToString(), Tag = page, Content = MakeTree(page) });
		}

		/// <summary>
		/// The page's rows as a tree: each row is "name = value", its children below it.
		/// </summary>
		static TreeView MakeTree(LiveWatchViewBase page)
		{
			var text = new FrameworkElementFactory(typeof(TextBlock));
			var label = new MultiBinding { StringFormat = "{0} = {1}" };
			label.Bindings.Add(new Binding(nameof(GridItem.Text)));
			label.Bindings.Add(new Binding(nameof(LiveWatchNodeAdapter.Value)));
			text.SetBinding(TextBlock.TextProperty, label);
			var expansion = new Style(typeof(TreeViewItem));
			expansion.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty, new Binding(nameof(GridItem.IsExpanded)) { Mode = BindingMode.TwoWay }));
			return new TreeView
			{
				ItemsSource = page.Tree.RootItems,
				ItemTemplate = new HierarchicalDataTemplate { ItemsSource = new Binding(nameof(GridItem.Children)), VisualTree = text },
				ItemContainerStyle = expansion,
			};
		}

		/// <summary>
		/// The rows of a page's children are not observable: the shown tree is made again from them.
		/// </summary>
		void Refresh()
		{
			Controller.Refresh();
			((_Tabs.SelectedItem as TabItem)?.Content as TreeView)?.Items.Refresh();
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

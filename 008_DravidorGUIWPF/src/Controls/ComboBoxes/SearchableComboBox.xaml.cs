/*
 * Wraps a ComboBoxWithMargins named cbItems with a text filter whose matching is decided by
 * FilterItem subscribers. ControllerImpl mirrors ItemsSource as AllItems and keeps FilteredItems
 * in step with both the source and Filter. While the drop-down is open, cbItems shows
 * FilteredItems and SelectionChanged is held back. On closing, cbItems shows AllItems again and a
 * single SelectionChanged is raised if the selection differs from the one saved at opening.
 * Several properties and the DropDownOpened event forward directly to cbItems.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Automation;
using MeldeTia.Tools;

namespace Dravidor.GUI.WPF.Controls.ComboBoxes
{
	[Obfuscation(Exclude = true)]
	public partial class SearchableComboBox : UserControl
	{
		/// <summary>
		/// Selection captured when the drop-down opens and compared on close; reset to null
		/// whenever it closes.
		/// </summary>
		object _SelectionBeforeDropDown;
		bool _DropDownOpen;

		public class ControllerImpl
		{
			IEnumerable _AllItems;

			public IEnumerable AllItems
			{
				get { return _AllItems; }
				set
				{
					// Moves the change subscription from the old source to the new one before
					// rebuilding, so edits to a replaced collection no longer reach FilteredItems.
					if (_AllItems is INotifyCollectionChanged)
						(_AllItems as INotifyCollectionChanged).CollectionChanged -= Controller_CollectionChanged;
					_AllItems = value;
					if (value is INotifyCollectionChanged)
						(value as INotifyCollectionChanged).CollectionChanged += Controller_CollectionChanged;
					ApplyFilter();
				}
			}

			void Controller_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
			{
				// Only appends take the incremental path, which keeps FilteredItems in source
				// order. Adding 2 items at index 3 of a list that now holds 5 gives 3 + 2 = 5, so
				// matches are appended; inserting them at index 1 fails the check and everything
				// is refiltered. An unknown index, or a source that is not an IList, is treated as
				// an append.
				if (e.Action == NotifyCollectionChangedAction.Add && e.OldItems == null && e.NewItems != null
					&& (e.NewStartingIndex < 0 || !(_AllItems is IList) || e.NewStartingIndex + e.NewItems.Count == ((IList)_AllItems).Count))
				{
					foreach (var item in e.NewItems)
						if (_Owner.FilterMatches(item, _Filter))
							FilteredItems.Add(item);
				}
				else
					ApplyFilter();
			}

			string _Filter;
			public string Filter
			{
				get { return _Filter; }
				set
				{
					_Filter = value;
					ApplyFilter();
				}
			}

			void ApplyFilter()
			{
				// Every filter or source change clears and refills the same collection instance,
				// so bindings to FilteredItems stay attached.
				FilteredItems.Clear();
				foreach (var item in _AllItems.EnsureNotNull())
					if (_Owner.FilterMatches(item, _Filter))
						FilteredItems.Add(item);
			}

			public ObservableCollection<object> FilteredItems { get; } = new ObservableCollection<object>();
			private SearchableComboBox _Owner;

			public ControllerImpl(SearchableComboBox searchableComboBox)
			{
				_Owner = searchableComboBox;
			}
		}

		public SearchableComboBox()
		{
			InitializeComponent();
			Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }
		bool FilterMatches(object item, string filter)
		{
			// Match starts false, so with no FilterItem subscriber nothing matches and the
			// filtered list stays empty; with several subscribers, the last one to set Match
			// decides.
			var args = new FilterItemEventArgs() { Filter = filter, Item = item, Match = false };
			FilterItem?.Invoke(this, args);
			return args.Match;
		}

		public class FilterItemEventArgs : EventArgs
		{
			public object Item;
			public string Filter;
			public bool Match;
		}

		public event EventHandler<FilterItemEventArgs> FilterItem;

		public static readonly DependencyProperty ItemsSourceProperty
			= DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(SearchableComboBox),
				new PropertyMetadata(null));

		public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register(
				"ItemTemplate", typeof(DataTemplate), typeof(SearchableComboBox), new PropertyMetadata(null));

		public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
				"SelectedItem", typeof(object), typeof(SearchableComboBox),
				new FrameworkPropertyMetadata { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

		public static readonly DependencyProperty IsDropDownOpenProperty = DependencyProperty.Register(
				"IsDropDownOpen", typeof(bool), typeof(SearchableComboBox),
				new FrameworkPropertyMetadata(false) { BindsTwoWayByDefault = true, DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

		public IEnumerable ItemsSource
		{
			get { return (IEnumerable)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == ItemsSourceProperty)
			{
				Controller.AllItems = (IEnumerable)e.NewValue;
				// Reuses the close handler to put cbItems back on the new AllItems. Because the
				// saved selection is null while closed, a non-null cbItems selection is then
				// reported through SelectionChanged as a change from null.
				ComboBoxWithMargins_DropDownClosed(null, null);  //In case the dropdown is already closed
			}
		}

		public DataTemplate ItemTemplate
		{
			get { return (DataTemplate)GetValue(ItemTemplateProperty); }
			set { SetValue(ItemTemplateProperty, value); }
		}

		public DataTemplateSelector ItemTemplateSelector
		{
			get { return cbItems.ItemTemplateSelector; }
			set { cbItems.ItemTemplateSelector = value; }
		}

		public string DisplayMemberPath
		{
			get { return cbItems.DisplayMemberPath; }
			set { cbItems.DisplayMemberPath = value; }
		}

		public object SelectedItem
		{
			get { return GetValue(SelectedItemProperty); }
			set { SetValue(SelectedItemProperty, value); }
		}

		public bool IsDropDownOpen
		{
			get { return (bool)GetValue(IsDropDownOpenProperty); }
			set { SetValue(IsDropDownOpenProperty, value); }
		}

		private void ComboBoxWithMargins_DropDownOpened(object sender, EventArgs e)
		{
			_SelectionBeforeDropDown = cbItems.SelectedItem;
			_DropDownOpen = true;

			cbItems.ItemsSource = Controller.FilteredItems;
			var filter = cbItems.PopupHeader;
			var maybeFilterBox = (filter?.Parent as Control)?.Parent;
			if (maybeFilterBox != null)
				FocusManager.SetFocusedElement(maybeFilterBox, filter);  //Workaround for the popup not scrolling the filter into view
		}

		private void ComboBoxWithMargins_DropDownClosed(object sender, EventArgs e)
		{
			cbItems.ItemsSource = Controller.AllItems;
			_DropDownOpen = false;
			// Changes made while open were suppressed, so one event is synthesized from the saved
			// and current selections, with empty arrays standing for null.
			if (cbItems.SelectedItem != _SelectionBeforeDropDown)
				cbItems_SelectionChanged(cbItems, new SelectionChangedEventArgs(ComboBox.SelectionChangedEvent,
					_SelectionBeforeDropDown == null ? new object[0] : new[] { _SelectionBeforeDropDown },
					cbItems.SelectedItem == null ? new object[0] : new[] { cbItems.SelectedItem }));
			_SelectionBeforeDropDown = null;
		}

		public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
		private void cbItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if(!_DropDownOpen)
				SelectionChanged?.Invoke(sender, e);
		}

		public FrameworkElement PopupFooter
		{
			get { return cbItems.PopupFooter; }
			set { cbItems.PopupFooter = value; }
		}

		public DataTemplate ItemSuffixTemplate
		{
			get { return cbItems.ItemSuffixTemplate; }
			set { cbItems.ItemSuffixTemplate = value; }
		}
		public bool LimitPopupWidth
		{
			get { return cbItems.LimitPopupWidth; }
			set { cbItems.LimitPopupWidth = value; }
		}

		public event EventHandler DropDownOpened
		{
			add { cbItems.DropDownOpened += value; }
			remove { cbItems.DropDownOpened -= value; }
		}
		public void SetAutomationID(string value)
		{
			// The automation ID is set on the wrapper control itself, not on cbItems.
			AutomationProperties.SetAutomationId(this, value);
		}

		//This a horrible workaround for an unexplained issue that affects nested comboboxes.
		private void FixFilterDataContext(object sender, RoutedEventArgs e)
		{
			(sender as TextBox).DataContext = Controller;
		}
	}
}

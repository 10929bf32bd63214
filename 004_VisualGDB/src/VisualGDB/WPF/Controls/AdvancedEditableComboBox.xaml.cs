/*
 * Hosts a combo box whose list can contain factory entries that build new items on demand, and
 * keeps its working selection in step with a two-way bindable SelectedItem. The inner controller
 * owns the working selection. A change there raises an event that copies non-factory values out to
 * the dependency property. A change to the dependency property is pushed back into the controller
 * under the same reentrancy guard. Committing asks the selected factory for an item, finds it in
 * the editable list or inserts it in sorted position, and selects the result.
 */
using System;
using sc = System.Collections;
using System.Collections.Generic;
using System.Windows;
using se = System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using VisualGDBExtensibility;
using Dravidor.GUI.WPF.Basics;

namespace VisualGDB.WPF.Controls
{
	/// <summary>
	/// Interaction logic for AdvancedEditableComboBox.xaml
	/// </summary>
	public partial class AdvancedEditableComboBox : UserControl
	{
		#region Dependency properties
		/// <summary>
		/// Commit casts this value to a non-generic IList, so a value that is not a list makes the
		/// commit fail and be reported.
		/// </summary>
		public static readonly DependencyProperty EditableItemListProperty = DependencyProperty.Register("EditableItemList", typeof(sc.IEnumerable), typeof(AdvancedEditableComboBox));
		public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(AdvancedEditableComboBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
		public static readonly DependencyProperty EditorTemplateProperty = DependencyProperty.Register("EditorTemplate", typeof(DataTemplate), typeof(AdvancedEditableComboBox));
		public static readonly DependencyProperty ComboBoxStyleProperty = DependencyProperty.Register("ComboBoxStyle", typeof(Style), typeof(AdvancedEditableComboBox));
		public static readonly DependencyProperty ShortcutButtonStyleProperty = DependencyProperty.Register("ShortcutButtonStyle", typeof(Style), typeof(AdvancedEditableComboBox));

		public sc.IEnumerable EditableItemList { get { return (sc.IEnumerable)GetValue(EditableItemListProperty); } set { SetValue(EditableItemListProperty, value); } }
		public object SelectedItem { get { return GetValue(SelectedItemProperty); } set { SetValue(SelectedItemProperty, value); } }
		public DataTemplate EditorTemplate { get { return (DataTemplate)GetValue(EditorTemplateProperty); } set { SetValue(EditorTemplateProperty, value); } }
		public Style ComboBoxStyle { get { return (Style)GetValue(ComboBoxStyleProperty); } set { SetValue(ComboBoxStyleProperty, value); } }
		public Style ShortcutButtonStyle { get { return (Style)GetValue(ShortcutButtonStyleProperty); } set { SetValue(ShortcutButtonStyleProperty, value); } }
		#endregion

		public ControllerImpl Controller { get; } = new ControllerImpl();

		public AdvancedEditableComboBox()
		{
			InitializeComponent();

			Controller.SelectedItemChanged += (s, e) => UpdateSelectedItem();
		}

		/// <summary>
		/// Runs when the controller selection changes; a selected factory entry is not copied out,
		/// so the bound value keeps the last real item.
		/// </summary>
		private void UpdateSelectedItem()
		{
			//The factory item can no longer be selected
			if (!(Controller.SelectedItem is IAdvancedEditableComboBoxItemFactory))
				DependencyPropertyHelper.SetIfChanged(this, SelectedItemProperty, Controller.SelectedItem, ValueSetOptions.Default);
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			private object _SelectedItem;
			/// <summary>
			/// PropertyChanged fires on every set, but SelectedItemChanged fires only when this set
			/// obtained the guard and the value is non-null; UpdateSelectedItem holds the same
			/// guard around its own set.
			/// </summary>
			public object SelectedItem
			{
				get { return _SelectedItem; }
				set
				{
					_SelectedItem = value;
					OnPropertyChanged(nameof(SelectedItem));
					using (var tok = _SelectedItemUpdater.Enter())
						if (tok.Entered && value != null)
							SelectedItemChanged?.Invoke(this, EventArgs.Empty);
				}
			}

			public event EventHandler SelectedItemChanged;

			private ReentrancyGuard _SelectedItemUpdater = new ReentrancyGuard();

			/// <summary>
			/// Entry point for values mirrored in from the dependency property; the set runs inside
			/// the guard that the setter also tries to enter.
			/// </summary>
			public void UpdateSelectedItem(object item)
			{
				using (var tok = _SelectedItemUpdater.Enter())
					if (tok.Entered)
						SelectedItem = item;
			}
		}

		/// <summary>
		/// Mirrors every change of the bindable SelectedItem into the controller, including changes
		/// written by UpdateSelectedItem.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == SelectedItemProperty)
				Controller.UpdateSelectedItem(e.NewValue);
		}

		/// <summary>
		/// Acts only when the controller holds a factory: a missing factory and a null result both
		/// throw, and every failure, a failed list cast included, is reported instead of escaping
		/// the handler.
		/// </summary>
		private void Commit_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var factory = Controller.SelectedItem as IAdvancedEditableComboBoxItemFactory;
				var item = factory?.CreateItem();
				if (item == null)
					throw new Exception("Failed to create a new item");
				Controller.SelectedItem = LocateOrInsertItem((sc.IList)EditableItemList, item);
			}
			catch (Exception ex)
			{
				ex.Report();
			}
		}

		/// <summary>
		/// Drops the pending choice by resetting the controller to the last value held by the
		/// dependency property.
		/// </summary>
		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			Controller.SelectedItem = SelectedItem;
		}

		/// <summary>
		/// Return inside the editor commits the same way as the commit button.
		/// </summary>
		private void ContentPresenter_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
				Commit_Click(sender, e);
		}

		/// <summary>
		/// Typed wrapper that forwards to the non-generic overload.
		/// </summary>
		public static Ty LocateOrInsertItem<Ty>(IList<Ty> coll, Ty item) where Ty : IComparable
		{
			return (Ty)LocateOrInsertItem((sc.IList)coll, (object)item);
		}

		/// <summary>
		/// Returns a stored element that compares equal; otherwise it inserts the item after the
		/// last element it compares greater than. With [1, 3, 5], item 4 gives insert point 2 and
		/// the list [1, 3, 4, 5]; item 3 returns the stored 3. A null list or item returns the item
		/// unchanged.
		/// </summary>
		public static object LocateOrInsertItem(sc.IList coll, object item)
		{
			if (coll == null || item == null)
				return item;

			int insertPoint = 0;
			for (int i = 0; i < coll.Count; i++)
			{
				// An item that is not IComparable counts as greater than every element, so it is
				// appended at the end and never matches a stored element.
				int cmp = (item as IComparable)?.CompareTo(coll[i]) ?? +1;
				if (cmp == 0)
					return coll[i];
				if (cmp > 0)
					insertPoint = i + 1;
			}
			coll.Insert(insertPoint, item);
			return item;
		}
	}

	/// <summary>
	/// One-way converter that shows the target when the value's being a factory matches
	/// ShowForNewItemCreator, so one instance can show creator controls and another the normal
	/// view.
	/// </summary>
	public class AdvancedEditableComboBoxVisibilityConverter : IValueConverter
	{
		public bool ShowForNewItemCreator { get; set; }

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return (value is IAdvancedEditableComboBoxItemFactory) == ShowForNewItemCreator ? Visibility.Visible : Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}

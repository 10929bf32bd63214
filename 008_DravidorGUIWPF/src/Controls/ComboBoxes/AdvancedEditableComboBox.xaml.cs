/*
 * Hosts an editable combo box whose selection is mirrored between the SelectedItem dependency
 * property and ControllerImpl. Outside changes enter through OnPropertyChanged and
 * ControllerImpl.UpdateSelectedItem. Changes to the controller's selection raise
 * SelectedItemChanged, which writes the value back through ParsedBinding unless it is an
 * IAdvancedEditableComboBoxItemFactory. A selected factory puts the control in an editing state.
 * Committing builds an item, finds or inserts it in EditableItemList and selects it, while
 * cancelling copies the bound value back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldeTia;
using MeldeTia.Tools;
using Dravidor.GUI.WPF.Basics;

namespace Dravidor.GUI.WPF.Controls.ComboBoxes
{
	public partial class AdvancedEditableComboBox : UserControl
	{
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public event EventHandler SelectedItemChanged;

			object _SelectedItem;

			public object SelectedItem
			{
				get { return _SelectedItem; }
				set
				{
					_SelectedItem = value;
					OnPropertyChanged(nameof(SelectedItem));
					// The setter shares _SelectedItemUpdater with UpdateSelectedItem and raises
					// SelectedItemChanged only when the handle reports Proceed and the value is
					// non-null, so clearing the selection never writes back out.
					using (var h = _SelectedItemUpdater.EnsureNotRunningAlready())
						if (h.Proceed && value != null)
							SelectedItemChanged?.Invoke(this, EventArgs.Empty);
				}
			}

			RecursionBreaker _SelectedItemUpdater = new RecursionBreaker();

			public void UpdateSelectedItem(object item)
			{
				using (var h = _SelectedItemUpdater.EnsureNotRunningAlready())
					if (h.Proceed)
						SelectedItem = item;
			}
		}

		public ControllerImpl Controller { get; } = new ControllerImpl();

		public AdvancedEditableComboBox()
		{
			InitializeComponent();
			Controller.SelectedItemChanged += (s, e) => { UpdateSelectedItem(); };
		}

		private void UpdateSelectedItem()
		{
			// Factory entries stay inside the control; any other selection is written to
			// SelectedItemProperty.
			if (!(Controller.SelectedItem is IAdvancedEditableComboBoxItemFactory))
				ParsedBinding.UpdateSource(this, SelectedItemProperty, Controller.SelectedItem, ParsedBindingFlags.DeferToParent);
		}

		public static readonly DependencyProperty EditableItemListProperty
			= DependencyProperty.Register("EditableItemList", typeof(IEnumerable), typeof(AdvancedEditableComboBox),
			  new PropertyMetadata(null));

		public IEnumerable EditableItemList
		{
			get { return (IEnumerable)GetValue(EditableItemListProperty); }
			set { SetValue(EditableItemListProperty, value); }
		}

		public static readonly DependencyProperty SelectedItemProperty
			= DependencyProperty.Register("SelectedItem", typeof(object), typeof(AdvancedEditableComboBox),
			  new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public object SelectedItem
		{
			get { return GetValue(SelectedItemProperty); }
			set { SetValue(SelectedItemProperty, value); }
		}

		public static readonly DependencyProperty EditorTemplateProperty
			= DependencyProperty.Register("EditorTemplate", typeof(DataTemplate), typeof(AdvancedEditableComboBox),
			  new PropertyMetadata(null));

		public DataTemplate EditorTemplate
		{
			get { return (DataTemplate)GetValue(EditorTemplateProperty); }
			set { SetValue(EditorTemplateProperty, value); }
		}

		public static readonly DependencyProperty ComboBoxStyleProperty
			= DependencyProperty.Register("ComboBoxStyle", typeof(Style), typeof(AdvancedEditableComboBox),
			  new PropertyMetadata(null));

		public Style ComboBoxStyle
		{
			get { return (Style)GetValue(ComboBoxStyleProperty); }
			set { SetValue(ComboBoxStyleProperty, value); }
		}

		public static readonly DependencyProperty ShortcutButtonStyleProperty
			= DependencyProperty.Register("ShortcutButtonStyle", typeof(Style), typeof(AdvancedEditableComboBox), new PropertyMetadata(null));

		public Style ShortcutButtonStyle
		{
			get { return (Style)GetValue(ShortcutButtonStyleProperty); }
			set { SetValue(ShortcutButtonStyleProperty, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == SelectedItemProperty)
				Controller.UpdateSelectedItem(e.NewValue);
		}

		//That ugly button handling goes in here because of the issues with the data context
		private void Commit_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Any selection other than a factory, or a factory that returns null, ends in the
				// exception below, which is reported through GUIService rather than rethrown. A
				// non-null EditableItemList that is not an IList fails the cast and is reported
				// the same way.
				var item = (Controller.SelectedItem as IAdvancedEditableComboBoxItemFactory)?.CreateItem();
				if (item == null)
					throw new Exception("Failed to create a new item");
				Controller.SelectedItem = LocateOrInsertItem((IList)EditableItemList, item);
			}
			catch (Exception ex)
			{
				GUIService.ReportException(ex);
			}
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			// Editing is abandoned by copying the last bound value back into the controller.
			Controller.SelectedItem = SelectedItem;
		}

		private void ContentPresenter_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Return commits like the Commit button; the key event is not marked handled.
			if (e.Key == Key.Return)
				Commit_Click(sender, e);
		}

		public static Ty LocateOrInsertItem<Ty>(IList<Ty> coll, Ty item) where Ty:IComparable
		{
			return (Ty)LocateOrInsertItem((IList)coll, item);
		}

		public static object LocateOrInsertItem(IList coll, object item)
		{
			// A null list or item is returned as it is and nothing is inserted.
			if (coll == null || item == null)
				return item;
			int insertIndex = 0;
			for (int i = 0; i < coll.Count; i++)
			{
				// Items that are not IComparable compare as greater than every element and are
				// appended. insertIndex ends one past the last element the item exceeds: inserting
				// 4 into [1, 3, 5] gives index 2 and [1, 3, 4, 5], while 3 returns the existing 3.
				// With duplicates the first equal element wins.
				var cmp = (item as IComparable)?.CompareTo(coll[i]) ?? 1;

				if (cmp == 0)
					return coll[i];
				else if (cmp > 0)
					insertIndex = i + 1;
			}

			coll.Insert(insertIndex, item);
			return item;
		}
	}
}

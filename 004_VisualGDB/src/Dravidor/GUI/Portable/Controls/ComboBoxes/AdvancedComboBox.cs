/*
 * Shows a filtered view of a separate item source in a ComboBox. Changing UnfilteredItemsSource,
 * Filter or TextFilter goes through OnPropertyChanged, which rebuilds ItemsSource in ApplyFilter.
 * An assigned filter can also ask for a rebuild through RefilteringRequested, which the control
 * listens to only while that filter is assigned. TextFilter creates a private text filter the
 * first time it is set and updates that filter afterwards. Buttons inside item containers report
 * clicks back here, and the control raises ItemButtonClicked with the item's data.
 */
using System;
using System.Collections;

using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.RuleBased;

namespace Dravidor.GUI.Portable.Controls.ComboBoxes
{
	/// <summary>
	/// Child elements written inside the control in XAML are added to DataTemplates.
	/// </summary>
	[ContentProperty(nameof(DataTemplates))]
	public class AdvancedComboBox : ComboBox
	{
		public ConditionalDataTemplateCollection DataTemplates { get; set; } = new ConditionalDataTemplateCollection();

		#region Constructors
		public AdvancedComboBox()
		{
			DropDownOpened += AdvancedComboBox_DropDownOpened;
			// Every item gets a template whose visual tree is a ComboBoxItemPresenter, unless
			// ItemTemplate is assigned later.
			ItemTemplate = new DataTemplate() { VisualTree = new FrameworkElementFactory(typeof(ComboBoxItemPresenter)) };
		}
		#endregion
		#region ItemMargin
		public static readonly StyledProperty<Thickness> ItemMarginProperty = PortablePropertyFactory<Thickness>.Register<AdvancedComboBox>(nameof(ItemMargin), default(Thickness), PortablePropertyFlags.None);

		public Thickness ItemMargin
		{
			get => ItemMarginProperty.GetValue(this);
			set => ItemMarginProperty.SetValue(this, value);
		}
		#endregion

		#region TextFilter
		public static readonly StyledProperty<string> TextFilterProperty = PortablePropertyFactory<string>.Register<AdvancedComboBox>(nameof(TextFilter), default(string), PortablePropertyFlags.None);

		public string TextFilter
		{
			get => TextFilterProperty.GetValue(this);
			set => TextFilterProperty.SetValue(this, value);
		}
		#endregion

		#region Property Change Processing
		#region Processing DropDownOpened

		private void AdvancedComboBox_DropDownOpened(object sender, EventArgs e)
		{
			// For a TextBasedComboBoxItemFilter this clears the text, which raises
			// RefilteringRequested and restores the full list each time the drop-down opens.
			Filter?.Reset();
		}

		#endregion

		#region UnfilteredItemsSource
		/// <summary>
		/// ApplyFilter overwrites ItemsSource whenever this is non-null, so a list assigned
		/// directly to ItemsSource is replaced on the next refilter.
		/// </summary>
		public static readonly StyledProperty<IEnumerable> UnfilteredItemsSourceProperty = PortablePropertyFactory<IEnumerable>.Register<AdvancedComboBox>(nameof(UnfilteredItemsSource), default(IEnumerable), PortablePropertyFlags.None);
		public IEnumerable UnfilteredItemsSource
		{
			get => UnfilteredItemsSourceProperty.GetValue(this);
			set => UnfilteredItemsSourceProperty.SetValue(this, value);
		}
		#endregion

		#region Header and Footer
		public FrameworkElement PopupHeader { get; set; }
		public FrameworkElement PopupFooter { get; set; }

		public FrameworkElement PopupOverlay { get; set; }
		public bool LimitPopupWidth { get; set; }
		#endregion


		#region Filter


		public static readonly StyledProperty<IComboBoxItemFilter> FilterProperty = PortablePropertyFactory<IComboBoxItemFilter>.Register<AdvancedComboBox>(nameof(Filter), default(IComboBoxItemFilter), PortablePropertyFlags.None);

		public IComboBoxItemFilter Filter
		{
			get => FilterProperty.GetValue(this);
			set => FilterProperty.SetValue(this, value);
		}
		#endregion

		public DataTemplate SelectionBoxTemplate { get; set; }
		public DataTemplate ItemSuffixTemplate { get; set; }

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// The base call runs first. When the filter is replaced, the handler moves from the
			// old filter to the new one before refiltering, so the old filter can no longer
			// trigger rebuilds.
			if (UnfilteredItemsSourceProperty.MatchesProperty(e.Property))
				ApplyFilter();
			else if (FilterProperty.MatchesProperty(e.Property))
			{
				if (e.OldValue is IComboBoxItemFilter oldFilter)
					oldFilter.RefilteringRequested -= Filter_RefilteringRequested;
				if (e.NewValue is IComboBoxItemFilter newFilter)
					newFilter.RefilteringRequested += Filter_RefilteringRequested;
				ApplyFilter();
			}
			else if (TextFilterProperty.MatchesProperty(e.Property))
			{
				// Reusing the private filter only raises a refilter when the text changes.
				// Otherwise a new instance replaces whatever filter was set, and the Filter branch
				// subscribes to it and refilters.
				if (Filter is TextFilterImpl impl)
					impl.Text = e.NewValue as string;
				else
					Filter = new TextFilterImpl { Text = e.NewValue as string };
			}
		}

		private void Filter_RefilteringRequested(object sender, EventArgs e)
		{
			ApplyFilter();
		}

		bool _FilterApplied;

		/// <summary>
		/// Does nothing until an unfiltered source exists. The current selection is always kept,
		/// even if it doesn't match. For example, with items alpha, beta and gamma, gamma selected
		/// and text "al", the result is [alpha, gamma].
		/// </summary>
		private void ApplyFilter()
		{
			var unfilteredItems = UnfilteredItemsSource;
			if (unfilteredItems == null)
				return;
			_FilterApplied = true;
			var selection = SelectedItem;
			var filter = Filter;
			// A null filter makes this comparison false, so the unfiltered source is shown
			// unchanged.
			if (filter?.MatchesAll == false)
				ItemsSource = unfilteredItems.OfType<object>().Where(x => filter.MatchesItem(x) || (x == selection)).ToArray();
			else
				ItemsSource = unfilteredItems;
		}

		/// <summary>
		/// Matches by case-insensitive substring of the item's ToString(). Null or empty text
		/// matches everything.
		/// </summary>
		private class TextFilterImpl : IComboBoxItemFilter
		{
			private string _Text;
			public string Text
			{
				get => _Text;
				set
				{
					// Skipping equal values avoids rebuilding ItemsSource when TextFilter is set
					// to the same text.
					if (_Text == value)
						return;
					_Text = value;
					RefilteringRequested?.Invoke(this, EventArgs.Empty);
				}
			}

			public bool MatchesAll => string.IsNullOrEmpty(Text);

			public event EventHandler RefilteringRequested;

			public bool MatchesItem(object item)
			{
				if (MatchesAll)
					return true;
				// A null item, or one whose ToString() is null, never matches non-empty text.
				var str = item?.ToString();
				if (str == null)
					return false;
				return str.IndexOf(Text, StringComparison.OrdinalIgnoreCase) >= 0;
			}

			public void Reset()
			{
			}
		}
		#endregion
		#region Button Processing

		public event EventHandler<ItemButtonClickedEventArgs> ItemButtonClicked;

		public class ItemButtonClickedEventArgs : EventArgs
		{
			public readonly object Item;

			public ItemButtonClickedEventArgs(object item)
			{
				Item = item;
			}
		}

		public void OnItemButtonClicked(ComboBoxItem item, ComboBoxItemButton button)
		{
			// The container's DataContext is the data item the container was generated for.
			ItemButtonClicked?.Invoke(this, new ItemButtonClickedEventArgs(item.DataContext));
		}
		#endregion
	}
}

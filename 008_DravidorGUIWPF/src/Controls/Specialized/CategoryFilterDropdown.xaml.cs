/*
 * Keeps a list of named filters, each with an icon, an optional predicate and an IsEnabled flag,
 * which CategoryFilterDropdown shows through its Filters property. Adding filters, resetting the
 * list or toggling any filter raises FiltersChanged and recomputes Summary as the enabled count
 * over the total count, followed by a type word. For example, two of three filters enabled with
 * the default word gives "2/3 types". MatchesFilters accepts an item when any enabled filter
 * accepts it, so the filters combine with OR, and an item matches nothing when no filter is
 * enabled.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Dravidor.GUI.WPF.Basics;

namespace Dravidor.GUI.WPF.Controls.Specialized
{
	/// <summary>
	/// Interaction logic for CategoryFilterDropdown.xaml
	/// </summary>
	public partial class CategoryFilterDropdown : UserControl
	{
		public static readonly DependencyProperty FiltersProperty = DependencyProperty.Register(nameof(Filters), typeof(ICategoryBasedFilterCollection), typeof(CategoryFilterDropdown));
		public static readonly DependencyProperty IconTemplateProperty = DependencyProperty.Register(nameof(IconTemplate), typeof(DataTemplate), typeof(CategoryFilterDropdown));

		public CategoryFilterDropdown()
		{
			InitializeComponent();
		}

		public ICategoryBasedFilterCollection Filters { get => (ICategoryBasedFilterCollection)GetValue(FiltersProperty); set => SetValue(FiltersProperty, value); }
		public DataTemplate IconTemplate { get => (DataTemplate)GetValue(IconTemplateProperty); set => SetValue(IconTemplateProperty, value); }
	}

	public class SimpleCategoryBasedFilterCollection<DataTy, IconTy> : NotifyPropertyChangedImpl, ICategoryBasedFilterCollection
	{
		class FilterImpl : NotifyPropertyChangedImpl, ICategoryBasedFilter
		{
			private SimpleCategoryBasedFilterCollection<DataTy, IconTy> _Collection;
			public string Name { get; }
			/// <summary>
			/// Starts as true, so a new filter counts as enabled.
			/// </summary>
			private bool? _IsEnabled = true;
			private IconTy _Icon;

			public bool? IsEnabled
			{
				get => _IsEnabled;
				// GetValueOrDefault turns null into false, so IsEnabled never reads null after a
				// set.
				set => SetEnabled(value.GetValueOrDefault(), true);
			}

			public object Icon => _Icon;
			/// <summary>
			/// May be null; MatchesFilters treats a null predicate as accepting every item.
			/// </summary>
			public readonly System.Predicate<DataTy> Predicate;
			public int Indent { get; }

			public FilterImpl(SimpleCategoryBasedFilterCollection<DataTy, IconTy> simpleCategoryBasedFilterCollection, string text, IconTy icon, System.Predicate<DataTy> predicate)
			{
				_Collection = simpleCategoryBasedFilterCollection;
				Name = text;
				_Icon = icon;
				Predicate = predicate;
			}

			public void SetEnabled(bool value, bool isExplicit = false)
			{
				_IsEnabled = value;
				OnPropertyChanged(nameof(IsEnabled));
				// Tells the owning collection about the change, so FiltersChanged fires and
				// Summary is recomputed.
				_Collection.RaiseUpdatedEvent();
			}
		}

		private List<FilterImpl> _Filters = new List<FilterImpl>();
		private string _Summary;
		private readonly string _TypeText;

		public ICategoryBasedFilter[] Filters
		{
			get
			{
				// Returns a new array on each read, so callers cannot change the internal list
				// through it.
				return _Filters.ToArray();
			}
		}
		public event System.EventHandler FiltersChanged;

		public SimpleCategoryBasedFilterCollection(string typeText = "types")
		{
			_TypeText = typeText;
		}

		private void RaiseUpdatedEvent()
		{
			FiltersChanged?.Invoke(this, EventArgs.Empty);
			// The count keeps every filter whose IsEnabled is not false, so null counts as
			// enabled; an empty list gives "0/0 types".
			Summary = $"{Filters.Where(f => f.IsEnabled != false).Count()}/{_Filters.Count} {_TypeText}";
		}

		public string Summary { get => _Summary; private set { _Summary = value; OnPropertyChanged(nameof(Summary)); } }



		public virtual ICategoryBasedFilterCommand[] GlobalCommands => null;
		public void ResetFilters()
		{
			_Filters.Clear();
			OnPropertyChanged(nameof(Filters));
			RaiseUpdatedEvent();
		}

		public void AddFilter(string text, IconTy icon, System.Predicate<DataTy> predicate)
		{
			_Filters.Add(new FilterImpl(this, text, icon, predicate));
			OnPropertyChanged(nameof(Filters));
			RaiseUpdatedEvent();
		}

		public void AddFilter<TokenTy>(string text, IconTy icon, TokenTy token, System.Func<DataTy, TokenTy, bool> predicate)
		{
			// The lambda captures token, which turns the two-argument test into a one-argument
			// predicate fixed at add time.
			_Filters.Add(new FilterImpl(this, text, icon, x => predicate(x, token)));
			OnPropertyChanged(nameof(Filters));
			RaiseUpdatedEvent();
		}

		public bool MatchesFilters(DataTy item)
		{
			foreach (var f in _Filters)
				if (f.IsEnabled != false && (f.Predicate?.Invoke(item) ?? true))
					return true;
			return false;
		}
	}
}

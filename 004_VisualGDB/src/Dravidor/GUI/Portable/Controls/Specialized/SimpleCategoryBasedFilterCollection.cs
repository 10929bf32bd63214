/*
 * Holds a list of named, icon-tagged predicates that work as toggleable categories, and tests
 * items against them. Adding filters, clearing them, or changing a filter's enabled state raises
 * FiltersChanged and recomputes Summary. An item matches when at least one enabled filter accepts
 * it. A filter whose predicate is null accepts everything, and an empty list matches nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Dravidor.GUI.WPF.Controls.Specialized;

namespace Dravidor.GUI.Portable.Controls.Specialized
{
	public class SimpleCategoryBasedFilterCollection<DataTy, IconTy> : ObservableBase, ICategoryBasedFilterCollection
	{
		public event EventHandler FiltersChanged;

		readonly string _TypeText;
		string _Summary;
		List<FilterImpl> _Filters = new List<FilterImpl>();

		public SimpleCategoryBasedFilterCollection(string typeText = "types")
		{
			_TypeText = typeText;
		}

		private void RaiseUpdatedEvent()
		{
			FiltersChanged?.Invoke(this, EventArgs.Empty);
			// Summary is enabled count over total count, then the type text; for example, three
			// filters with one disabled give "2/3 types". A null IsEnabled counts as enabled.
			// FiltersChanged fires before this assignment, so its handlers still see the previous
			// summary.
			Summary = $"{this.Filters.Where(f => f.IsEnabled != false).Count()}/{_Filters.Count} {_TypeText}";
		}


		/// <summary>
		/// A new array is built on every read.
		/// </summary>
		public ICategoryBasedFilter[] Filters => _Filters.ToArray();
		public string Summary
		{
			get => _Summary;
			private set
			{
				_Summary = value;
				OnPropertyChanged(nameof(Summary));
			}
		}
		public virtual ICategoryBasedFilterCommand[] GlobalCommands => null;
		public void ResetFilters()
		{
			_Filters.Clear();
			OnPropertyChanged(nameof(Filters));
			RaiseUpdatedEvent();
		}

		public void AddFilter(string text, IconTy icon, Predicate<DataTy> predicate)
		{
			_Filters.Add(new FilterImpl(this, text, icon, predicate));
			OnPropertyChanged(nameof(Filters));
			RaiseUpdatedEvent();
		}


		/// <summary>
		/// The token is captured in the closure, so one shared two-argument predicate can serve
		/// many filters.
		/// </summary>
		public void AddFilter<TokenTy>(string text, IconTy icon, TokenTy token, Func<DataTy, TokenTy, bool> predicate)
		{
			_Filters.Add(new FilterImpl(this, text, icon, x => predicate(x, token)));
			OnPropertyChanged(nameof(Filters));
			RaiseUpdatedEvent();
		}

		public bool MatchesFilters(DataTy item)
		{
			foreach (var filter in _Filters)
				if (filter.IsEnabled != false && (filter.Predicate?.Invoke(item) ?? true))
					return true;
			return false;

		}

		class FilterImpl : ObservableBase, ICategoryBasedFilter
		{
			SimpleCategoryBasedFilterCollection<DataTy, IconTy> _Collection;
			IconTy _Icon;
			public readonly Predicate<DataTy> Predicate;
			/// <summary>
			/// Every filter starts enabled.
			/// </summary>
			bool? _IsEnabled = true;

			public FilterImpl(SimpleCategoryBasedFilterCollection<DataTy, IconTy> simpleCategoryBasedFilterCollection, string text, IconTy icon, Predicate<DataTy> predicate)
			{
				_Collection = simpleCategoryBasedFilterCollection;
				Name = text;
				_Icon = icon;
				Predicate = predicate;
			}

			public string Name { get; }
			public bool? IsEnabled
			{
				get => _IsEnabled;
				// Null and false both become false; only true enables the filter.
				set => SetEnabled(value == true, true);
			}

			public object Icon => _Icon;

			public int Indent { get; }
			/// <summary>
			/// This raises change notifications and refreshes the collection's summary even when
			/// the value is unchanged.
			/// </summary>
			public void SetEnabled(bool value, bool isExplicit = false)
			{
				_IsEnabled = value;
				OnPropertyChanged(nameof(IsEnabled));
				_Collection.RaiseUpdatedEvent();
			}
		}
	}
}

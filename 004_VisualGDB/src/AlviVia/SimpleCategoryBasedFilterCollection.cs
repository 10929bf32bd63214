/*
 * Keeps an ordered list of named, icon-tagged predicates that can each be switched on or off, and
 * tests items against them. Adding, clearing or toggling a filter calls RaiseUpdatedEvent, which
 * fires FiltersChanged and rebuilds Summary. Each FilterImpl holds its owning collection so that
 * toggling it updates the collection. An item matches when any enabled filter accepts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB;
using System.Windows.Input;
using GalleRio;
using System.Windows;

namespace AlviVia
{
	public class SimpleCategoryBasedFilterCollection<DataTy, IconTy> : NotifyPropertyChangedImpl, ICategoryBasedFilterCollection
	{
		private readonly string _TypeText;
		private string _Summary;
		/// <summary>
		/// typeText is used only as the trailing word of Summary, which stays null until the first
		/// change.
		/// </summary>
		public SimpleCategoryBasedFilterCollection(string typeText = "types")
		{
			_TypeText = typeText;
		}

		private void RaiseUpdatedEvent()
		{
			if (FiltersChanged != null)
				FiltersChanged(this, EventArgs.Empty);
			// Counts filters whose IsEnabled is not false; for example, three filters with one
			// switched off and typeText "types" give "2/3 types".
			Summary = string.Format("{0}/{1} {2}", _Filters.Where(f => f.IsEnabled != false).Count(), _Filters.Count, _TypeText);
		}
		
		/// <summary>
		/// Builds a new array on each read, so callers get a snapshot that later additions do not
		/// alter.
		/// </summary>
		public ICategoryBasedFilter[] Filters { get { var r = _Filters.ToArray(); return r; } }
		public string Summary
		{
			get { return _Summary; }
			private set { _Summary = value; OnPropertyChanged("Summary"); }
		}
		public virtual ICommand[] GlobalCommands { get { return null; } }

		public void ResetFilters()
		{
			_Filters.Clear();
			OnPropertyChanged("Filters");
			RaiseUpdatedEvent();
		}
		public void AddFilter(string text, IconTy icon, Predicate<DataTy> predicate)
		{
			_Filters.Add(new FilterImpl(this, text, icon, predicate));
			OnPropertyChanged("Filters");
			RaiseUpdatedEvent();
		}
		/// <summary>
		/// Captures the token in a closure, so one comparison function can serve several filters,
		/// each with its own token.
		/// </summary>
		public void AddFilter<TokenTy>(string text, IconTy icon, TokenTy token, Func<DataTy, TokenTy, bool> predicate)
		{
			_Filters.Add(new FilterImpl(this, text, icon, x => predicate(x, token)));
			OnPropertyChanged("Filters");
			RaiseUpdatedEvent();
		}

		/// <summary>
		/// Returns true as soon as one enabled filter accepts the item, and an enabled filter with
		/// a null predicate accepts everything. With no filters, or with all of them disabled,
		/// nothing matches.
		/// </summary>
		public bool MatchesFilters(DataTy item)
		{
			foreach (FilterImpl f in _Filters)
				if (f.IsEnabled != false)
				{
					var p = f.Predicate;
					if (p == null || p(item))
						return true;
				}
			return false;
		}
		public event EventHandler FiltersChanged;
		private List<FilterImpl> _Filters = new List<FilterImpl>();
		
		private class FilterImpl : NotifyPropertyChangedImpl, ICategoryBasedFilter
		{
			private SimpleCategoryBasedFilterCollection<DataTy, IconTy> _Collection;
			private bool? _IsEnabled = true;
			private IconTy _Icon;
			public readonly Predicate<DataTy> Predicate;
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
				get { return _IsEnabled; }
				// Assigning null is treated as false, so the stored value is never null after a
				// set.
				set { SetEnabled(value.GetValueOrDefault(), true); }
			}
			public object Icon { get { return _Icon; } }
			public int Indent { get; }
			/// <summary>
			/// Raises IsEnabled even when the value is unchanged, and each call refreshes the
			/// collection's Summary and fires FiltersChanged.
			/// </summary>
			public void SetEnabled(bool value, bool isExplicit = false)
			{
				_IsEnabled = value;
				OnPropertyChanged("IsEnabled");
				_Collection.RaiseUpdatedEvent();
			}
		}
	}
}

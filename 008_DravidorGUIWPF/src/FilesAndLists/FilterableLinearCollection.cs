/*
 * Keeps an unfiltered item array and publishes the subset that passes the filters as
 * FilteredItems, typed as the public element type. Any input change calls Refilter: new items, a
 * sort, a new ExtraFilter, or new filter text through ApplyFilter. Refilter reads the ParsedFilter
 * the base class has just stored. An item is shown only if ExtraFilter does not reject it and,
 * when filter text is set, the predicate accepts it with the parsed filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using Dravidor.GUI.WPF.SmartTextEditors;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    public class FilterableLinearCollection<Ty, PublicTy> : AdvancedFilterControllerBase, IFilterableLinearCollection<PublicTy>
        where Ty : PublicTy
    {
        Ty[] _UnfilteredItems;
        PublicTy[] _FilteredItems;
        Func<Ty, IAdvancedFilter, bool> _Predicate;
        Predicate<Ty> _ExtraFilter;

        public FilterableLinearCollection(Func<Ty, IAdvancedFilter, bool> predicate, IFilterSuggestionManager suggestions = null) : base(suggestions)
        {
            _Predicate = predicate ?? throw new ArgumentNullException(nameof(predicate));
        }

        public void SetUnfilteredItems(IEnumerable<Ty> items)
        {
            _UnfilteredItems = items.EnsureNotNull().ToArray();
            Refilter();
        }

        public void Sort(Comparison<Ty> comparison)
        {
            // Sorts a copy and swaps it in; with no items set yet, the array stays null and
            // FilteredItems becomes null.
            var dataSorted = _UnfilteredItems?.ToList();
            dataSorted?.Sort(comparison);
            _UnfilteredItems = dataSorted?.ToArray();
            Refilter();
        }

        public void Refilter()
        {
            DoApplyFilter(ParsedFilter);
        }

        public Predicate<Ty> ExtraFilter { get => _ExtraFilter; set { _ExtraFilter = value; Refilter(); } }
        protected override void ApplyFilter()
        {
            base.ApplyFilter();
            Refilter();
        }
        public PublicTy[] FilteredItems { get => _FilteredItems; private set { _FilteredItems = value; OnPropertyChanged(nameof(FilteredItems)); } }

        private void DoApplyFilter(IAdvancedFilter parsedFilter)
        {
            if (parsedFilter == null && _ExtraFilter == null)
            {
                // Without either filter every item is published. OfType converts to PublicTy,
                // which the constraint allows, and also drops null items.
                FilteredItems = _UnfilteredItems?.OfType<PublicTy>().ToArray();
                return;
            }

            FilteredItems = _UnfilteredItems?.ArrayWhere(f => ShouldShowItem(f, parsedFilter)).OfType<PublicTy>().ToArray();
        }

        private bool ShouldShowItem(Ty item, IAdvancedFilter parsedFilter)
        {
            // Comparing with false lets a null delegate count as no objection.
            if(_ExtraFilter?.Invoke(item) == false)
            {
                return false;
            }
            if(parsedFilter != null)
            {
                if(_Predicate?.Invoke(item, parsedFilter) == false)
                {
                    return false;
                }
            }
            return true;
        }
    }
}

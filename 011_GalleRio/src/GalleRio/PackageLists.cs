/*
 * Models the package manager list. PackageFilterCategory and PackageFilterSubcategory describe
 * selectable filter groups, raising an event when the selection changes. PackageItemCollection
 * keeps the full item list, recomputes FilteredItems whenever Filter is set or items are added,
 * and derives State from the loading flag and item count, raising PropertyChanged so bound views
 * refresh. KeyValue holds extra package details and tells whether a value is a web link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

using System.ComponentModel;
using System.Collections.ObjectModel;

namespace GalleRio
{
    public class PackageFilterCategory
    {
        public string Name { get; set; }
        public PackageSourceType Type { get; set; }

        public ObservableCollection<PackageFilterSubcategory> Subcategories { get; set; } = new ObservableCollection<PackageFilterSubcategory>();
        PackageFilterSubcategory _SelectedItem;
        public PackageFilterSubcategory SelectedItem
        {
            get
            { return _SelectedItem; }
            set
            {
                _SelectedItem = value;
                // The event fires on every set, including when the same item is assigned again.
                SelectedItemChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler SelectedItemChanged;
    }
    public class PackageFilterSubcategory
    {
        public string Name { get; set; }

        public PackageItemType Type { get; set; }
        public KnownExternalToolVendor ToolVendor { get; set; }
    }
    public class PackageFilterCategoryCollection : ObservableCollection<PackageFilterCategory>
    {
    }

    public class SideBySideInstallationContext : INotifyPropertyChanged
    {
        public string Directory { get; set; }
        bool _Enabled;
        public bool Enabled
        {
            get
            {
                return _Enabled;
            }
            set
            {
                _Enabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Enabled"));
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class KeyValue
    {
        public string Key { get; }
        public string Value { get; }

        public static bool IsValidURL(string url)
        {
            if (url == null)
                return false;
            return url.StartsWith("http://") || url.StartsWith("https://");
        }

        public KeyValue(string key, string value)
        {
            Key = key;
            // A null value is stored as "", so ToString gives "key=" and IsURL is false.
            Value = value ?? "";
        }

        public override string ToString()
        {
            return Key + "=" + Value;
        }

        public bool IsURL => IsValidURL(Value);
    }

    public class PackageItemCollection : INotifyPropertyChanged
    {
        List<IPackageItem> _Items = new List<IPackageItem>();
        /// <summary>
        /// The loading text starts as "Loading..." until a caller replaces it.
        /// </summary>
        string _Filter, _LoadingText = "Loading...";
        
        public IEnumerable<IPackageItem> AllItems => _Items;

        public string Filter
        {
            get { return _Filter; }
            set
            {
                // Filter notification is raised first, then UpdateFilter replaces FilteredItems,
                // which raises its own notification.
                _Filter = value;
                OnPropertyChanged("Filter");
                UpdateFilter();
            }
        }

        void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        IPackageItem[] _FilteredItems;
        public IPackageItem[] FilteredItems
        {
            get { return _FilteredItems; }
            set
            {
                _FilteredItems = value;
                OnPropertyChanged("FilteredItems");
            }
        }

        /// <summary>
        /// State is computed on each read; setters that can change it announce "State" explicitly,
        /// since it has no backing field.
        /// </summary>
        public PackageListState State
        {
            get
            {
                if (_LoadInProgress)
                    return PackageListState.Loading;
                return _Items.Count == 0 ? PackageListState.Empty : PackageListState.Normal;
            }
        }
        /// <summary>
        /// After clearing, State reports Empty unless a load is in progress.
        /// </summary>
        public void Clear()
        {
            _Items.Clear();
            OnPropertyChanged("State");
        }

        bool _LoadInProgress;
        public bool LoadInProgress
        {
            get { return _LoadInProgress; }
            // Only "State" is announced, so views bind to State rather than to this flag.
            set
            {
                _LoadInProgress = value;
                OnPropertyChanged("State");
            }
        }

        public string LoadingText
        {
            get { return _LoadingText; }
            set
            {
                _LoadingText = value;
                OnPropertyChanged("LoadingText");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        IPackageItem _SelectedItem;
        public IPackageItem SelectedItem
        {
            get { return _SelectedItem; }
            set
            {
                _SelectedItem = value;
                OnPropertyChanged("SelectedItem");
            }
        }

        public void AddRange(IEnumerable<IPackageItem> newPackageList)
        {
            // New items are appended after existing ones, duplicates included, then the filter is
            // reapplied and State re-announced.
            _Items.AddRange(newPackageList);
            UpdateFilter();
            OnPropertyChanged("State");
        }

        bool MatchesFilter(IPackageItem item)
        {
            // An empty filter shows every item, and a null item is kept in the filtered list.
            if (string.IsNullOrEmpty(_Filter) || item == null)
                return true;
            // A package's own filter decides when it returns true or false; only a null answer
            // falls through to text matching.
            if (item is ICustomFilterablePackage customFilterable)
            {
                var customResult = customFilterable.MatchesFilter(_Filter);
                if (customResult.HasValue)
                    return customResult.Value;
            }
            // Matching is a case-insensitive substring search, e.g. filter "arm" matches a Title
            // of "ARM toolchain".
            if (item.Details.IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase) != -1
                || (item.Title ?? "").IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase) != -1
                || item.Version.IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase) != -1)
                return true;
            return false;
        }

        void UpdateFilter()
        {
            // A new array is built on each call, keeping the items' insertion order.
            FilteredItems = _Items.Where(MatchesFilter).ToArray();
        }

        /// <summary>
        /// Unlike State, this ignores whether a load is in progress.
        /// </summary>
        public bool IsEmpty => _Items.Count == 0;
    }

}

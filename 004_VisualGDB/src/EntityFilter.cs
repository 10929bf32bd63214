/*
 * Wraps each TemplateInfo in a checkable item and exposes the checked set in two forms: a display
 * summary of names, and a semicolon-joined string of descriptions that can be read and written
 * back. Items changed one at a time through IsChecked tell the filter to raise a summary change.
 * Bulk updates (the setter and ToggleAll) pass false, then raise the summary change once
 * themselves.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class EntityFilter : ObservableBase
{
	public EntityFilter(TemplateInfo[] spTypes)
	{
		EntityTypeWrappers = spTypes.Select(CreateTypeWrapper).ToList();
	}

	List<EntityFilter.EntityTypeItem> _entityTypeWrappers;
    public string SupportedEntityTypeSummary
	{
		get
		{
			var checkedEntities = EntityTypeWrappers.Where(t => t.IsChecked).Select(t => t.Name);
			// With nothing checked, the summary reads "(all)" rather than an empty string.
			if (!checkedEntities.Any())
				return "(all)";
			return string.Join(", ", checkedEntities.ToArray());
		}
	}
	public string SelectedEntityTypes
	{
		get
		{
            // Joins Description rather than Name, because the setter matches on Description; items
            // "A" and "B" checked give "A;B".
            var checkedEntities = EntityTypeWrappers.Where(t => t.IsChecked).Select(t => t.Description);
			return string.Join(";", checkedEntities.ToArray());
		}
		set
		{
            // A null value yields an empty set, so every item ends up unchecked.
            var ids = (value?.Split(';').ToHashSet(null)) ?? new HashSet<string>();
            foreach (var w in EntityTypeWrappers)
                w.SetChecked(ids.Contains(w.Description), false);
            OnPropertyChanged(nameof(SupportedEntityTypeSummary));
		}
	}
	public void RaiseSummaryChanged()
	{
		OnPropertyChanged(nameof(SupportedEntityTypeSummary));
	}

	public void ToggleAll()
	{
		if (!EntityTypeWrappers.Any())
			return;
		// The first item decides the direction: if it is checked, every item is unchecked,
		// otherwise every item is checked, so a mixed selection becomes uniform.
		var isChecked = EntityTypeWrappers.First().IsChecked;
		foreach (var w in EntityTypeWrappers)
			w.SetChecked(!isChecked, false);
		OnPropertyChanged(nameof(SupportedEntityTypeSummary));
	}

	public List<EntityFilter.EntityTypeItem> EntityTypeWrappers
	{
		get => _entityTypeWrappers;
		set => _entityTypeWrappers = value;
	}

	EntityFilter.EntityTypeItem CreateTypeWrapper(TemplateInfo t)
	{
		return new EntityFilter.EntityTypeItem(t, this);
	}

	public class EntityTypeItem : ObservableBase
	{
		readonly EntityFilter _parent;
		readonly TemplateInfo _spTypeInfo;
		bool _isChecked;
        public EntityTypeItem(TemplateInfo kk, EntityFilter owner)
		{
			_spTypeInfo = kk;
			_parent = owner;
		}
		public string Name => _spTypeInfo.Name;
		public string Description => _spTypeInfo.Description;
		public object Icon => _spTypeInfo.Icon;
		public bool IsChecked
		{
			get => _isChecked;
			set => SetChecked(value, true);
		}

		public void SetChecked(bool value, bool notifyParent)
		{
			// Returns before raising anything when the state is unchanged, so repeated sets cause
			// no notifications.
			if (_isChecked == value)
				return;
			_isChecked = value;
			// Only the parent's summary depends on this flag; the item's own IsChecked change is
			// always raised when the value changes.
			if (notifyParent)
				_parent.RaiseSummaryChanged();
			OnPropertyChanged(nameof(IsChecked));
		}

		public EntityFilter Owner => _parent;
	}
}

/*
 * Holds filter text for a filter control. Each TextFilter assignment calls the derived ApplyFilter
 * before raising the change notification, so listeners see results already updated.
 * SimpleFilterController just forwards the new text to FilterChanged subscribers.
 */
using System;
using MeldeTia.Tools;
using Dravidor.GUI.WPF.SmartTextEditors;
using Dravidor.GUI.WPF.Basics;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    public abstract class SimpleFilterControllerBase : NotifyPropertyChangedImpl, IFilterController
    {
        protected abstract void ApplyFilter();

        string _TextFilter;
        public string TextFilter
        {
            get => _TextFilter;
            // Runs ApplyFilter on every set, even if the value is unchanged.
            set { _TextFilter = value; ApplyFilter(); OnPropertyChanged(nameof(TextFilter)); }
        }

        public IFilterSuggestionManager Suggestions { get; }
        public virtual void OnEnterPressed() { }

        protected SimpleFilterControllerBase(IFilterSuggestionManager suggestions)
        {
            Suggestions = suggestions;
        }
    }

    public class SimpleFilterController : SimpleFilterControllerBase
    {
        public SimpleFilterController(Action<string> handler = null) : base(null) { if (handler != null) FilterChanged += handler; }
        public event Action<string> FilterChanged;
        protected override void ApplyFilter() { FilterChanged?.Invoke(TextFilter); }
    }
}

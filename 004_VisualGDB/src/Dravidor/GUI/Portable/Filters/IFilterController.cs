/*
 * Holds filter text with change notification, reacts to Enter, and exposes suggestions.
 */
using System.ComponentModel;

namespace Dravidor.GUI.Portable.Filters
{
    public interface IFilterController : INotifyPropertyChanged
    {
        string TextFilter { get; set; }
        void OnEnterPressed();

        IFilterSuggestionManager Suggestions { get; }        
    }
}

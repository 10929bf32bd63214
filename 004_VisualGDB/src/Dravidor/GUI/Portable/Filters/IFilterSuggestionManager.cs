using System.ComponentModel;

namespace Dravidor.GUI.Portable.Filters
{
	/// <summary>
	/// Derives from INotifyPropertyChanged, so a filter box can follow changes to the suggestions.
	/// </summary>
	public interface IFilterSuggestionManager : INotifyPropertyChanged
	{
		/// <summary>
		/// The time in 1/10 s after which an unchanged filter is added to the suggestions; -1
		/// turns this off.
		/// </summary>
		int AutoAddTimeout { get; }

		string[] SuggestedFilters { get; }

		void AddSuggestion(string value, SuggestionAddReason reason);
		void RemoveSuggestion(string value);
	}
}

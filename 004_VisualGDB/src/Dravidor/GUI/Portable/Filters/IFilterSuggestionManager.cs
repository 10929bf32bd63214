namespace Dravidor.GUI.Portable.Filters
{
	public interface IFilterSuggestionManager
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

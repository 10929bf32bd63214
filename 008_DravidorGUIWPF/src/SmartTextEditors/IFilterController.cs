using System.ComponentModel;

namespace Dravidor.GUI.WPF.SmartTextEditors
{
	public enum SuggestionAddReason
	{
		/// <summary>
		/// The filter has remained unchanged for a specified amount of time
		/// </summary>
		TimeThreshold,

		/// <summary>
		/// The user pressed ENTER
		/// </summary>
		ReturnPressed,
	}

	[System.Reflection.Obfuscation(Exclude = true)]
	public interface IFilterSuggestionManager
	{
		/// <summary>
		/// Specifies the amount if time in 1/10s, after which the filter will be automatically added to the suggestion list (-1 = disabled)
		/// </summary>
		int AutoAddTimeout { get; }

		string[] SuggestedFilters { get; }

		/// <summary>
		/// The reason tells whether the entry came from an idle timeout or from ENTER.
		/// </summary>
		void AddSuggestion(string value, SuggestionAddReason reason);
		void RemoveSuggestion(string value);
	}

	[System.Reflection.Obfuscation(Exclude = true)]
	public interface IFilterController : INotifyPropertyChanged
	{
		/// <summary>
		/// Changing the text raises PropertyChanged so that bound views can refilter.
		/// </summary>
		string TextFilter { get; set; }
		void OnEnterPressed();
		IFilterSuggestionManager Suggestions { get; }
	}
}

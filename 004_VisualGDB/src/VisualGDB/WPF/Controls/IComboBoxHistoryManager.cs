namespace VisualGDB.WPF.Controls
{
	/// <summary>
	/// Stores the entries that a ComboBoxWithHistory offers, most recent first. The control finds
	/// its manager as a resource (ComboBoxWithHistory.DefaultHistoryManagerKey by default).
	/// </summary>
	public interface IComboBoxHistoryManager
	{
		string[] GetSuggestions();
		void SetSuggestions(string[] suggestions);
	}
}

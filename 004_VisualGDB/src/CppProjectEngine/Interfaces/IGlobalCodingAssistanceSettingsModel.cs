/*
 * Editable, change-notifying coding assistance options, with an explicit Save call.
 */
using System.ComponentModel;

namespace CppProjectEngine.Interfaces
{
	public interface IGlobalCodingAssistanceSettingsModel : INotifyPropertyChanged
	{
		bool AutoCompleteBrackets { get; set; }
		bool AggressiveCompletion { get; set; }

		/// <summary>
		/// These scopes and the completion GUI modes are typed as object, so callers need to know
		/// the concrete types behind them.
		/// </summary>
		object GoToDefinitionScope { get; set; }
		object FindReferencesScope { get; set; }

		object[] CompletionGUIModes { get; }
		object CompletionGUIMode { get; set; }

		bool EnableCodeJumps { get; set; }
		bool EnableClangFormat { get; set; }

		bool ShowAtStartup { get; set; }

		void Save();
	}
}

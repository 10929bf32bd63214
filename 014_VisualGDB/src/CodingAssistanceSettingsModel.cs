/*
 * Exposes the language service's global coding-assistance settings as bindable properties. Each
 * getter reads the factory's current Settings object, and each setter writes to it and then raises
 * PropertyChanged with the property's name. The changes are persisted only when Save is called,
 * and Save writes only the settings object; ShowAtStartup is stored on the factory itself. The
 * scope and GUI-mode properties are typed as object, and their setters check the runtime enum type
 * before storing the value.
 */
using System.ComponentModel;
using CppLanguageService;
using CppProjectEngine.Interfaces;
using CppProjectEngine.Settings;

class CodingAssistanceSettingsModel : SettingsModelBase, IGlobalCodingAssistanceSettingsModel, INotifyPropertyChanged
{
	private CppLanguageServiceObject _Factory;
	private object _Tag;

	/// <summary>
	/// The factory's Settings object is looked up again on every access, so a replaced object is
	/// picked up without rebuilding this model.
	/// </summary>
	private CppLanguageServiceSettings _Settings { get { return _Factory.Settings; } }

	public CodingAssistanceSettingsModel(CppLanguageServiceObject factory)
	{
		_Factory = factory;
	}


	public bool AutoCompleteBrackets { get { return _Settings.TypingAssist.InsertMatchingBrackets; } set { _Settings.TypingAssist.InsertMatchingBrackets = value; OnPropertyChanged("AutoCompleteBrackets"); } }
	public bool AggressiveCompletion { get { return _Settings.CodeCompletion.SuggestNamesWhileTyping; } set { _Settings.CodeCompletion.SuggestNamesWhileTyping = value; OnPropertyChanged("AggressiveCompletion"); } }


	public object GoToDefinitionScope
	{
		get { return _Settings.Indexing.Search.FindDefinitionScope; }
		set
		{
			// A value of any other type, including null, leaves the stored scope unchanged, but
			// PropertyChanged is still raised.
			if (value is CppLanguageServiceSettings.ProjectSearchMode pm)
				_Settings.Indexing.Search.FindDefinitionScope = pm;
			OnPropertyChanged("GoToDefinitionScope");
		}
	}


	public object FindReferencesScope
	{
		get { return _Settings.Indexing.Search.FindReferencesScope; }
		set
		{
			if (value is CppLanguageServiceSettings.ProjectSearchMode pm)
				_Settings.Indexing.Search.FindReferencesScope = pm;
			OnPropertyChanged("FindReferencesScope");
		}
	}

	public object[] CompletionGUIModes
	{
		get
		{
			// Visual Studio version 16 or later offers three suggestion-list styles, including
			// Modern. Earlier versions offer only Compact and Classic; for example, VSVersion 15
			// yields two entries.
			if (_Factory.VSVersion >= 16)
				return new object[]
				{
					CppLanguageServiceSettings.SuggestionListGUIType.Compact,
					CppLanguageServiceSettings.SuggestionListGUIType.Classic,
					CppLanguageServiceSettings.SuggestionListGUIType.Modern,
				};
			return new object[] { CppLanguageServiceSettings.SuggestionListGUIType.Compact, CppLanguageServiceSettings.SuggestionListGUIType.Classic };
		}
	}


	public object CompletionGUIMode
	{
		get { return _Settings.CodeCompletion.SuggestionListGUI; }
		set
		{
			// As with the scope setters, a value that is not a SuggestionListGUIType is ignored,
			// but the notification still fires.
			if (value is CppLanguageServiceSettings.SuggestionListGUIType t)
				_Settings.CodeCompletion.SuggestionListGUI = t;
			OnPropertyChanged("CompletionGUIMode");
		}
	}

	public bool ShowAtStartup { get { return _Factory.ShowWelcomeMessage; } set { _Factory.ShowWelcomeMessage = value; OnPropertyChanged("ShowAtStartup"); } }
	/// <summary>
	/// The setting is stored inverted: enabling code jumps sets SuspendAnnotations to false.
	/// </summary>
	public bool EnableCodeJumps { get { return !_Settings.CodeJumps.SuspendAnnotations; } set { _Settings.CodeJumps.SuspendAnnotations = !value; OnPropertyChanged("EnableCodeJumps"); } }
	/// <summary>
	/// The getter is true only when the Clang engine is selected. Setting false always selects the
	/// VisualStudio engine, whatever other engine was selected before.
	/// </summary>
	public bool EnableClangFormat { get { return _Settings.FormattingEngine.DefaultFormattingEngine == CppCodeFormattingEngine.Clang; } set { _Settings.FormattingEngine.DefaultFormattingEngine = value ? CppCodeFormattingEngine.Clang : CppCodeFormattingEngine.VisualStudio; OnPropertyChanged("EnableClangFormat"); } }
	public void Save()
	{
		_Settings.Save();
	}
}

/*
 * Exposes the language service's global IntelliSense options as bindable properties. Each getter
 * reads m_Owner.Settings, and each setter writes there and raises a change notification under the
 * property's own name. The scope and GUI-mode properties are typed object, so values of another
 * enum type are ignored. Save writes the settings out, and no setter calls it.
 */
using CppLanguageService;
using GalleRio.CppEngine;
using VisualGDB.WPF.IntelliSense;
using CppCodeFormattingEngine = CppProjectEngine.Settings.CppCodeFormattingEngine;
using CppProjectEngine.Settings;

class IntelliSenseSettingsModel : VisualGDB.NotifyPropertyChangedImpl, IGlobalIntelliSenseSettingsModel
{
	ClangIntelliSenseService m_Owner;
	/// <summary>
	/// Read through m_Owner on every access, so the model follows whatever settings object the
	/// service holds at that moment.
	/// </summary>
	CppLanguageServiceSettings Settings => m_Owner.Settings;

	public IntelliSenseSettingsModel(ClangIntelliSenseService settings)
	{
		m_Owner = settings;
	}

	public bool AutoCompleteBrackets
	{
		get
		{
			return Settings.TypingAssist.InsertMatchingBrackets;
		}
		set
		{
			Settings.TypingAssist.InsertMatchingBrackets = value;
			OnPropertyChanged("AutoCompleteBrackets");
		}
	}

	public bool AggressiveCompletion
	{
		get
		{
			return Settings.CodeCompletion.SuggestNamesWhileTyping;
		}
		set
		{
			Settings.CodeCompletion.SuggestNamesWhileTyping = value;
			OnPropertyChanged("AggressiveCompletion");
		}
	}

	public object GoToDefinitionScope
	{
		get { return Settings.Indexing.Search.FindDefinitionScope; }
		set
		{
			// A value of another type leaves the setting as it was, but the notification still
			// fires, so a bound view re-reads the stored scope.
			if (value is CppLanguageServiceSettings.ProjectSearchMode)
			{
				var v = (CppLanguageServiceSettings.ProjectSearchMode)value;
				Settings.Indexing.Search.FindDefinitionScope = v;
			}
			OnPropertyChanged("GoToDefinitionScope");
		}
	}

	public object FindReferencesScope
	{
		get { return Settings.Indexing.Search.FindReferencesScope; }
		set
		{
			if (value is CppLanguageServiceSettings.ProjectSearchMode)
			{
				var v = (CppLanguageServiceSettings.ProjectSearchMode)value;
				Settings.Indexing.Search.FindReferencesScope = v;
			}
			OnPropertyChanged("FindReferencesScope");
		}
	}

	public object[] CompletionGUIModes
	{
		get
		{
			// EnhancedModeless is offered only when DteMajorVersion is 16 or higher.
			if(m_Owner.DteMajorVersion >= 16)
				return new object[] {CppLanguageServiceSettings.SuggestionListGUIType.SimpleText, CppLanguageServiceSettings.SuggestionListGUIType.EnhancedDockable, CppLanguageServiceSettings.SuggestionListGUIType.EnhancedModeless};
			return new object[] { CppLanguageServiceSettings.SuggestionListGUIType.SimpleText, CppLanguageServiceSettings.SuggestionListGUIType.EnhancedDockable };
		}
	}
	
	public object CompletionGUIMode
	{
		get { return Settings.CodeCompletion.SuggestionListGUI; }
		set
		{
			if (value is CppLanguageServiceSettings.SuggestionListGUIType)
			{
				var v = (CppLanguageServiceSettings.SuggestionListGUIType)value;
				Settings.CodeCompletion.SuggestionListGUI = v;
			}
			OnPropertyChanged("CompletionGUIMode");
		}
	}

	public bool ShowAtStartup
	{
		get
		{
			return m_Owner.WelcomeMessageEnabled;
		}
		set
		{
			m_Owner.WelcomeMessageEnabled = value;
			OnPropertyChanged("ShowAtStartup");
		}
	}

	public bool EnableCodeJumps
	{
		get
		{
			// Inverted, because the setting stores suspension and the property stores enablement.
			return !Settings.CodeJumps.SuspendAnnotations;
		}
		set
		{
			Settings.CodeJumps.SuspendAnnotations = !value;
			OnPropertyChanged("EnableCodeJumps");
		}
	}

	public bool EnableClangFormat
	{
		get
		{
			// Any engine other than ClangOnly reads as false, and setting false selects
			// VisualStudioOnly rather than the engine set before.
			return Settings.FormattingEngine.DefaultFormattingEngine == CppCodeFormattingEngine.ClangOnly;
		}
		set
		{
			Settings.FormattingEngine.DefaultFormattingEngine = value ? CppCodeFormattingEngine.ClangOnly : CppCodeFormattingEngine.VisualStudioOnly;
			OnPropertyChanged("EnableClangFormat");
		}
	}

	public void Save()
	{
		Settings.Save();
	}
}

/*
 * Exposes the language service's global coding-assistance settings as bindable properties. Each
 * setter writes through to the service's settings object and raises a change notification for its
 * own property; nothing is persisted until Save is called. Enum-typed settings are surfaced as
 * object, so their setters ignore values of the wrong type but still notify.
 */
using CppLanguageService;
using CppProjectEngine.Interfaces;
using CppProjectEngine.Settings;
using System.ComponentModel;

class CodingAssistanceSettingsModel : ObservableBase, IGlobalCodingAssistanceSettingsModel, INotifyPropertyChanged
{
    private CppLanguageServiceObject _Service;
    /// <summary>
    /// Settings is fetched from the service on every access rather than cached in this model.
    /// </summary>
    private CppLanguageServiceSettings Settings => _Service.Settings;

    public CodingAssistanceSettingsModel(CppLanguageServiceObject service)
    {
        _Service = service;
    }

    public bool AutoCompleteBrackets { get => Settings.TypingAssist.InsertMatchingBrackets; set { Settings.TypingAssist.InsertMatchingBrackets = value; OnPropertyChanged(nameof(AutoCompleteBrackets)); } }

    public bool AggressiveCompletion { get => Settings.CodeCompletion.SuggestNamesWhileTyping; set { Settings.CodeCompletion.SuggestNamesWhileTyping = value; OnPropertyChanged(nameof(AggressiveCompletion)); } }

    public object GoToDefinitionScope
    {
        get => Settings.Indexing.Search.FindDefinitionScope;
        set
        {
            // A value that is not a ProjectSearchMode leaves the stored setting unchanged, yet the
            // notification still fires so a bound view re-reads the stored value.
            if(value is CppLanguageServiceSettings.ProjectSearchMode m)
                Settings.Indexing.Search.FindDefinitionScope = m;

            OnPropertyChanged(nameof(GoToDefinitionScope));
        }
    }

    public object FindReferencesScope
    {
        get => Settings.Indexing.Search.FindReferencesScope;
        set
        {
            if (value is CppLanguageServiceSettings.ProjectSearchMode m)
                Settings.Indexing.Search.FindReferencesScope = m;
            OnPropertyChanged(nameof(FindReferencesScope));
        }
    }

    public object[] CompletionGUIModes
    {
        get 
        {
            // The asynchronous list is offered only when VSVersion is 16 or higher; for example,
            // 15 yields just Regular and Advanced.
            if (_Service.VSVersion >= 16)
                return new object[] { CppLanguageServiceSettings.SuggestionListGUIType.Regular, CppLanguageServiceSettings.SuggestionListGUIType.Advanced, CppLanguageServiceSettings.SuggestionListGUIType.VS2019Async };
            return new object[] { CppLanguageServiceSettings.SuggestionListGUIType.Regular, CppLanguageServiceSettings.SuggestionListGUIType.Advanced };
        }
    }

    public object CompletionGUIMode
    {
        get => Settings.CodeCompletion.SuggestionListGUI;
        set
        {
            if (value is CppLanguageServiceSettings.SuggestionListGUIType m)
                Settings.CodeCompletion.SuggestionListGUI = m;

            OnPropertyChanged(nameof(CompletionGUIMode));
        }
    }

    public bool ShowAtStartup { get => _Service.ShowWelcomeMessage; set { _Service.ShowWelcomeMessage = value; OnPropertyChanged(nameof(ShowAtStartup)); } }
    public bool EnableCodeJumps
    {
        // The stored flag is inverted: code jumps read as enabled exactly when annotations are not
        // suspended.
        get => !Settings.CodeJumps.SuspendAnnotations;
        set {
            Settings.CodeJumps.SuspendAnnotations = !value; 
            OnPropertyChanged(nameof(EnableCodeJumps)); 
        }
    }
    public bool EnableClangFormat
    {
        // Any engine other than ClangFormat reads as false, and setting false always stores
        // DravidorFormat.
        get => Settings.FormattingEngine.DefaultFormattingEngine == CppCodeFormattingEngine.ClangFormat;
        set
        {
            Settings.FormattingEngine.DefaultFormattingEngine = value ? CppCodeFormattingEngine.ClangFormat : CppCodeFormattingEngine.DravidorFormat;
            OnPropertyChanged(nameof(EnableClangFormat));
        }
    }

    public void Save()
    {
        // Persists the whole settings object, including values changed through this model.
        Settings.Save();
    }
}

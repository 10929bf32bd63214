/*
 * Presents the language service's global IntelliSense options as bindable properties for a
 * settings view. Each property reads and writes straight through to service.Settings, or to the
 * service itself for ShowAtStartup, and then raises OnPropertyChanged from SettingsModelBase.
 * Changes to the settings object are written out only when Save is called.
 */
using CppLanguageService;
using CppProjectEngine.Interfaces;
using CppProjectEngine.Settings;
using MeldeTia;

class GlobalIntelliSenseSettingsModel : SettingsModelBase, IGlobalIntelliSenseSettingsModel {
    private CppLanguageServiceObject service;

    /// <summary>
    /// Read on each access, so a replaced Settings object on the service is picked up.
    /// </summary>
    private CppLanguageServiceSettings _Settings => service.Settings;
    

    public GlobalIntelliSenseSettingsModel(CppLanguageServiceObject service)
    {
        this.service = service;
    }

    public bool AutoCompleteBrackets
    {
        get
        {
            return _Settings.TypingAssist.InsertMatchingBrackets;
        }
        set
        {
            _Settings.TypingAssist.InsertMatchingBrackets = value;
            OnPropertyChanged("AutoCompleteBrackets");
        }
    }

    public bool AggressiveCompletion
    {
        get
        {
            return _Settings.CodeCompletion.SuggestNamesWhileTyping;
        }
        set
        {
            _Settings.CodeCompletion.SuggestNamesWhileTyping = value;
            OnPropertyChanged("AggressiveCompletion");
        }
    }

    /// <summary>
    /// Typed as object for the view. A value that is not a ProjectSearchMode is ignored, yet the
    /// change is still announced, so the view re-reads the stored mode.
    /// </summary>
    public object GoToDefinitionScope
    {
        get
        {
            return _Settings.Indexing.Search.FindDefinitionScope;
        }
        set
        {
            if (value is CppLanguageServiceSettings.ProjectSearchMode)
            {
                var mode = (CppLanguageServiceSettings.ProjectSearchMode)value;
                _Settings.Indexing.Search.FindDefinitionScope = mode;
            }
            OnPropertyChanged("GoToDefinitionScope");
        }
    }

    /// <summary>
    /// Same pattern as GoToDefinitionScope, applied to the find-references scope.
    /// </summary>
    public object FindReferencesScope
    {
        get
        {
            return _Settings.Indexing.Search.FindReferencesScope;
        }
        set
        {
            if (value is CppLanguageServiceSettings.ProjectSearchMode)
            {
                var mode = (CppLanguageServiceSettings.ProjectSearchMode)value;
                _Settings.Indexing.Search.FindReferencesScope = mode;
            }
            OnPropertyChanged("FindReferencesScope");
        }
    }

    /// <summary>
    /// A VSVersion of 16 or more offers four list modes; lower versions get only the first three,
    /// without the documentation-enabled one.
    /// </summary>
    public object[] CompletionGUIModes
    {
        get
        {
            return service.VSVersion >= 16 ? new object[] { CppLanguageServiceSettings.SuggestionListGUIType.VSDefault, CppLanguageServiceSettings.SuggestionListGUIType.VisualGDB,
                                                                                        CppLanguageServiceSettings.SuggestionListGUIType.VisualGDBOnly, CppLanguageServiceSettings.SuggestionListGUIType.VisualGDBAndDocumentation } :
            new object[] { CppLanguageServiceSettings.SuggestionListGUIType.VSDefault, CppLanguageServiceSettings.SuggestionListGUIType.VisualGDB, CppLanguageServiceSettings.SuggestionListGUIType.VisualGDBOnly };
        }
    }


    public object CompletionGUIMode
    {
        get
        {
            return _Settings.CodeCompletion.SuggestionListGUI;
        }
        set
        {
            // A non-SuggestionListGUIType value is ignored, but a change is still raised.
            if (value is CppLanguageServiceSettings.SuggestionListGUIType)
            {
                var mode = (CppLanguageServiceSettings.SuggestionListGUIType)value;
                _Settings.CodeCompletion.SuggestionListGUI = mode;
            }
            OnPropertyChanged("CompletionGUIMode");
        }
    }

    public bool ShowAtStartup
    {
        get
        {
            return service.ShowWelcomeMessage;
        }
        set
        {
            service.ShowWelcomeMessage = value;
            OnPropertyChanged("ShowAtStartup");
        }
    }

    public bool EnableCodeJumps
    {
        get
        {
            // Inverted mapping: code jumps are enabled exactly when annotations are not suspended.
            return !_Settings.CodeJumps.SuspendAnnotations;
        }
        set
        {
            _Settings.CodeJumps.SuspendAnnotations = !value;
            OnPropertyChanged("EnableCodeJumps");
        }
    }

    public bool EnableClangFormat
    {
        get
        {
            // Reads true only for ClangFormat; writing false selects Legacy, so any other engine
            // reads as false.
            return _Settings.FormattingEngine.DefaultFormattingEngine == CppCodeFormattingEngine.ClangFormat;
        }
        set
        {
            _Settings.FormattingEngine.DefaultFormattingEngine = value ? CppCodeFormattingEngine.ClangFormat : CppCodeFormattingEngine.Legacy;
            OnPropertyChanged("EnableClangFormat");
        }
    }

    public void Save()
    {
        _Settings.Save();
    }
}

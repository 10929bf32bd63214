using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CppProjectEngine.Interfaces;
using System.Reflection;
using Microsoft.Win32;

namespace CppProjectEngine.Settings
{
    /// <summary>
    /// Root of all code-assistance settings. Each public field is one settings group, and its
    /// initializer supplies the defaults. Values are written to the registry by Save and can be
    /// synchronized with IDE settings once a synchronizer is attached.
    /// </summary>
    [SettingsLoader(typeof(CppLanguageServiceSettingsLoader))]
    [Segment(null, 1)]
    public class CppLanguageServiceSettings : IReflectableSettings
    {
        /// <summary>
        /// Null until AttachToVsProperties is called. While it is null, SynchronizeWithVsSettings
        /// does nothing and ShouldSkipReflectingField returns false for every field.
        /// </summary>
        IRegistrySettingsSynchronizer _Synchronizer;

        /// <summary>
        /// Replaces any earlier synchronizer. Passing null detaches it and brings back the
        /// unsynchronized behaviour of the two methods below.
        /// </summary>
        public void AttachToVsProperties(IRegistrySettingsSynchronizer synchronizer)
        {
            _Synchronizer = synchronizer;
        }

        public void SynchronizeWithVsSettings()
        {
            if (_Synchronizer != null)
                _Synchronizer.SynchronizeWithVsSettings(this);
        }

        /// <summary>
        /// Returns true only when a synchronizer is attached and it reports this field as mapped.
        /// With no synchronizer, no field is skipped.
        /// </summary>
        public bool ShouldSkipReflectingField(FieldInfo fld)
        {
            return _Synchronizer != null && _Synchronizer.IsFieldMappedToVs(fld);
        }

        /// <summary>
        /// Opens or creates the key under HKEY_CURRENT_USER and writes the settings there. Every
        /// exception is swallowed, so the caller cannot tell a failed write from a successful one.
        /// </summary>
        public virtual void Save()
        {
            try
            {
                RegistryPersistence.SaveToRegistry(this, Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\VisualGDB\\Settings\\CppEngine"), typeof(CppEngine.Statements.StatementFormattingSettings).Assembly, null);
            }
            catch { }
        }

        /// <summary>
        /// A new instance is built on each call, so the defaults are exactly the field initializers
        /// of this class. Editing an initializer changes the default, and changes made to a
        /// returned object never affect later calls.
        /// </summary>
        public object GetDefaultSettings()
        {
            return new CppLanguageServiceSettings();
        }

        public enum CommentingStyle
        {
            StartOfLine,
            StartOfText
        }

        /// <summary>
        /// Members a group initializer leaves out start at their type defaults: false, 0, null, or
        /// the enum member whose value is 0. For example, PreprocessorMacroTipMode starts as
        /// MacroDefinition and AutoCompleteOnlyOnTAB starts as false.
        /// </summary>
        public CodeCompletionSettings CodeCompletion = new CodeCompletionSettings()
        {
            EnableDeclarationTips = true,
            ShowInheritedMembersBelow = true,
            MaxHintLineLength = -1,
            MaxPrecedingCommentLines = -1,
            MaxFollowingCommentLines = -1,
            MaxDeclarationLines = -1,
            EnableUnderscoreFiltering = true,
            SuggestionListGUI = SuggestionListGUIType.Advanced,
            InsertBracketsAfterFunctionCalls = true,
            InsertSpacesAfterFunctionCalls = false,
            ShowTypeMatchingIcons = true,
            AutoInsertTemplateBrackets = true,
            EnableCodeSnippets = true,
            ExtraSuggestedCPPKeywords = "static_cast;const_cast;reinterpret_cast;decltype;static_assert",
            RequireExtraTabForSnippets = false,
            ExcludedExtensionsForIncludeFileCompletion = "c;cpp;cxx;cc",
            TooltipLineLimit = 20,
            ParseStructuredCommentsInTooltips = true,
            ShowFunctionDeclarationInTooltips = true,
            SuggestNamesWhileTyping = true,
            SuggestionTooltipDelay = 250,
            TreatCFunctionsAsMethods = true,
            MaximumSuggestionPopupHeight = 200,
            Preferences = new CodeCompletionPreferences
            {
                FilterByName = true,
                PrioritizeNonInherited = true,
                PrioritizeTypeMatch = true,
                HideInaccessibleEntries = true
            }
        };

        public TypingAssistSettings TypingAssist = new TypingAssistSettings()
        {
            InsertMatchingBrackets = true,
            InsertBracesAroundSelection = true,
            TrackClipboardHistory = true,
            ClipboardHistorySize = 100,
            MaxClipboardHistoryLines = 10,
            CommentingStyle = CommentingStyle.StartOfLine,
            MoveSemicolonOutsideBrackets = true,
            InsertBracesAroundIndentedStatements = true,
            TabOutOfBrackets = true
        };

        public BracketHighlightSettings BracketHighlight = new BracketHighlightSettings()
        {
            HighlightLoops = true,
            HighlightConditionals = true,
            HighlightPreprocessorDirectives = true,
            HighlightSwitches = true,
            MaxUpwardScanDistance = 1000,
            HighlightSameVariableReferences = true,
            OutlineCurlyBrackets = true,
            ReferenceHighlightDelay = 2000
        };

        /// <summary>
        /// Global cache limits are taken from GlobalCacheDefaults rather than written as literals,
        /// so their values live in one place.
        /// </summary>
        public IndexingSettings Indexing = new IndexingSettings()
        {
            PrecompiledHeaders = new IndexingSettings.PrecompiledHeaderSettings()
            {
                MaxPrecompiledHeadersPerFile = 3,
                PrecompiledHeaderRefThreshold = 10,
                PreambleThresholdInSeconds = 86400
            },
            Search = new IndexingSettings.SearchSettings()
            {
                GoToDefinitionTimeout = 500,
                FindDefinitionScope = ProjectSearchMode.EntireSolution,
                FindReferencesScope = ProjectSearchMode.EntireSolution,
                CodeJumpScope = ProjectSearchMode.EntireSolution,
                SearchForDefinitionInMatchingFilesFirst = true
            },
            GlobalCache = new IndexingSettings.GlobalCacheSettings()
            {
                MinValidFileFractionPerChunk = GlobalCacheDefaults.MinValidFileFractionPerChunk,
                MinCoverageForFirstChunk = GlobalCacheDefaults.MinCoverageForFirstChunk,
                MinFilesInLinkedChunk = GlobalCacheDefaults.MinFilesInLinkedChunk,
                DefinitionLinkerMemorySoftLimitMB = GlobalCacheDefaults.DefinitionLinkerMemorySoftLimitMB,
                EnableMultithreadedParsing = GlobalCacheDefaults.EnableMultithreadedParsing,
                MaxParseThreads = GlobalCacheDefaults.MaxParseThreads,
                MultiThreadParserMemoryLimit = GlobalCacheDefaults.MultiThreadParserMemoryLimit,
                IndexSymbolDefinitions = true,
                IndexSymbolReferences = true,
                IndexMacroReferences = true,
                IndexInheritanceTree = true,
                IndexCallTree = true,
                IndexOverrideTree = true,
                IndexDataUses = true,
                IndexFunctionPointerAssignments = true,
                IndexTypeInstances = true,
                IndexIndirectTypeInstances = true,
                IndexLocalVariables = false,
                IndexTypeLifecycle = true,
                RecordUnverifiedCalls = false
            },
            Other = new IndexingSettings.OtherSettings()
            {
                CodeDBFolderName = "CodeDB",
                EnableHeaderFileOptimization = true,
                MaximumLoadedFiles = 10
            }
        };

        public ArgumentHintSettings ArgumentHints = new ArgumentHintSettings()
        {
            ResolveTemplateTypes = false,
            QualifyTypedefs = true,
            CommentVerbosityLevel = CommentVerbosityLevel.Extended
        };


        public ErrorReportingSettings ErrorReporting = new ErrorReportingSettings()
        {
            MaxErrorCount = 100,
            IgnoredWarningGroups = "",
            DefaultCStandard = "gnu11",
            DefaultCXXStandard = "gnu++1y"
        };

        public RefactoringSettings Refactoring = new RefactoringSettings()
        {
            OneLinePerArgument = true,
            FieldPrefix = "m_",
            FieldCase = IdentifierCase.Unchanged,
            StripPrefixes = false,
        };

        public FormattingEngineSettings FormattingEngine = new FormattingEngineSettings()
        {
            CheckForClangFormatFiles = true,
            DefaultFormattingEngine = CppCodeFormattingEngine.DravidorFormat,
            SynchronizeVSSettings = true
        };

        /// <summary>
        /// The only group marked [FieldTag]. It is also the only group whose defaults come from
        /// another type's Default member rather than from an initializer in this class.
        /// </summary>
        [FieldTag]
        public CppEngine.Statements.StatementFormattingSettings Formatting = CppEngine.Statements.StatementFormattingSettings.Default;

        public NavigationBarSettings NavigationBar = new NavigationBarSettings()
        {
            ShowTemplateArguments = true,
            ShowFunctionArguments = true,
            MaxPopupWidth = 400,
            MaxPopupHeight = 400,
            NavigationBarStyle = NavigationBarStyle.Advanced,
            ShowDataContext = true,
            ShowBlocksInScope = true,
            ShowTargetEntityValues = true,
            ShowTargetEntityTags = true,
            DropdownBoxWeights = "1;1;1"
        };

        /// <summary>
        /// DiagnoseTULookup, DisableOutlining and DisableQuickInfo are not listed, so they start
        /// false, and MultipleMatchMode starts at its 0 member.
        /// </summary>
        public OtherSettings Other = new OtherSettings()
        {
            MaxChangeDrivenTags = 3,
            EnableHeaderDiscovery = true,
            SuggestUploadingCrashDumps = true,
            RemoteDirectoryRefreshPeriod = 30000,
            CollapseToDefinitionsAffectsComments = true,
            AdjustFunctionOutlining = true,
            ShowUnsupportedEncodingHints = true,
            ShowRefactorScriptTags = true,
            ShowEvaluatedConstantValues = true,
            HeaderExtensionsForSymbolSearch = ".h;.hpp;.",
            RedundantHeaderSearchSubdirectories = "asm;newlib;c++;x86_64-linux-gnu;i686-linux-gnu;arm-linux-gnueabihf;arm-linux-gnueabi",
            NamespacesForSymbolSearch = "std",
        };

        public AnnotationSettings Annotations = new AnnotationSettings()
        {
            AnnotateFunctionSizes = true,
        };

        public CodeMapSettings CodeMap = new CodeMapSettings()
        {
            StripScopeFromNodeNames = true,
            FetchConnectionsToExistingNodes = true,
            TooManyNodesWarningThreshold = 100
        };

        /// <summary>
        /// SuspendAnnotations is not listed here, so it starts false and annotations are shown by
        /// default.
        /// </summary>
        public CodeJumpSettings CodeJumps = new CodeJumpSettings()
        {
            AnnotateClasses = true,
            AnnotateFunctions = true,
            AnnotateFields = true,
            AnnotateGlobalVariables = true,
            ReplaceQuickInfoTooltips = true,
            ShowOnlineDocumentationLinks = true,
            MinimumPopupWidth = 500,
            MinimumPopupHeight = 100,
            MaximumPopupWidth = 1000,
            MaximumPopupHeight = 400,
            RelationCountLimit = 100,
            ActivateSymbolFindWindow = true
        };

        /// <summary>
        /// ShowImportedSymbols, OutlineFollowsTargetEntities and GlobalsViewFollowsCursor are not
        /// listed, so they start false. The preset names and DisabledCommentRules start null, not
        /// empty.
        /// </summary>
        public CodeExplorerSettings CodeExplorer = new CodeExplorerSettings()
        {
            ShowDetailScopes = true,
            ShowListFunctionArgs = true,
            ShowListTempateArgs = true,
            ShowDetailFunctionArgs = true,
            ShowDetailTempateArgs = true,
            GlobalFilterIgnoresArgs = true,
            UpdateGlobalsAutomatically = true,
            ShowGlobalEntityTypes = true,
            ExpandTopLevelDetailNodes = true,
            TrackOutlineSelection = true,
            UpdateOutlineAutomatically = true,
            SingleClickOutlineNavigation = true,
            DefineGroupingThreshold = 5,
            IncludeGroupingThreshold = 5,
            MaxTooltipLines = 10,
            ShowSemanticQuotes = true,
            OutlineExpandedDetailDepth = 5,
            FindCommonRootsInDetailView = true,
            GroupOutlineReferencesByEntity = true,
            MaximumNodesPerPass = 100,
            DisplayHideCheckBox = true,
        };

        public AdaptiveReparseSettings AdaptiveReparse = new AdaptiveReparseSettings()
        {
            Enabled = true,
            MinInterval = 500,
            MinDelayAfterTyping = 200,
            ParseTimeMultiplier = 5
        };

        public CommentSettings Comments = new CommentSettings()
        {
            TaskKeywords = "todo;bug;fixme",
            InsertStarForMultilineComments = true,
            AutoCloseBlockComments = true,
            GenerateDoxygenCommentTemplates = true,
            SpecialCommentPrefixes = "///;//!"
        };

        /// <summary>
        /// Every settings group is a struct, so reading a group into a local or through a property
        /// yields a copy, and changing that copy leaves this object untouched. Assign through the
        /// public field itself, as in settings.CodeJumps.AnnotateFields = false, or write the
        /// modified copy back.
        /// </summary>
        public struct CodeJumpSettings
        {
            public const string CategoryName = "";
            public const string PageName = "CodeJumps";

            [FormattingException(null, "Enables or disables the display of CodeJumps labels for functions and methods")]
            public bool AnnotateFunctions;

            [FormattingException(null, "Enables or disables the display of CodeJumps labels for classes")]
            public bool AnnotateClasses;

            [FormattingException(null, "Enables or disables the display of CodeJumps labels for fields")]
            public bool AnnotateFields;

            [FormattingException(null, "Enables or disables the display of CodeJumps labels for global variables")]
            public bool AnnotateGlobalVariables;

            [FormattingException("Replace QuickInfo tooltips", "Allows viewing CodeJumps information by hovering the mouse over any reference to an entity in the code")]
            public bool ReplaceQuickInfoTooltips;

            /// <summary>
            /// The defaults keep each minimum below its maximum: 500 to 1000 wide and 100 to 400
            /// high.
            /// </summary>
            public int MinimumPopupWidth, MinimumPopupHeight, MaximumPopupWidth, MaximumPopupHeight;

            [FormattingException("Temporarily Suspend Annotations", "Allows temporarily hiding all annotations. Use the command under Edit->Advanced or a shortcut on the navigation bar to toggle this setting.")]
            public bool SuspendAnnotations;

            [FormattingException("Maximum Visible Relations", "Allows limiting the amount of relations (e.g. function calls) shown at once. The limit is applied after applying the filter.")]
            public int RelationCountLimit;

            public bool ShowOnlineDocumentationLinks; 

            [FormattingException("Activate 'Find references' window", "Brings the 'Find references' window to front when a CodeJumps lookup is moved there from its popup")]
            public bool ActivateSymbolFindWindow;
            
            /// <summary>
            /// Computed on every read from the four per-kind flags, so it is true when any of them
            /// is set and can never disagree with them. SuspendAnnotations does not take part in
            /// it.
            /// </summary>
            public bool EnableCodeAnnotations { get { return AnnotateFunctions || AnnotateClasses || AnnotateFields || AnnotateGlobalVariables; } }
        }

        [ParserHint]
        public struct AdaptiveReparseSettings
        {
            public const string CategoryName = "";
            public const string PageName = "Adaptive Reparse";

            public bool Enabled;

            /// <summary>
            /// With the defaults and the formula in this description, a reparse that took 80 ms
            /// gives 80 x 5 = 400 ms, which the 500 ms MinInterval raises to 500 ms. A reparse that
            /// took 300 ms gives 1500 ms.
            /// </summary>
            [FormattingException(null, "Specifies how often will the source file be reparsed. The reparse period will be set to (DurationOfLastReparse) x (ParseTimeMultiplier)")]
            public int ParseTimeMultiplier;

            [FormattingException("Minimum Interval", "Specifies the minimum reparsing interval (msec). Even if the reparsing is extremely fast, the Coding Assistance Engine will not reparse the sources more often than that.")]
            public int MinInterval;

            [FormattingException("Delay After Last Change", "Specifies the minimum time that must elapse since the last file change (i.e. since a character was typed) before doing a background reparse.")]
            public int MinDelayAfterTyping;

            /// <summary>
            /// Has no initializer and no label, so it starts at 0.
            /// </summary>
            public int ExtraDelay;
        }

        public struct AnnotationSettings
        {
            public const string CategoryName = "";
            public const string PageName = "Annotations";

            public bool AnnotateFunctionSizes;
        }


        public struct ArgumentHintSettings
        {
            public const string CategoryName = "Advanced";
            public const string PageName = "Argument Hints";

            public bool ResolveTemplateTypes;
            public bool QualifyTypedefs;
            public CommentVerbosityLevel CommentVerbosityLevel;
        }

        public enum ArgumentMode
        {
            ByReference,
            ByConstReference,
            ByValue
        }

        public struct BracketHighlightSettings
        {
            public const string CategoryName = "Advanced";
            public const string PageName = "Bracket Highlighting";

            [FormattingException("Highlight matching 'break'/'continue'", null)]
            public bool HighlightLoops;

            [FormattingException("Highlight matching 'if'/'else'", null)]
            public bool HighlightConditionals;

            [FormattingException("Highlight matching preprocessor directives", null)]
            public bool HighlightPreprocessorDirectives;

            [FormattingException("Highlight matching 'switch'/'case'", null)]
            public bool HighlightSwitches;

            public int MaxUpwardScanDistance;

            /// <summary>
            /// Not initialized, so it starts false.
            /// </summary>
            public bool ShowAllRelevantLoopStatements;

            public bool HighlightSameVariableReferences;
            
            [FormattingException(null, "Specifies whether matching '{' and '}' as collapsible blocks.")]
            public bool OutlineCurlyBrackets;

            [FormattingException(null, "Reference highlighting won't be performed if the source code has been modified recently (within the interval specified here).")]
            public int ReferenceHighlightDelay;
        }

        public struct CodeCompletionPreferences
        {
            public bool PrioritizeNonInherited;
            
            public bool PrioritizeTypeMatch;
            public bool HideInaccessibleEntries;
            public bool FilterByName;
        }

        public struct CodeCompletionSettings
        {
            public const string CategoryName = "Advanced";
            public const string PageName = "Code Completion";

            [FormattingException("Enable tooltips for Coding Assistance suggestions", "If enabled, the comments around the declaration will be shown as tooltips for Coding Assistance suggestions.")]
            public bool EnableDeclarationTips;

            [FormattingException(null, "Specifies whether non-inherited members should be shown on top of the suggestion lists.")]
            public bool ShowInheritedMembersBelow;
            
            public int MaxHintLineLength;

            [FormattingException(null, "Specifies the maximum amount of comment lines before the declaration that will be shown in the data tip.")]
            public int MaxPrecedingCommentLines;
            
            [FormattingException(null, "Specifies the maximum amount of comment lines after the declaration that will be shown in the data tip.")]
            public int MaxFollowingCommentLines;

            public int MaxDeclarationLines;

            public int TooltipLineLimit;

            public bool CondenseFunctionSummaries;

            public bool ParseStructuredCommentsInTooltips;

            public bool ShowFunctionDeclarationInTooltips;

            [FormattingException("Auto-filter names starting with '_'", null)]
            public bool EnableUnderscoreFiltering;

            [FormattingException("Smart Suggestion List GUI", "Specifies whether to replace Visual Studio suggestion list GUI with advanced lists supporting dynamic filtering.")]
            public SuggestionListGUIType SuggestionListGUI;

            [FormattingException("Insert '(' after function calls", null)]
            public bool InsertBracketsAfterFunctionCalls;

            [FormattingException("Insert spaces after function calls", null)]
            public bool InsertSpacesAfterFunctionCalls;

            public bool ShowTypeMatchingIcons;

            [FormattingException(null, "If enabled, suggestion lists will be shown each time an identifier is typed in.")]
            public bool SuggestNamesWhileTyping;

            public CodeCompletionPreferences Preferences;

            [FormattingException("Insert '<' after template names", null)]
            public bool AutoInsertTemplateBrackets;
            public bool EnableCodeSnippets;

            [FormattingException("Insert snippets after an extra 'TAB'", "If enabled, C++ Code Snippets will be inserted selecting the snippet and pressing TAB twice.")]
            public bool RequireExtraTabForSnippets;

            /// <summary>
            /// Semicolon-separated, with entries written without a leading dot; the default
            /// excludes c, cpp, cxx and cc. HeaderExtensionsForSymbolSearch in OtherSettings writes
            /// its entries with the dot, so the two lists use different formats.
            /// </summary>
            [FormattingException("Excluded Extensions for #include", "Specifies the file extensions that are ignored when completing the #include directives.")]
            public string ExcludedExtensionsForIncludeFileCompletion;

            [FormattingException("Tooltips for Preprocessor Macros", null)]
            public PreprocessorMacroTipMode PreprocessorMacroTipMode;

            /// <summary>
            /// Semicolon-separated. The default adds the four C++ cast operators, decltype and
            /// static_assert.
            /// </summary>
            [FormattingException("Additional suggested C++ keywords", null)]
            public string ExtraSuggestedCPPKeywords;

            [FormattingException("Suggestion Tooltip Delay", "Specifies the delay before showing the tooltip with suggestion details. Decreasing this would slow down code suggestion display, as the hint will be updated too often")]
            public int SuggestionTooltipDelay;

            [FormattingException("Treat C functions as methods", null)]
            public bool TreatCFunctionsAsMethods;
            
            public int MaximumSuggestionPopupHeight;

            [FormattingException("Auto-complete only on TAB", null)]
            public bool AutoCompleteOnlyOnTAB;
        }

        public struct CodeExplorerSettings
        {
            public const string CategoryName = "";
            public const string PageName = "Code Explorer";

            [FormattingException("Show result scopes", "Show scopes (e.g. classes/namespaces) of discovered relations")]
            public bool ShowDetailScopes;

            [FormattingException("Show function arguments", "Show function arguments when browsing all symbols")]
            public bool ShowListFunctionArgs;

            [FormattingException("Show template arguments", "Show template arguments when browsing all symbols")]
            public bool ShowListTempateArgs;

            [FormattingException("Show result function arguments", "Show function arguments of discovered relations")]
            public bool ShowDetailFunctionArgs;

            [FormattingException("Show result template arguments", "Show template arguments of discovered relations")]
            public bool ShowDetailTempateArgs;

            [FormattingException("Show symbols without definition", "Show symbols that are not defined in the code (e.g. printf())")]
            public bool ShowImportedSymbols;

            [FormattingException("Globals filter ignores function arguments", "If enabled, the filter in the global view will not apply to the function argument types")]
            public bool GlobalFilterIgnoresArgs;

            [FormattingException("Update automatically", "Automatically update the contents when the project is changed")]
            public bool UpdateGlobalsAutomatically;

            [FormattingException("Show global entity types", "Show entity type (e.g. 'class' or 'virtual') for each element in the global view")]
            public bool ShowGlobalEntityTypes;

            [FormattingException("Expand top-level detail nodes", "Expand top-level nodes in the detail view")]
            public bool ExpandTopLevelDetailNodes;

            [FormattingException("Track outline selection", "Automatically update the selected outline node when moving the cursor")]
            public bool TrackOutlineSelection;

            [FormattingException("Update outline automatically", "Automatically update the outline view when source file is reparsed")]
            public bool UpdateOutlineAutomatically;

            [FormattingException("Single-click outline navigation", "Immediately go to the selected node in Outline view when it is selected")]
            public bool SingleClickOutlineNavigation;

            public int DefineGroupingThreshold;
            public int MaxTooltipLines;
            public int IncludeGroupingThreshold;

            /// <summary>
            /// Starts null because the initializer leaves it out, so readers must handle null as
            /// well as an empty name.
            /// </summary>
            public string SelectedOutlinePreset;

            public string SelectedNavigationPreset;

            public string DisabledCommentRules;

            public CodeExplorerOutlineViewMode OutlineDetailMode;

            public bool OutlineFollowsTargetEntities;

            public bool ShowSemanticQuotes;

            public bool GlobalsViewFollowsCursor;

            public int OutlineExpandedDetailDepth;

            public bool FindCommonRootsInDetailView;

            public bool GroupOutlineReferencesByEntity;

            public int MaximumNodesPerPass;

            [FormattingException("Display 'show automatically' checkbox", "Shows the 'show window automatically' checkbox at the bottom of the Code Explorer window")]
            public bool DisplayHideCheckBox;
        }

        public struct CodeMapSettings
        {
            public const string CategoryName = "";
            public const string PageName = "Code Map";

            public bool StripScopeFromNodeNames;

            [FormattingException(null, "When enabled, adding new nodes to CodeMap will result in checking their connections to all previously added nodes")]

            public bool FetchConnectionsToExistingNodes;

            [FormattingException("'Too many nodes' warning threshold", null)]
            public int TooManyNodesWarningThreshold;


            [FormattingException("Additional 'Show on Code Map' command", null)]
            public bool AlwaysShowBackupCommand;
        }


        public struct CommentSettings
        {
            public const string CategoryName = "";
            public const string PageName = "Comments";

            [FormattingException("Task Keywords", "Specifies keywords in comments that will be translated to tasks under View->Tasks window.")]
            public string TaskKeywords;

            [FormattingException("Insert '*' for multi-line comments", "If enabled, '*' will be automatically inserted at the beginning of a new line when editing a multi-line comment.")]
            public bool InsertStarForMultilineComments;

            [FormattingException("Auto-close block comments", "Specifies whether the block comments starting with '/*' will be automatically closed with '*/'")]
            public bool AutoCloseBlockComments;

            [FormattingException("Generate Doxygen Comment Templates", "Specifies whether to generate Doxygen-style command blocks with '\\brief' and '\\param' statements when starting a comment with '//!' or '/*!'")]
            public bool GenerateDoxygenCommentTemplates;

            [FormattingException("Scan Entire Project for Comments", "Specifies whether the entire project will be scanned for comments like TODO (as opposed to just open files)")]
            public bool ScanEntireProjectForComments;

            /// <summary>
            /// Semicolon-separated. The default lists '///' and '//!', and '//!' is also one of the
            /// openers that GenerateDoxygenCommentTemplates reacts to.
            /// </summary>
            [FormattingException("Special Comment Prefixes", "Specifies the prefixes for the comments that will be shown with different color")]
            public string SpecialCommentPrefixes;
        }

        /// <summary>
        /// Declared from None (0) to Full (3), and ArgumentHints defaults to Extended (2).
        /// Inserting a member would shift the numbers of every member after it.
        /// </summary>
        public enum CommentVerbosityLevel
        {
            None,
            Brief,
            Extended,
            Full
        }

        public struct ErrorReportingSettings
        {
            public const string CategoryName = "Advanced";
            public const string PageName = "Error Reporting";

            [FormattingException("Max. error count", null)]
            public int MaxErrorCount;

            [FormattingException(null, "Specifies ignored Clang warning groups (e.g. variadic-macros) separated by ';'")]
            public string IgnoredWarningGroups;

            /// <summary>
            /// The value becomes the -std= argument, so the default gnu11 gives -std=gnu11 and
            /// DefaultCXXStandard gives -std=gnu++1y.
            /// </summary>
            [FormattingException("Default C standard", "Specifies the -std= argument value for C files")]
            public string DefaultCStandard;

            [FormattingException("Default C++ standard", "Specifies the -std= argument value for C++ files")]
            public string DefaultCXXStandard;

            /// <summary>
            /// Both force flags have no initializer and start false, so per their descriptions a
            /// -std= found in the Makefile takes precedence over the defaults above.
            /// </summary>
            [FormattingException("Force C standard", "Ignore any -std= arguments found in Makefile and always use the value specified here")]
            public bool ForceCStandard;

            [FormattingException("Force C++ standard", "Ignore any -std= arguments found in Makefile and always use the value specified here")]
            public bool ForceCPPStandard;
        }


        public struct FormattingEngineSettings
        {
            public const string CategoryName = "";
            public const string PageName = "Formatting Engine";
            public CppCodeFormattingEngine DefaultFormattingEngine;
            public bool CheckForClangFormatFiles;
            [FormattingException("Automatically configure clang-format from VS settings", "If this option is enabled, the default .clang-format file will be automatically updated based on common Visual Studio formatting settings")]
            public bool SynchronizeVSSettings;
            [FormattingException("Ignored clang-format statements", "Specifies a semicolon-separated list of clang-format statements that will be filtered out when loading format files")]
            public string IgnoredClangFormatStatements;
        }

        public enum IdentifierCase
        {
            Unchanged,
            Uppercase,
            Lowercase
        }

        public struct IndexingSettings
        {
            public const string CategoryName = "";
            public const string PageName = "Indexing";

            [FormattingException("Automatic Header Precompilation", null)]
            public PrecompiledHeaderSettings PrecompiledHeaders;

            [FormattingException("Search Settings", null)]
            public SearchSettings Search;

            [FormattingException("Global Cache Settings", null)]
            public GlobalCacheSettings GlobalCache;

            [FormattingException("Other Settings", null)]
            public OtherSettings Other;

            public struct GlobalCacheSettings
            {
                [FormattingException("Chunk rebuilding threshold (%)", "Specifies the amount of outdated files in a global cache chunk that will trigger invalidating and rebuilding the entire chunk.")]
                public int MinValidFileFractionPerChunk;

                [FormattingException("Min. coverage for first chunk (%)", "Specifies the amount of outdated or missing files in the first cache chunk that will trigger invalidating and rebuilding the entire chunk.")]
                public int MinCoverageForFirstChunk;

                [FormattingException("Chunk creation threshold (files)", "Specifies the minimum amount of source files not covered by cache chunks that results in creation of a new chunk.")]
                public int MinFilesInLinkedChunk;

                [FormattingException("Recommended RAM usage (MB)", "Specifies the amount of RAM that will be used during building of cache chunks. Larger values will increase the cache search performance.")]
                public int DefinitionLinkerMemorySoftLimitMB;

                [FormattingException("Enable multi-threaded cache updating", "If enabled, the cache will be updated using all available CPU cores.")]
                public bool EnableMultithreadedParsing;

                [FormattingException("Maximum parse threads", "Limits the maximum amount of source cache updating threads. Use this if the engine frequently runs out of memory.")]
                public int MaxParseThreads;

                [FormattingException("Multi-thread parse memory limit", "Limits the maximum amount of memory used during multi-thread parsing (32-bit engine only).")]
                public int MultiThreadParserMemoryLimit;

                /// <summary>
                /// Every index switch starts true except IndexLocalVariables and
                /// RecordUnverifiedCalls, which the initializer sets to false.
                /// </summary>
                public bool IndexSymbolDefinitions, IndexSymbolReferences, IndexMacroReferences;
                public bool IndexInheritanceTree;
                public bool IndexCallTree, IndexOverrideTree, IndexDataUses, IndexFunctionPointerAssignments, IndexTypeInstances, IndexIndirectTypeInstances, IndexTypeLifecycle;
                public bool IndexLocalVariables;
                public bool RecordUnverifiedCalls;
            }

            public struct OtherSettings
            {
                [FormattingException("Code Database folder name", "Specifies the folder name inside the project folder that will store various cached data related to code completion and navigation.")]
                public string CodeDBFolderName;

                [FormattingException("Prioritize preprocessor macros", "If enabled, go-to-definition on a preprocessor macro will show the macro definition and ignore any entities referenced by the macro.")]

                public bool PreprocessorMacrosHideExpandedSymbols;
                public bool EnableHeaderFileOptimization;

                [FormattingException("Max. simultaneously loaded files", "Specifies the maximum amount of the files that can have navigation information loaded at the same time. Reduce this to reduce memory usage.")]
                public int MaximumLoadedFiles;
            }

            public struct PrecompiledHeaderSettings
            {
                [FormattingException("Max. precompiled headers per file", "Specifies the amount of sequential headers that can be auto-converted to PCHs.")]
                public int MaxPrecompiledHeadersPerFile;

                [FormattingException("Min. references for auto-precompilation", "Specifies the amount source files that should reference a header in order to select it for automatic precompilation.")]
                public int PrecompiledHeaderRefThreshold;

                /// <summary>
                /// The default of 86400 seconds is 24 hours, so by this description the headers of
                /// any file modified within the last day are cached.
                /// </summary>
                [FormattingException("Preamble creation threshold (sec.)", "All headers of recently modified files (within the amount of seconds specified here) will be cached to improve performance.")]
                public int PreambleThresholdInSeconds;    
            }

            public struct SearchSettings
            {
                /// <summary>
                /// The default of 500 ms moves a go-to-definition that has not finished within half
                /// a second into the background.
                /// </summary>
                [FormattingException("Go-to-definition timeout", "If a go-to-definition operation is not complete within the timeout specified here (msec), it will be performed in background.")]
                public int GoToDefinitionTimeout;

                public ProjectSearchMode FindDefinitionScope, FindReferencesScope, CodeJumpScope;

                [FormattingException("Restrict tree browser to file scope", "Allows restricting tree browser (e.g. class inheritance) to entities defined within the current translation unit.")]
                public bool TreeBrowserLocalOnlyMode;

                [FormattingException("Smart go-to-definition", "If enabled, will first search for definitions in source files with matching names.")]
                public bool SearchForDefinitionInMatchingFilesFirst;
            }
        }

        /// <summary>
        /// No initializer sets this, so OtherSettings.MultipleMatchMode starts as
        /// PreferClangCodingAssistance, the member with value 0.
        /// </summary>
        public enum MultipleMatchMode
        {
            PreferClangCodingAssistance,
            PreferDefaultCodingAssistance
        }

        public struct NavigationBarSettings
        {
            public const string CategoryName = "";
            public const string PageName = "Navigation Bar";

            [FormattingException("Show Template Arguments", null)]
            public bool ShowTemplateArguments;
            [FormattingException("Show Function Arguments", null)]
            public bool ShowFunctionArguments;
            /// <summary>
            /// Not initialized, so it starts false. TargetEntityViewMode likewise starts at value
            /// 0.
            /// </summary>
            [FormattingException("Show Navigation Bar Items as Declared", null)]
            public bool ShowNavigationBarItemsAsDeclared;

            public int MaxPopupWidth;
            public int MaxPopupHeight;
            public TargetEntityViewMode TargetEntityViewMode;
            public NavigationBarStyle NavigationBarStyle;

            public bool ShowDataContext;
            public bool ShowBlocksInScope;
            public bool ShowTargetEntityValues;
            
            /// <summary>
            /// Semicolon-separated weights. The default "1;1;1" gives three entries equal weight.
            /// </summary>
            public string DropdownBoxWeights;

            public bool ShowTargetEntityTags;
        }

        /// <summary>
        /// The values are explicit and 2 is left unassigned, so casting 2 to this type gives an
        /// unnamed value. Keep the numbers fixed, because anything that stores or compares the
        /// numeric value depends on them.
        /// </summary>
        public enum NavigationBarStyle
        {
            None = 0,
            Classic = 1,
            Advanced = 3,
        }


        public struct OtherSettings
        {
            public const string CategoryName = "";
            public const string PageName = "Other";

            [FormattingException("Max. change-driven tags", "Specifies the maximum amount of change-driven tags active at once (e.g. renaming)")]
            public int MaxChangeDrivenTags;

            [FormattingException("Automatically search for missing headers", "Allows searching source directories & project directories for missing headers")]
            public bool EnableHeaderDiscovery;

            [FormattingException("Enable crash analysis", "When Clang Coding Assistance crashes, show a window with crash details and an option to submit the dump")]
            public bool SuggestUploadingCrashDumps;

            [FormattingException("Diagnose TU Lookup", "Show verbose diagnostic messages about locating translation units for headers")]
            public bool DiagnoseTULookup;

            [FormattingException("Disable Outlining", null)]
            public bool DisableOutlining;

            [FormattingException("Disable Quick Info", null)]
            public bool DisableQuickInfo;

            [FormattingException("Remote Directory Refresh Period", null)]
            public int RemoteDirectoryRefreshPeriod;

            [FormattingException("Collapse-to-definition Affects Comments", null)]
            public bool CollapseToDefinitionsAffectsComments;

            [FormattingException("More Precise Function Outlining", "Outline functions based on the exact function bounds instead of the curly brackets.")]
            public bool AdjustFunctionOutlining;

            [FormattingException("For Files Used by Multiple Projects", "Specifies the behavior for files referenced by both normal Visual Studio projects and Clang Coding Assistance-enabled projects.")]
            public MultipleMatchMode MultipleMatchMode;

            [FormattingException("Show Unsupported Encoding Hints", "Allows displaying popup tips when the encoding of the currently open file is not supported")]
            public bool ShowUnsupportedEncodingHints;

            [FormattingException("Show RefactorScript Smart Tags", "Allows showing smart tags for RefactorScripts compatible with the currently edited entity")]
            public bool ShowRefactorScriptTags;

            [FormattingException("Show Evaluated Constant Values", "Shows evaluated values of constants in the QuickInfo tips")]
            public bool ShowEvaluatedConstantValues;
            /// <summary>
            /// Semicolon-separated, with entries written with a leading dot, unlike
            /// ExcludedExtensionsForIncludeFileCompletion. Per this description, a lone '*' selects
            /// all files.
            /// </summary>
            [FormattingException("Header Extensions for Symbol Search", "Specifies the extensions of the files (e.g. .h) that will be searched when resolving 'undefined symbol' errors. Specify '*' to search all files.")]
            public string HeaderExtensionsForSymbolSearch;
            [FormattingException("Redundant Header Search Directories", "Specifies the subdirectories that will be ignored if the undefined symbols are found elsewhere.")]
            public string RedundantHeaderSearchSubdirectories;
            [FormattingException("Symbol Search Namespaces", "Specifies the namespaces to check when looking up symbols in header files.")]
            public string NamespacesForSymbolSearch;
        }

        public enum PreprocessorMacroTipMode
        {
            [FormattingException("Macro definition", null)]
            MacroDefinition,
            [FormattingException("Entire preprocessed line", null)]
            PreprocessedLine,
            [FormattingException("Preprocessed expression", null)]
            PreprocessedValue,

            [FormattingException("Tooltips for referenced entities", null)]
            TargetEntityDescription
        }

        /// <summary>
        /// Declared from CurrentProject (0) to EntireSolution (2). All three search scopes default
        /// to EntireSolution, while any scope left uninitialized would be CurrentProject.
        /// </summary>
        public enum ProjectSearchMode
        {
            [DisplayText("Current project only")]
            CurrentProject,

            [DisplayText("Current project and referenced projects")]
            ReferencedProjects,

            [DisplayText("Entire solution")]
            EntireSolution
        }

        public struct RefactoringSettings
        {
            public bool OneLinePerArgument;

            /// <summary>
            /// TypePolicy and ArgMode are not initialized, so they start at the 0 members Shortest
            /// and ByReference.
            /// </summary>
            public TypeSelectionPolicy TypePolicy;
            
            [FormattingException("Non-trivial argument mode", null)]
            public ArgumentMode ArgMode;

            [FormattingException("Field name prefix", null)]
            public string FieldPrefix;

            public bool StripPrefixes;

            [FormattingException("Field name case", null)]
            public IdentifierCase FieldCase;

            /// <summary>
            /// CommitWithEnter is not initialized and starts false.
            /// </summary>
            public bool CommitWithEnter;
        }

        /// <summary>
        /// Regular is 0 and Advanced is 1, while VS2019Async is pinned to 3, leaving 2 unnamed.
        /// Renumbering would change what any stored number means.
        /// </summary>
        public enum SuggestionListGUIType
        {
            [FormattingException("Basic", null)]
            Regular,

            [FormattingException("Advanced", null)]
            Advanced,

            [FormattingException("VS2019+ Native (slow)", null)]
            VS2019Async = 3
        }

        public enum TypeSelectionPolicy
        {
            Shortest,
            AsWritten,
            Resolved
        }

        public struct TypingAssistSettings
        {
            public const string CategoryName = "Advanced";
            public const string PageName = "Typing Assist";

            [FormattingException("Auto-match brackets", "Specifies whether to insert a closing bracket when an opening bracket is typed.")]
            public bool InsertMatchingBrackets;

            [FormattingException(null, "If enabled, typing '(', '[' or '{' when a block of text is selected will enclose this text in brackets.")]
            public bool InsertBracesAroundSelection;

            public bool TrackClipboardHistory;
            public bool MoveSemicolonOutsideBrackets;
            
            public int ClipboardHistorySize;

            [FormattingException("Max. Clipboard History Lines", null)]
            public int MaxClipboardHistoryLines;

            public CommentingStyle CommentingStyle;

            [FormattingException("Tab out of brackets", "If enabled, pressing TAB inside a newly created bracket pair will jump past the closing bracket.")]
            public bool TabOutOfBrackets;

            [FormattingException("Insert Braces Around Indented Statements", "If enabled, typing '{' before of an indented statement will surround the statement with '{}'.")]
            public bool InsertBracesAroundIndentedStatements;
        }
    }
}

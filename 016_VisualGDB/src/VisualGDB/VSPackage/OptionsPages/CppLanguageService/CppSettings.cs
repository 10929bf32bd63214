/*
 * Each class here is a COM-visible options page bound by reflection to one public field of
 * CppLanguageServiceSettings. CategoryName and PageName place the page, ReflectSubFields sets the
 * base class flag, and SettingsField picks the field. Five pages sit under "Advanced" and three
 * have an empty category. Only Formatting sets ReflectSubFields to true.
 */
using Microsoft.VisualStudio.Shell;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VisualGDB.VSPackage.OptionsPages.CppLanguageService
{
    /// <summary>
    /// AutoDual makes COM build a dual class interface from the class's public members. The same
    /// pair of attributes is repeated on every page below.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]

    public class CodeCompletionOptionsPage : CppLanguageServiceOptionsPageBase
    {
        public const string CategoryName = "Advanced";
        public const string PageName = "Code Completion";

        protected override bool ReflectSubFields { get { return false; } }
        /// <summary>
        /// nameof ties the lookup to the real member at compile time. GetField(string) searches
        /// only public fields, so the member must stay a public field and not become a property.
        /// </summary>
        protected override FieldInfo SettingsField { get { return typeof(CppProjectEngine.Settings.CppLanguageServiceSettings).GetField(nameof(CppProjectEngine.Settings.CppLanguageServiceSettings.CodeCompletion)); } }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]

    public class TypingAssistOptionsPage : CppLanguageServiceOptionsPageBase
    {
        public const string CategoryName = "Advanced";
        public const string PageName = "Typing Assist";

        protected override bool ReflectSubFields { get { return false; } }
        /// <summary>
        /// Binds the Typing Assist page to the TypingAssist field, with the name checked by nameof.
        /// </summary>
        protected override FieldInfo SettingsField { get { return typeof(CppProjectEngine.Settings.CppLanguageServiceSettings).GetField(nameof(CppProjectEngine.Settings.CppLanguageServiceSettings.TypingAssist)); } }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]

    public class BracketHighlightOptionsPage : CppLanguageServiceOptionsPageBase
    {
        public const string CategoryName = "Advanced";
        public const string PageName = "Bracket Highlighting";

        protected override bool ReflectSubFields { get { return false; } }
        /// <summary>
        /// The page name "Bracket Highlighting" differs from the field BracketHighlight, so the
        /// field is named through nameof.
        /// </summary>
        protected override FieldInfo SettingsField { get { return typeof(CppProjectEngine.Settings.CppLanguageServiceSettings).GetField(nameof(CppProjectEngine.Settings.CppLanguageServiceSettings.BracketHighlight)); } }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]

    public class ArgumentHintOptionsPage : CppLanguageServiceOptionsPageBase
    {
        public const string CategoryName = "Advanced";
        public const string PageName = "Argument Hints";

        protected override bool ReflectSubFields { get { return false; } }
        /// <summary>
        /// "Argument Hints" maps to the ArgumentHints field.
        /// </summary>
        protected override FieldInfo SettingsField { get { return typeof(CppProjectEngine.Settings.CppLanguageServiceSettings).GetField(nameof(CppProjectEngine.Settings.CppLanguageServiceSettings.ArgumentHints)); } }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]

    public class ErrorReportingOptionsPage : CppLanguageServiceOptionsPageBase
    {
        public const string CategoryName = "Advanced";
        public const string PageName = "Error Reporting";

        protected override bool ReflectSubFields { get { return false; } }
        /// <summary>
        /// Binds to the ErrorReporting field and, like the other Advanced pages, does not reflect
        /// sub-fields.
        /// </summary>
        protected override FieldInfo SettingsField { get { return typeof(CppProjectEngine.Settings.CppLanguageServiceSettings).GetField(nameof(CppProjectEngine.Settings.CppLanguageServiceSettings.ErrorReporting)); } }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]

    public class FormattingOptionsPage : CppLanguageServiceOptionsPageBase
    {
        /// <summary>
        /// An empty category sets this page and the two below apart from the "Advanced" ones above.
        /// </summary>
        public const string CategoryName = "";
        public const string PageName = "Formatting";

        /// <summary>
        /// This is the only page in this file whose settings object is reflected with its
        /// sub-fields.
        /// </summary>
        protected override bool ReflectSubFields { get { return true; } }
        /// <summary>
        /// This lookup relies on PageName "Formatting" matching the field name exactly. Renaming
        /// either one makes GetField return null instead of failing the build.
        /// </summary>
        protected override FieldInfo SettingsField { get { return typeof(CppProjectEngine.Settings.CppLanguageServiceSettings).GetField(PageName); } }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]

    public class AdaptiveReparseOptionsPage : CppLanguageServiceOptionsPageBase
    {
        public const string CategoryName = "";
        public const string PageName = "Adaptive Reparse";

        protected override bool ReflectSubFields { get { return false; } }
        /// <summary>
        /// The page name contains a space, so nameof supplies the field AdaptiveReparse.
        /// </summary>
        protected override FieldInfo SettingsField { get { return typeof(CppProjectEngine.Settings.CppLanguageServiceSettings).GetField(nameof(CppProjectEngine.Settings.CppLanguageServiceSettings.AdaptiveReparse)); } }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]

    public class FormattingEngineOptionsPage : CppLanguageServiceOptionsPageBase
    {
        public const string CategoryName = "";
        public const string PageName = "Formatting Engine";

        protected override bool ReflectSubFields { get { return false; } }
        /// <summary>
        /// "Formatting Engine" maps to the FormattingEngine field, which is separate from the
        /// Formatting page's field.
        /// </summary>
        protected override FieldInfo SettingsField { get { return typeof(CppProjectEngine.Settings.CppLanguageServiceSettings).GetField(nameof(CppProjectEngine.Settings.CppLanguageServiceSettings.FormattingEngine)); } }
    }
}

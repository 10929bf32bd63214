/*
 * Sixteen options pages for the C++ language service, each choosing one field of
 * CppLanguageServiceSettings by reflection through SettingsField while the shared base supplies
 * the active service's settings object. Pages differ only in category, page name, field and
 * whether nested settings are flattened: five sit in the "Advanced" category, the rest have an
 * empty category, and Formatting, Indexing and Code Map flatten nested settings.
 */
using CppProjectEngine.Settings;
using Microsoft.VisualStudio.Shell;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VisualGDB.VSPackage.OptionsPages.CppLanguageService
{
	/// <summary>
	/// The AutoDual class interface and COM visibility expose the page and its members to COM
	/// callers.
	/// </summary>
	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
	public class CodeCompletionOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Code Completion";

		protected override bool FlattenNestedSettings => false;

		/// <summary>
		/// The field name is a literal because the page name contains a space; a misspelled name
		/// makes GetField return null.
		/// </summary>
		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField("CodeCompletion");

	}
	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
	public class TypingAssistOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Typing Assist";

		protected override bool FlattenNestedSettings => false;

		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField("TypingAssist");
	}
	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
	public class BracketHighlightOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Bracket Highlighting";

		protected override bool FlattenNestedSettings => false;

		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField("BracketHighlight");
	}
	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
	public class ArgumentHintOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Argument Hints";

		protected override bool FlattenNestedSettings => false;

		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField("ArgumentHints");
	}
	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
	public class ErrorReportingOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Error Reporting";

		protected override bool FlattenNestedSettings => false;

		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField("ErrorReporting");
	}
	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
	public class FormattingOptionsPage : CppLanguageServiceOptionsPageBase
	{
		/// <summary>
		/// Empty category, unlike the five pages above that use "Advanced".
		/// </summary>
		public const string CategoryName = "";
		public const string PageName = "Formatting";

		protected override bool FlattenNestedSettings => true;

		/// <summary>
		/// Looks the field up by PageName, so renaming the page also changes which settings field
		/// it edits.
		/// </summary>
		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField(PageName);
	}

	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
	public class AdaptiveReparseOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Adaptive Reparse";

		protected override bool FlattenNestedSettings => false;

		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField("AdaptiveReparse");
	}

	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
	public class FormattingEngineOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Formatting Engine";

		protected override bool FlattenNestedSettings => false;

		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField("FormattingEngine");
	}

	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
	public class CommentOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Comments";

		protected override bool FlattenNestedSettings => false;

		/// <summary>
		/// The field is looked up by PageName, so this page edits the field named "Comments".
		/// </summary>
		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField(PageName);
	}
	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
	public class IndexingOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Indexing";

		/// <summary>
		/// Like Formatting and Code Map, this page flattens nested settings; the other thirteen
		/// pages do not.
		/// </summary>
		protected override bool FlattenNestedSettings => true;

		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField(PageName);
	}
	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
	public class CodeMapOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Code Map";

		protected override bool FlattenNestedSettings => true;

		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField("CodeMap");

	}

	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
	public class CodeJumpsOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		/// <summary>
		/// Written without a space because PageName doubles as the field name passed to GetField.
		/// </summary>
		public const string PageName = "CodeJumps";

		protected override bool FlattenNestedSettings => false;

		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField(PageName);
	}

	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
	public class CodeExplorerOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Code Explorer";

		protected override bool FlattenNestedSettings => false;

		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField("CodeExplorer");
	}

	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
	public class OtherOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Other";

		protected override bool FlattenNestedSettings => false;

		/// <summary>
		/// Like Formatting, Comments, Indexing, CodeJumps and Annotations, this page looks its
		/// field up by PageName.
		/// </summary>
		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField(PageName);
	}


	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
	public class NavigationBarOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Navigation Bar";

		protected override bool FlattenNestedSettings => false;

		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField("NavigationBar");

	}

	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
	public class AnnotationsOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Annotations";

		protected override bool FlattenNestedSettings => false;

		/// <summary>
		/// Annotations matches its field name, so PageName serves as the lookup key here too.
		/// </summary>
		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField(PageName);
	}


}

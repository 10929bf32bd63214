/*
 * Eight options pages for the C++ language service, each bound to one field of the shared settings
 * class by reflection. PageName names the page and, where it has no spaces, is also the field
 * name; pages whose names contain spaces give the field name directly. Only the indexing and code
 * map pages set ReflectSubFields to true.
 */
using System.Reflection;
using CppProjectEngine.Settings;
using System.Runtime.InteropServices;

namespace VisualGDB.VSPackage.OptionsPages.CppLanguageService
{
	/// <summary>
	/// AutoDual exposes the class's members to COM through a dual interface.
	/// </summary>
	[ComVisible(true), 
		ClassInterface(ClassInterfaceType.AutoDual)]
	public class CommentOptionsPage : CppLanguageServiceOptionsPageBase
	{
		/// <summary>
		/// Every page here uses an empty category.
		/// </summary>
		public const string CategoryName = "";
	    public const string PageName = "Comments";

		protected override bool ReflectSubFields => false;

		/// <summary>
		/// Type.GetField returns null when no public field has this exact name, so these strings
		/// must stay in step with the settings field names.
		/// </summary>
		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField(PageName);
	}

	[ComVisible(true),
		ClassInterface(ClassInterfaceType.AutoDual)]
	public class IndexingOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
	    public const string PageName = "Indexing";

		protected override bool ReflectSubFields => true;

		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField(PageName);
	}

	[ComVisible(true),
		ClassInterface(ClassInterfaceType.AutoDual)]
	public class CodeMapOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
	    public const string PageName = "Code Map";

		protected override bool ReflectSubFields => true;

		/// <summary>
		/// The page name has a space, so the field name is written out: Code Map becomes CodeMap.
		/// </summary>
		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField("CodeMap");
	}

	[ComVisible(true),
		ClassInterface(ClassInterfaceType.AutoDual)]
	public class CodeJumpsOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
	    /// <summary>
	    /// Written without a space, so it doubles as the field name.
	    /// </summary>
	    public const string PageName = "CodeJumps";

		protected override bool ReflectSubFields => false;

		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField(PageName);
	}


	[ComVisible(true),
		ClassInterface(ClassInterfaceType.AutoDual)]
	public class CodeExplorerOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
	    public const string PageName = "Code Explorer";

		protected override bool ReflectSubFields => false;

		/// <summary>
		/// Code Explorer becomes CodeExplorer for the field lookup.
		/// </summary>
		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField("CodeExplorer");
	}

	[ComVisible(true),
		ClassInterface(ClassInterfaceType.AutoDual)]
	public class OtherOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
	    public const string PageName = "Other";

		protected override bool ReflectSubFields => false;

		protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField(PageName);
	}

    [ComVisible(true),
    ClassInterface(ClassInterfaceType.AutoDual)]
    public class NavigationBarOptionsPage : CppLanguageServiceOptionsPageBase
    {
        public const string CategoryName = "";
        public const string PageName = "Navigation Bar";

        protected override bool ReflectSubFields => false;

        /// <summary>
        /// Navigation Bar becomes NavigationBar for the field lookup.
        /// </summary>
        protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField("NavigationBar");
    }

    [ComVisible(true),
        ClassInterface(ClassInterfaceType.AutoDual)]
    public class AnnotationsOptionsPage : CppLanguageServiceOptionsPageBase
    {
        public const string CategoryName = "";
        public const string PageName = "Annotations";

        protected override bool ReflectSubFields => false;

        protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField(PageName);
    }
}

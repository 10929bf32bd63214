/*
 * Declares the project property pages as nested classes of one holder type and makes each page
 * reachable in two ways: through a ProvideObject registration on the holder, and through the
 * static PageTypesByName lookup from a category-and-name string to the page type. Every page class
 * derives from ManagedPropertyPage and has only a parameterless constructor. That constructor
 * passes two strings to the base: a page name and a category, which may be null. The classes hold
 * no other state or behavior, so two pages differ only in their type and in those strings. Adding,
 * removing or renaming a page means editing its nested class, its ProvideObject line and its
 * dictionary entry together.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.Win32;
using MeldeTia.Tools;
using System;
using System.Runtime.InteropServices;

// ProvideObject is the Visual Studio SDK registration attribute that records a type so the shell
// can create it through COM by its class ID, which is why each page class is also ComVisible. The
// attributes list the pages in the same order as PageTypesByName and the nested classes, so a gap
// shows up when the three lists are compared. A page class that has a dictionary entry but no
// attribute here is not registered by this holder.
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.LibrarianGeneralPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.LibrarianCustomStepPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.LibrarianCommandLinePage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CCppGeneralPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CCppOptimizationPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CCppPreprocessorPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CCppPrecompiledHeadersPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CCppKeilPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CCppAdvancedPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CCppWarningsDeclarationsPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CCppWarningsBehaviorPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CCppWarningsOtherPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CCppInstrumentationPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CCppCustomStepPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CCppOutputPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CCppCommandLinePage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.LinkerGeneralPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.LinkerAdvancedPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.LinkerScriptPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.LinkerCustomStepPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.LinkerCommandLinePage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.LinkerMemoryLayoutPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.LinkerReportingPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.LinkerOutputPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.LinkerRuntimeLibraryPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CCppArmPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CCppStandardLibraryPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CCppAssemblerPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.ExportedSettingsPublicPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.ExportedSettingsInterfacePage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.GeneralPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.ExportedSettingsPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.BspGeneralPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.BspCompilerSettingsPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.BspLanguageOptionsPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.BspCodeCoveragePage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.BspStandalonePage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.EmbeddedProjectPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.UnitTestsPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.EmbeddedLibraryPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.FrameworkGeneralPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.EmbeddedResourcePage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.VitisAppCCppPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.VitisAppAssemblerPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.VitisAppLinkerPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.AdvancedPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CustomPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.CCppCustomPage))]
[Microsoft.VisualStudio.Shell.ProvideObject(typeof(PageRegistry.LinkerCustomPage))]
public class PageRegistry
{
    #region Properties

	// The key is the category and the page name joined by a backslash, matching the two arguments
	// each page passes to ManagedPropertyPage. For example, CCppOutputPage passes ("Output",
	// "C/C++"), so its key is "C/C++\\Output". Pages with a null category are keyed by the page
	// name alone, such as "General" or "Custom". The key has to change together with the
	// constructor arguments.
	public static System.Collections.Generic.Dictionary<string, System.Type> PageTypesByName = new System.Collections.Generic.Dictionary<string, System.Type>
	{
		{"Librarian\\General", typeof(LibrarianGeneralPage)},
		{"Librarian\\Custom Step", typeof(LibrarianCustomStepPage)},
		{"Librarian\\Command Line", typeof(LibrarianCommandLinePage)},
		{"C/C++\\General", typeof(CCppGeneralPage)},
		{"C/C++\\Optimization", typeof(CCppOptimizationPage)},
		{"C/C++\\Preprocessor", typeof(CCppPreprocessorPage)},
		{"C/C++\\Precompiled Headers", typeof(CCppPrecompiledHeadersPage)},
		{"C/C++\\Keil", typeof(CCppKeilPage)},
		{"C/C++\\Advanced", typeof(CCppAdvancedPage)},
		{"C/C++\\Warnings (Declarations)", typeof(CCppWarningsDeclarationsPage)},
		{"C/C++\\Warnings (Behavior)", typeof(CCppWarningsBehaviorPage)},
		{"C/C++\\Warnings (Other)", typeof(CCppWarningsOtherPage)},
		{"C/C++\\Instrumentation", typeof(CCppInstrumentationPage)},
		{"C/C++\\Custom Step", typeof(CCppCustomStepPage)},
		{"C/C++\\Output", typeof(CCppOutputPage)},
		{"C/C++\\Command Line", typeof(CCppCommandLinePage)},
		{"Linker\\General", typeof(LinkerGeneralPage)},
		{"Linker\\Advanced", typeof(LinkerAdvancedPage)},
		{"Linker\\Linker Script", typeof(LinkerScriptPage)},
		{"Linker\\Custom Step", typeof(LinkerCustomStepPage)},
		{"Linker\\Command Line", typeof(LinkerCommandLinePage)},
		{"Linker\\Memory Layout", typeof(LinkerMemoryLayoutPage)},
		{"Linker\\Reporting", typeof(LinkerReportingPage)},
		{"Linker\\Output", typeof(LinkerOutputPage)},
		{"Linker\\Runtime Library", typeof(LinkerRuntimeLibraryPage)},
		{"C/C++\\ARM", typeof(CCppArmPage)},
		{"C/C++\\Standard Library", typeof(CCppStandardLibraryPage)},
		{"C/C++\\Assembler", typeof(CCppAssemblerPage)},
		{"Exported Settings\\Public", typeof(ExportedSettingsPublicPage)},
		{"Exported Settings\\Interface", typeof(ExportedSettingsInterfacePage)},
		{"General", typeof(GeneralPage)},
		{"Exported Settings", typeof(ExportedSettingsPage)},
		{"BSP\\General", typeof(BspGeneralPage)},
		{"BSP\\Compiler Settings", typeof(BspCompilerSettingsPage)},
		{"BSP\\Language Options", typeof(BspLanguageOptionsPage)},
		{"BSP\\Code Coverage", typeof(BspCodeCoveragePage)},
		{"BSP\\Stand-alone", typeof(BspStandalonePage)},
		{"Embedded Project", typeof(EmbeddedProjectPage)},
		{"Unit Tests", typeof(UnitTestsPage)},
		{"Embedded Library", typeof(EmbeddedLibraryPage)},
		{"Framework\\General", typeof(FrameworkGeneralPage)},
		{"Embedded Resource", typeof(EmbeddedResourcePage)},
		{"Vitis App\\C/C++", typeof(VitisAppCCppPage)},
		{"Vitis App\\Assembler", typeof(VitisAppAssemblerPage)},
		{"Vitis App\\Linker", typeof(VitisAppLinkerPage)},
		{"Advanced", typeof(AdvancedPage)},
		{"Custom", typeof(CustomPage)},
		{"C/C++\\Custom", typeof(CCppCustomPage)},
		{"Linker\\Custom", typeof(LinkerCustomPage)},
	};

	// Every page is ComVisible, and each one only supplies its page name and category to
	// ManagedPropertyPage.
	[System.Runtime.InteropServices.ComVisible(true)]
	public class LibrarianGeneralPage : ManagedPropertyPage
	{
		/// <summary>
		/// Arguments go page name first and category second, the reverse of the order in a
		/// PageTypesByName key, so this call corresponds to the key "Librarian\\General". The page
		/// name "General" is also used by the C/C++, Linker, BSP and Framework pages and by
		/// GeneralPage, so only the category keeps these keys apart.
		/// </summary>
		public LibrarianGeneralPage() : base("General", "Librarian")
		{
		}
	}

	// ComVisibleAttribute is not inherited from a base class, so every new page class needs its
	// own ComVisible(true) line like this one.
	[System.Runtime.InteropServices.ComVisible(true)]
	public class LibrarianCustomStepPage : ManagedPropertyPage
	{
		/// <summary>
		/// The key "Librarian\\Custom Step" must match this text exactly, including the space and
		/// the capital letters. PageTypesByName is built with the default string comparer, which
		/// compares ordinally and case-sensitively, so "Librarian\\custom step" would not be found.
		/// </summary>
		public LibrarianCustomStepPage() : base("Custom Step", "Librarian")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class LibrarianCommandLinePage : ManagedPropertyPage
	{
		public LibrarianCommandLinePage() : base("Command Line", "Librarian")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CCppGeneralPage : ManagedPropertyPage
	{
		/// <summary>
		/// The forward slash in "C/C++" is ordinary text inside the category; only the backslash
		/// joins category and page name, giving the key "C/C++\\General".
		/// </summary>
		public CCppGeneralPage() : base("General", "C/C++")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CCppOptimizationPage : ManagedPropertyPage
	{
		public CCppOptimizationPage() : base("Optimization", "C/C++")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CCppPreprocessorPage : ManagedPropertyPage
	{
		public CCppPreprocessorPage() : base("Preprocessor", "C/C++")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CCppPrecompiledHeadersPage : ManagedPropertyPage
	{
		public CCppPrecompiledHeadersPage() : base("Precompiled Headers", "C/C++")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CCppKeilPage : ManagedPropertyPage
	{
		public CCppKeilPage() : base("Keil", "C/C++")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CCppAdvancedPage : ManagedPropertyPage
	{
		public CCppAdvancedPage() : base("Advanced", "C/C++")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CCppWarningsDeclarationsPage : ManagedPropertyPage
	{
		/// <summary>
		/// The parentheses and the space before them belong to the page name, so the matching key
		/// is "C/C++\\Warnings (Declarations)" spelled exactly this way; the Behavior and Other
		/// pages below follow the same pattern.
		/// </summary>
		public CCppWarningsDeclarationsPage() : base("Warnings (Declarations)", "C/C++")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CCppWarningsBehaviorPage : ManagedPropertyPage
	{
		public CCppWarningsBehaviorPage() : base("Warnings (Behavior)", "C/C++")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CCppWarningsOtherPage : ManagedPropertyPage
	{
		public CCppWarningsOtherPage() : base("Warnings (Other)", "C/C++")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CCppInstrumentationPage : ManagedPropertyPage
	{
		public CCppInstrumentationPage() : base("Instrumentation", "C/C++")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CCppCustomStepPage : ManagedPropertyPage
	{
		public CCppCustomStepPage() : base("Custom Step", "C/C++")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CCppOutputPage : ManagedPropertyPage
	{
		public CCppOutputPage() : base("Output", "C/C++")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CCppCommandLinePage : ManagedPropertyPage
	{
		public CCppCommandLinePage() : base("Command Line", "C/C++")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class LinkerGeneralPage : ManagedPropertyPage
	{
		public LinkerGeneralPage() : base("General", "Linker")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class LinkerAdvancedPage : ManagedPropertyPage
	{
		public LinkerAdvancedPage() : base("Advanced", "Linker")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class LinkerScriptPage : ManagedPropertyPage
	{
		/// <summary>
		/// The page name repeats the category word, so the key is "Linker\\Linker Script" while the
		/// class name drops the repetition; a key has to be copied from the constructor arguments
		/// rather than built from the class name.
		/// </summary>
		public LinkerScriptPage() : base("Linker Script", "Linker")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class LinkerCustomStepPage : ManagedPropertyPage
	{
		public LinkerCustomStepPage() : base("Custom Step", "Linker")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class LinkerCommandLinePage : ManagedPropertyPage
	{
		public LinkerCommandLinePage() : base("Command Line", "Linker")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class LinkerMemoryLayoutPage : ManagedPropertyPage
	{
		public LinkerMemoryLayoutPage() : base("Memory Layout", "Linker")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class LinkerReportingPage : ManagedPropertyPage
	{
		public LinkerReportingPage() : base("Reporting", "Linker")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class LinkerOutputPage : ManagedPropertyPage
	{
		public LinkerOutputPage() : base("Output", "Linker")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class LinkerRuntimeLibraryPage : ManagedPropertyPage
	{
		public LinkerRuntimeLibraryPage() : base("Runtime Library", "Linker")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CCppArmPage : ManagedPropertyPage
	{
		public CCppArmPage() : base("ARM", "C/C++")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CCppStandardLibraryPage : ManagedPropertyPage
	{
		public CCppStandardLibraryPage() : base("Standard Library", "C/C++")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CCppAssemblerPage : ManagedPropertyPage
	{
		/// <summary>
		/// "Assembler" is also the page name of VitisAppAssemblerPage; the category gives this page
		/// the key "C/C++\\Assembler" and that one "Vitis App\\Assembler".
		/// </summary>
		public CCppAssemblerPage() : base("Assembler", "C/C++")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class ExportedSettingsPublicPage : ManagedPropertyPage
	{
		public ExportedSettingsPublicPage() : base("Public", "Exported Settings")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class ExportedSettingsInterfacePage : ManagedPropertyPage
	{
		public ExportedSettingsInterfacePage() : base("Interface", "Exported Settings")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class GeneralPage : ManagedPropertyPage
	{
		/// <summary>
		/// A null category leaves the key as the page name alone, so this page is "General" in
		/// PageTypesByName, distinct from "Librarian\\General", "C/C++\\General" and the other
		/// categorised General pages.
		/// </summary>
		public GeneralPage() : base("General", null)
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class ExportedSettingsPage : ManagedPropertyPage
	{
		/// <summary>
		/// The page name "Exported Settings" is also the category of the Public and Interface pages
		/// above. With a null category this page's key is "Exported Settings", which does not clash
		/// with "Exported Settings\\Public" or "Exported Settings\\Interface".
		/// </summary>
		public ExportedSettingsPage() : base("Exported Settings", null)
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class BspGeneralPage : ManagedPropertyPage
	{
		public BspGeneralPage() : base("General", "BSP")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class BspCompilerSettingsPage : ManagedPropertyPage
	{
		public BspCompilerSettingsPage() : base("Compiler Settings", "BSP")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class BspLanguageOptionsPage : ManagedPropertyPage
	{
		public BspLanguageOptionsPage() : base("Language Options", "BSP")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class BspCodeCoveragePage : ManagedPropertyPage
	{
		public BspCodeCoveragePage() : base("Code Coverage", "BSP")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class BspStandalonePage : ManagedPropertyPage
	{
		/// <summary>
		/// The page name is written with a hyphen, "Stand-alone", while the class name has none;
		/// the key "BSP\\Stand-alone" follows the constructor text, not the class name.
		/// </summary>
		public BspStandalonePage() : base("Stand-alone", "BSP")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class EmbeddedProjectPage : ManagedPropertyPage
	{
		/// <summary>
		/// This page and the Unit Tests, Embedded Library and Embedded Resource pages pass a null
		/// category, so each is keyed by its page name alone, as in "Embedded Project".
		/// </summary>
		public EmbeddedProjectPage() : base("Embedded Project", null)
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class UnitTestsPage : ManagedPropertyPage
	{
		public UnitTestsPage() : base("Unit Tests", null)
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class EmbeddedLibraryPage : ManagedPropertyPage
	{
		public EmbeddedLibraryPage() : base("Embedded Library", null)
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class FrameworkGeneralPage : ManagedPropertyPage
	{
		public FrameworkGeneralPage() : base("General", "Framework")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class EmbeddedResourcePage : ManagedPropertyPage
	{
		public EmbeddedResourcePage() : base("Embedded Resource", null)
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class VitisAppCCppPage : ManagedPropertyPage
	{
		/// <summary>
		/// Here "C/C++" is the page name, not the category, giving the key "Vitis App\\C/C++"; it
		/// has no link to the pages whose keys start with "C/C++\\".
		/// </summary>
		public VitisAppCCppPage() : base("C/C++", "Vitis App")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class VitisAppAssemblerPage : ManagedPropertyPage
	{
		public VitisAppAssemblerPage() : base("Assembler", "Vitis App")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class VitisAppLinkerPage : ManagedPropertyPage
	{
		public VitisAppLinkerPage() : base("Linker", "Vitis App")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class AdvancedPage : ManagedPropertyPage
	{
		/// <summary>
		/// With a null category the key is "Advanced", which differs from the categorised
		/// "C/C++\\Advanced" and "Linker\\Advanced" pages.
		/// </summary>
		public AdvancedPage() : base("Advanced", null)
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CustomPage : ManagedPropertyPage
	{
		public CustomPage() : base("Custom", null)
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class CCppCustomPage : ManagedPropertyPage
	{
		/// <summary>
		/// The key "C/C++\\Custom" is looked up by exact match, so it never matches "C/C++\\Custom
		/// Step" even though one name starts with the other. The same holds for the Linker pair
		/// below and for the uncategorised "Custom" page.
		/// </summary>
		public CCppCustomPage() : base("Custom", "C/C++")
		{
		}
	}

	[System.Runtime.InteropServices.ComVisible(true)]
	public class LinkerCustomPage : ManagedPropertyPage
	{
		/// <summary>
		/// PageTypesByName is filled by a collection initializer, which calls Dictionary.Add for
		/// each entry. A new page whose key equals an existing one makes Add throw
		/// ArgumentException while the static field is initialized, and accessing PageTypesByName
		/// then fails with a TypeInitializationException. Check a new key, category included,
		/// against every existing entry before adding it.
		/// </summary>
		public LinkerCustomPage() : base("Custom", "Linker")
		{
		}
	}

	#endregion Properties
}

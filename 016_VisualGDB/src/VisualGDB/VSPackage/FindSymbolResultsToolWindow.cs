/*
 * Declares a symbol results window that holds a portable model and previews keys. Its model needs
 * the add-in's IDE GUI service, shared core services and the C++ language service's symbol
 * adapter.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace VisualGDB.VSPackage
{

	[Guid("880975F6-37C4-429A-B133-94530441F944")]
	public class FindSymbolResultsToolWindow : PortableToolWindow<GardaTec.Search.SymbolResultsToolWindow.ModelImpl>
	{
		public FindSymbolResultsToolWindow()
		    : base(DoCreateWindow, ToolWindowImage.CodeParameterList, "Find Symbol Results [Clang]", true)
		{
		}

	    private static GardaTec.Search.SymbolResultsToolWindow.ModelImpl DoCreateWindow()
	    {
	        var package = VisualGDBPackageCommon.ProvideActiveInstance();
	        var addIn = package?.EnsureAddInIsInitialized(false);
	        var languageService = package?.GetCppLanguageServiceInstance();
	        // Returns null if either the add-in or the language service is not available.
	        if (addIn == null || languageService == null)
	            return null;
	        return new GardaTec.Search.SymbolResultsToolWindow.ModelImpl(addIn.IdeGuiService, AppHost.Core.GetServices(), languageService.SymbolOperationHostAdapter);
	    }
	}
}

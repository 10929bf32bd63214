using GJobs.Functions;

namespace VisualGDB.WPF
{
	/// <summary>
	/// Stand-in at the refactor-script engine's boundary: the window that edits and runs a refactor
	/// script over a context (ICppProjectServiceHost.ShowRefactorScriptWindow). No part holds the
	/// script engine (RefactorScriptContext carries no member to run on), so the window only tells
	/// the user that scripts cannot be run here.
	/// </summary>
	public static class RefactorScriptWindow
	{
		public static void Run(PathUtilities2 host, RefactorScriptContext context)
		{
			host?.LogMessage("Refactor script requested; no script engine is available");
			Dialogs2.ShowMessage("Refactor scripts cannot be run in this build: the script engine is not included.");
		}
	}
}

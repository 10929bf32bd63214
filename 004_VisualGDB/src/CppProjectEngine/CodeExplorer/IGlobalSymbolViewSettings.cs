/*
 * Boolean display and indexing options for a global symbol view; because it extends
 * INotifyPropertyChanged, implementers can raise change events so views refresh when an option
 * flips.
 */
using MeldeTia;

namespace CppProjectEngine.CodeExplorer
{
	public interface IGlobalSymbolViewSettings : System.ComponentModel.INotifyPropertyChanged
	{
		bool ShowSymbolsWithoutDefinition { get; set; }
		bool FilterIgnoresArgs { get; set; }
		bool ShowFunctionArgs { get; set; }
		bool ShowTemplateArgs { get; set; }
		bool UpdateAutomatically { get; set; }
		bool ShowObjectTypes { get; set; }
		bool FollowCursor { get; set; }
		bool IndexLocalVariables { get; set; }
		bool FindCommonRoots { get; set; }
	}
}

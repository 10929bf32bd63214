/*
 * Top bar model for a declaration search. It reports status, progress and state for a missing
 * symbol, can be cancelled, and offers include-file suggestions that IncludeFile applies.
 */
using System.ComponentModel;
using MeldeTia.Trees.Presentable;
using GalleRio.CppEngine;

namespace CppProjectEngine.Interfaces
{
	public interface IDeclarationSearchBarModel : ITopSourceBarModel, INotifyPropertyChanged
	{
		string StatusText { get; }
		double SearchProgress { get; }
		void Cancel();

		DeclarationSearchState State { get; }
		string MissingSymbolName { get; }
		bool IsRelevant { get; }

		PossibleIncludedFile[] Suggestions {get;}
		void IncludeFile(PossibleIncludedFile specificFile);
	}
}

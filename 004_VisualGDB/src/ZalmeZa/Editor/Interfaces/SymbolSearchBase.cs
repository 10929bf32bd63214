using System;

namespace ZalmeZa.Editor.Interfaces
{
	/// <summary>
	/// One search of the IDE host for files and symbols by name (ErrorSetProvider.CreateSession):
	/// FindMatch runs it, raising SymbolFound for each match as it is found, and returns the best
	/// match. Disposing it ends the search.
	/// </summary>
	public interface SymbolSearchBase : IDisposable
	{
		event Action<SymbolLocation2> SymbolFound;

		SymbolSearchResult FindMatch(ErrorReportingContext context);
	}
}

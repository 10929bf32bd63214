/*
 * Contracts for trace history entries and traced symbols, each filterable by text, plus the
 * granularity of a step.
 */
namespace VisualGDB.Backend.Embedded.Tracing
{
	public interface ITraceHistoryItem
	{
		string Location { get; }
		string Quote { get; }
		string Suffix { get; }
		bool MatchesFilter(string filter);
		void OnMouseOverChanged(bool isMouseOver);
	}

	public interface ITracedEmbeddedSymbol : INavigableCodeLocation
	{
		string Name { get; }
		bool MatchesFilter(string filter);
		SymbolStatistics Statistics { get; }
	}

	public enum StepScope
	{
		Instruction,
		Line,
	}
}

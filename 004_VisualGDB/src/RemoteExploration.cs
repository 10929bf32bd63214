/*
 * Declares a single-method interface that takes a search result node and two boolean switches.
 */
using ZalmeZa.Debugging.Tracing;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

public interface IStateApplier
{
	void Apply(SearchResultNode node, bool firstFlag, bool secondFlag);
}


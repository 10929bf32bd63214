/*
 * A candidate tracepoint entry: its location info, icon, name, checked and favorite state and
 * source location, plus size summary and location tip text.
 */
using ZalmeZa.FileFormats.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public interface INewTracepointNode
	{
        ITracepointInfo Location { get; }
		TracepointTypeIcon Icon { get; }
		bool IsChecked { get; }
		string Name { get; }
		bool IsFavorite { get; set; }
        SourceLine SourceLocation { get; }
        string SizeSummary { get; }
        string LocationTip { get; }
    }
}

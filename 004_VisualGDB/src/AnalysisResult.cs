using System.Collections.ObjectModel;

/// <summary>
/// A node of a project tree as the tree shows it: its caption, its icon with the overlay, and its
/// child nodes.
/// </summary>
public interface AnalysisResult
{
	string Label { get; }
	EnumPair IconPair { get; }
	ObservableCollection<AnalysisResult> Children2 { get; }
}

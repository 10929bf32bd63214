/// <summary>
/// A node whose values are recorded over time (a live-watch or trace variable), kept as a data set
/// under DataSetId; graphs show it as its history rather than its current value.
/// </summary>
public interface HistoricalDataNode : DataNode
{
	string DataSetId { get; }
}

/*
 * Read-only tracepoint data: location, kind, icon, condition text and description.
 */
using ZalmeZa.FileFormats.TraceFiles;

public interface ITracepointInfo
{
	PersistentTracepointLocation Location { get; }
	SourceLine Kind { get; }
	TracepointTypeIcon Icon { get; }
	string Condition { get; }
	string Description { get; }
}

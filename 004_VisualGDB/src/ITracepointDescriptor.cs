/*
 * Tracepoint source with a name, a description, an icon and nodes. It resolves a persisted
 * location to a node and finds providers by file name.
 */
using System.Collections.Generic;
using ZalmeZa.FileFormats.TraceFiles;

public interface ITracepointDescriptor
{
	string DisplayName { get; }
	string Description { get; }
	IEnumerable<TracepointNode> Items { get; }
	TracepointNode Resolve(PersistentTracepointLocation l);
	TracepointTypeIcon Icon { get; }
	ITracepointProvider[] FindByName(string fileName);
}

using System.IO;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

/// <summary>
/// What writes a trace report's index block (TraceFileWriter.Save): it writes its indexes into the
/// stream after the data block, grows size by what it wrote and hands back the views, search
/// indexes and indexed field table that the saved view state refers to.
/// </summary>
public interface TraceSerializationContext
{
	void WriteIndexData(Stream stream, ref long size, ref TraceDataView[] views, ref TraceIndexCollection keyIndexes, ref IndexedTraceField[] indexedFields);
}

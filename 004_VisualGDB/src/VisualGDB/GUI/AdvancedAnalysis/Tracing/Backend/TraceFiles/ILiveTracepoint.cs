/*
 * Read-only views of tracing data. A live tracepoint exposes its state, error, event count and
 * last event time. A stored physical tracepoint exposes its schema, source location, file contents
 * and postprocessors. A recorded trace event exposes its serial numbers, raw data and presenter
 * state; only its IsFavorite and UserFriendlyName can be set.
 */
using System;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDBExtensibility;
using ZalmeZa.FileFormats.TraceFiles;

namespace ZalmeZa.FileFormats.TraceFiles
{
	public interface ILiveTracepoint : ITracepointBase
	{
		TracepointGroup Tracepoint { get; }

		Exception Error { get; }

		TracepointState CurrentState { get; }

		int EventCount { get; }

		DateTime LastEventTime { get; }
	}

	public interface IStoredPhysicalTracepoint
	{
		TracepointGroup LogicalTracepoint { get; }

		SchemaNode[] Schema { get; }

		FileAndLine SourceLocation { get; }

		byte[] OriginalFileContents { get; }

		int EventCount { get; }

		long DataCollected { get; }

		Postprocessor[] Postprocessors { get; }
	}

	public interface ITraceEvent
	{
		int SerialNumber { get; }

		int LocalSerialNumber { get; }

		IStoredPhysicalTracepoint Tracepoint { get; }

		TimeSpan ProcessingTimestamp { get; }

		int DataSize { get; }

		byte[] Data { get; }

		bool IsFavorite { get; set; }

		bool IsInjected { get; }

		string UserFriendlyName { get; set; }

		EventPresenterState PresenterState { get; }
	}

}

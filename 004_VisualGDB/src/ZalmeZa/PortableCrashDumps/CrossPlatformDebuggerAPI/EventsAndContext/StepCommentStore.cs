using System.Collections.Generic;
using GardaTec.Debugging.Tracing;
using ZalmeZa.Debugging.Tracing.Annotations;

namespace ZalmeZa.PortableCrashDumps.CrossPlatformDebuggerAPI.EventsAndContext
{
	/// <summary>
	/// The comments saved for the events of a recorded trace, looked up by the serial number of
	/// the event: the AI steps that the annotation collection links to each annotated event.
	/// </summary>
	public class StepCommentStore
	{
		readonly Dictionary<int, RecordedEventAnnotationCollection.RecordedEventAnnotationRecord> _Records = new Dictionary<int, RecordedEventAnnotationCollection.RecordedEventAnnotationRecord>();

		public StepCommentStore(RecordedEventAnnotationCollection annotations)
		{
			// A later record for the same event replaces an earlier one.
			foreach (var record in annotations?.EventAnnotations ?? new RecordedEventAnnotationCollection.RecordedEventAnnotationRecord[0])
				if (record != null)
					_Records[record.TraceEventIndex] = record;
		}

		/// <summary>
		/// The comment of the event, or null when no annotation names it.
		/// </summary>
		public StepComment FindCommentOptionsBySerialNumber(int serialNumber)
		{
			if (!_Records.TryGetValue(serialNumber, out var record))
				return null;
			return new StepComment { Steps = record.LinkedAISteps?.ToArray() };
		}
	}
}

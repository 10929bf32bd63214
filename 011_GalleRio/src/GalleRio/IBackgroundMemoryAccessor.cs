/*
 * Defines how a memory viewer talks to a debug session: ReadAsync returns an IMemoryReadOperation
 * exposing Start, RunSynchronously and Cancel, whose Done event precedes reading Result, an
 * EditableByteState array and optional region annotations. IBackgroundMemoryAccessor adds writing,
 * break-in requests and navigation, while IBackgroundMemoryAccessorEx adds address expression
 * evaluation, readability checks per live or normal mode, numbered per-window preferences and
 * events for readability changes and session exit.
 */
using System;

namespace GalleRio
{
	public interface ISimpleBackgroundMemoryReader
	{
		IMemoryReadOperation ReadAsync(UInt64 address, int byteCount, bool useLiveEngine, bool retrieveRegionAnnotations);
	}

	public interface IBackgroundMemoryAccessor : ISimpleBackgroundMemoryReader
	{
		event EventHandler ContentsInvalidated;
		void WriteSync(UInt64 address, byte[] bytes, bool useLiveEngine);
		void RequestBreakIn(string message);

		void AddToVisualWatch(ulong start, Int32 count, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat);
		void AddToLiveVariables(ulong start, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat);
		void GoToLocation(AnnotatedMemoryRegion annotation);
	}

	public interface IBackgroundMemoryAccessorEx : IBackgroundMemoryAccessor, ISimpleBackgroundMemoryReader
	{
		UInt64 EvaluateAddressExpression(string expr, bool takeAddressMode);

		bool IsContentsReadable(bool useLiveMode);
		event EventHandler ContentsReadableChanged;
		event EventHandler SessionExiting;
		bool SupportsLiveMode{get;}
		bool SupportsAnnotation { get; }

		MemoryWindowPreferences GetPreferences(int number);
		void SetPreferences(int number, MemoryWindowPreferences value);
		int AddressSizeInBytes { get; }

		string AnnotateAddress(UInt64 start);
	}

	public interface IMemoryReadOperation
	{
		void Start();
		event EventHandler Done;


		byte[] Result { get; }
		EditableByteState[] ByteStates { get; }

		UInt64 Address { get; }
		AnnotatedMemoryRegion[] RegionAnnotations { get; }
		int SkippedBytes { get; }
		int RequestedLength { get; }

		/// <summary>
		/// Tag is a caller-owned slot the operation itself does not interpret, letting a caller
		/// attach its own context to a pending read.
		/// </summary>
		object Tag { get; set; }
		void Cancel();

		void RunSynchronously();
	}
}

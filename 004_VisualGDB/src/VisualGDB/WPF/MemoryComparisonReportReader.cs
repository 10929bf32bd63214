/*
 * Serves memory reads for a viewer from a saved comparison report instead of a live target,
 * showing either the actual or the expected byte values. Sections are sorted by address once in
 * the constructor. Each ReadAsync call then builds an Operation that finds the section holding the
 * address and copies bytes from it. Every byte gets a state: missing, differing from the other
 * side, or normal. The operation finishes during Start, so Done fires before Start returns.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using GalleRio;
using System.Timers;
using System.Runtime.Remoting.Messaging;
using System.Net.Cache;

namespace VisualGDB.WPF
{
    /// <summary>
    /// Provides memory read operations from the memory region debug comparison report
    /// </summary>
	public class MemoryComparisonReportReader : IBackgroundMemoryAccessor, ISimpleBackgroundMemoryReader
	{
		private readonly MemoryComparisonReport _Report;
		private readonly bool _ReadActualContents;
		/// <summary>
		/// Kept in ascending address order so the first section whose EndAddress passes the read
		/// address is the one that holds it or follows it.
		/// </summary>
		private MemoryComparisonReport.Section[] _SortedSections;

        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryComparisonReportReader"/> class.
        /// </summary>
        /// <param name="report">Memory region debug comparison report to read memory from.</param>
        /// <param name="readActualContents">Set to <c>true</c> to return actual memory contents or <c>false</c> to return expected contents.</param>
        public MemoryComparisonReportReader(MemoryComparisonReport report, bool readActualContents)
		{
			_Report = report;
			_ReadActualContents = readActualContents;
			_SortedSections = report.Sections.OrderBy(s => s.Address).ToArray();
		}

		public event EventHandler ContentsInvalidated;
		public void AddToLiveVariables(ulong start, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat)
		{
		}

		public void AddToVisualWatch(ulong start, int count, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat)
		{
		}

		public void RequestBreakIn(string message)
		{
		}

		public void GoToLocation(AnnotatedMemoryRegion annotation)
		{
		}

		public void WriteSync(ulong address, byte[] bytes, bool useLiveEngine)
		{
		}

		class Operation : IMemoryReadOperation
		{
			private MemoryComparisonReportReader _Reader;

			public Operation(MemoryComparisonReportReader reader, ulong address, int byteCount, bool retrieveRegionAnnotations)
			{
				_Reader = reader;
				Address = address;
				RequestedLength = byteCount;
			}

			public event EventHandler Done;

			public byte[] Result { get; private set; }
			public ulong Address { get; private set; }
			public int SkippedBytes { get; private set; }
			public int RequestedLength { get; private set; }
			public object Tag { get; set; }
			/// <summary>
			/// Returns null whatever retrieveRegionAnnotations was given.
			/// </summary>
			public AnnotatedMemoryRegion[] RegionAnnotations { get { return null; } }
			public EditableByteState[] ByteStates { get; private set; }

			public void Cancel()
			{
			}

			public void Start()
			{
				RunSynchronously();
			}

			public void RunSynchronously()
			{
				// Example: sections at 0x1000 (end 0x1100) and 0x2000; reading 0x200 bytes at
				// 0x1F00 selects the second, so SkippedBytes = min(0x2000-0x1F00, 0x200) = 0x100
				// and no Result is set.
				var section = _Reader._SortedSections.FirstOrDefault(s=>s.EndAddress > Address);
				if(section == null)
				{
					//Completely out of range.
					SkippedBytes = RequestedLength;
				}
				else if (Address < section.Address)
				{
					//The current section is out of range.
					SkippedBytes = (int)Math.Min(section.Address - Address, (ulong)RequestedLength);
				}
				else
				{
					//The section overlaps with the requested region
					int validLen = (int)Math.Min(section.Address + (uint)section.Data.Length - Address, (ulong)RequestedLength);
					Result = new byte[validLen];
					ByteStates = new EditableByteState[validLen];

					// Example: a section at 0x2000 with 0x80 data bytes, read at 0x2010 for 0x100
					// bytes, gives validLen 0x70, starting at offset 0x10.
					int sectionOffset = (int)(Address - section.Address);
					for(int i = 0; i < validLen; i++)
					{
						Result[i] = _Reader._ReadActualContents ? section.Data[sectionOffset].ActualValue : section.Data[sectionOffset].ExpectedValue;
						// NotPresent when the chosen side has no value. ModifiedValid when actual
						// and expected differ, whichever side is shown. Normal otherwise.
						ByteStates[i] = !(_Reader._ReadActualContents ? section.Data[sectionOffset].HasActualValue : section.Data[sectionOffset].HasExpectedValue) ? EditableByteState.NotPresent : (section.Data[sectionOffset].ActualValue != section.Data[sectionOffset].ExpectedValue) ? EditableByteState.ModifiedValid : EditableByteState.Normal;
						sectionOffset++;
					}

					// RequestedLength shrinks to the number of bytes actually produced.
					if(validLen > 0)
						RequestedLength = validLen;
				}

				// Raised synchronously, so handlers must be attached before Start or
				// RunSynchronously is called.
				if (Done != null)
					Done(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// useLiveEngine is ignored, because every read comes from the report.
		/// </summary>
		public IMemoryReadOperation ReadAsync(ulong address, int byteCount, bool useLiveEngine, bool retrieveRegionAnnotations)
		{
			return new Operation(this, address, byteCount, retrieveRegionAnnotations);
		}
	}
}

/*
 * Drains a circular trace buffer in target memory. ConsumeBuffer polls until exit is requested. It
 * first waits for a start state, then repeatedly reads the write pointer and copies the pending
 * bytes into a local mirror, handling wraparound through the wrap pointer. It hands the copy to
 * ProcessBlock, which splits it into packets with an 8-byte header (length, then type), and then
 * writes the new read pointer back. The pointers are running counters: pending = write - (read -
 * size), and buffer offset = read % size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Windows;
using BSPEngine.Tracing;

internal partial class TraceTarget : IIntegratedTraceTarget, ILowLevelTraceTarget, IDisposable
{
	class TraceBufferStatistics : TraceReaderBase
	{
		public TraceBufferStatistics(TraceControlBlock controlBlock, TraceMemory memory, TraceControlBlock.TraceBufferHeader buffer, bool batchPadding)
			: base (controlBlock, memory, buffer, batchPadding)
		{
		}

		public override string Description
		{
			get
			{
				string ret = "";

				var bufferSize = (int)m_Buffer.BufferSize;
				// Sizes above 8 KB are shown in whole KB, so 16384 gives "16KB buffer" and 4096
				// gives "4096-byte buffer". A zero size is omitted.
				if (bufferSize > 8 * 1024)
					ret += string.Format("{0}KB buffer", bufferSize / 1024);
				else if (bufferSize != 0)
					ret += string.Format("{0}-byte buffer", bufferSize);

				if (m_OverwrittenEvents != 0)
				{
					if (ret != "")
						ret += ", ";
					ret += string.Format("{0} events dropped", m_OverwrittenEvents);
				}
				return ret;
			}
		}

		public override void AddStatistics(List<AdvancedTracingStatistics.Entry> entries)
		{
			entries.Add(new AdvancedTracingStatistics.Entry("Trace data buffer usage:", DataSizeFormatter.FormatDataSize(m_PendingDataSize, true) + "/" + DataSizeFormatter.FormatDataSize(m_Buffer.BufferSize, true), -1));
		}

		protected override void ConsumeBuffer()
		{
			ulong readPointerAddress = m_Buffer.AddressOf(TraceControlBlock.TraceOffset.ReadPointer);
			
			ulong writePointerAddress = m_Buffer.AddressOf(TraceControlBlock.TraceOffset.WritePointer);

			ulong localReadPointer = 0;
			bool gotInitialReadPointer = false;
			ulong bufferSize = m_Buffer.BufferSize;
			DateTime lastStatisticsTime = DateTime.Now;

			// Bytes are copied to the same offsets they have in target memory, so ProcessBlock can
			// index the copy by read pointer modulo its length.
			byte[] tempBuffer = new byte[bufferSize];

			bool exitRequested = false;

			while(!exitRequested)
			{
				// The flag is sampled at the start of a pass, so one more pass runs after exit is
				// requested.
				exitRequested = m_ExitRequested;

				try
				{
					if(!gotInitialReadPointer)
					{
						var test = ReadU(m_ReadActions.InitialMaskReadAction.FullAddress);
						localReadPointer = ReadU(readPointerAddress);
						// The loop waits, without delay, until the target's read pointer equals
						// the buffer size and the mask word has its expected value.
						if(localReadPointer != bufferSize || test != m_ReadActions.InitialMaskReadAction.Value)
							continue;
						gotInitialReadPointer = true;
					}
					
					var minute = DateTime.Now - lastStatisticsTime;
					// The dropped-event count is refreshed at most every 500 ms.
					if(minute.TotalMilliseconds > 500)
					{
						m_OverwrittenEvents  = ReadU(m_ReadActions.EventDropCountReadAction.FullAddress);
						lastStatisticsTime = DateTime.Now;
					}
					
					ulong writePointer = ReadU(writePointerAddress);
					// Example: size 1024, read 1024 and write 100 give 100 pending bytes at offset
					// 0. A write pointer behind read - size wraps the unsigned result to a huge
					// value and is rejected below.
					ulong pendingData  = writePointer - (localReadPointer - bufferSize);

					if(pendingData > bufferSize)
						throw new TraceStateException($"Inconsistent circular buffer state: rd={localReadPointer}, wr={writePointer}, size={bufferSize}");

					bool hasData = pendingData != 0;
					ReportData(hasData);
					if(!hasData)
						continue;

					ulong  offset = localReadPointer % bufferSize;
					ulong  firstChunkSize = bufferSize - offset;
					ulong  totalLength = bufferSize;
					ulong  dataOffset = localReadPointer;
					m_PendingDataSize = (int)pendingData;

					// Example: size 1024, read 2024 (offset 1000) and write 1100 give pending 100
					// but only 24 bytes to the end, so a wraparound follows.
					if(pendingData > firstChunkSize)
					{
						// We have a buffer wraparound

						//First try to get the wraparound offset to find out the actual size of the last batch
						int wrapSkippedBytes = 0;
						ulong wrapPointer = ReadU(m_Buffer.AddressOf(TraceControlBlock.TraceOffset.WrapPointer));
						if(wrapPointer != 0)
						{
							// Example: base 0x20000000, size 1024 and wrap pointer 0x200003F0 give
							// totalLength 1008, so 16 tail bytes are skipped. The wrap pointer is
							// then zeroed in the target.
							totalLength = wrapPointer - m_Buffer.BaseAddress;
							if(totalLength > bufferSize)
								throw new TraceStateException($"Inconsistent circular buffer wraparound: rd={localReadPointer}, wr={writePointer}, wrap={totalLength}, size={bufferSize}");
							wrapSkippedBytes = (int)(bufferSize - totalLength);
							//Reset wrap offset
							m_Target.WriteBytes(m_Buffer.AddressOf(TraceControlBlock.TraceOffset.WrapPointer), new byte[8], (int)m_Buffer.PointerSize);
						}

						if(firstChunkSize < (uint)wrapSkippedBytes)
							throw new TraceStateException($"Inconsistent circular buffer wraparound: rd={localReadPointer}, wr={writePointer}, size={bufferSize}");

						// Only the used part of the top chunk, from offset up to totalLength, is
						// copied. The read pointer still advances past the whole top chunk,
						// skipped bytes included.
						if (firstChunkSize > (uint)wrapSkippedBytes)
						{
							((MemoryReader)m_Target).ReadData(m_Buffer.BaseAddress + offset, (int)firstChunkSize - wrapSkippedBytes, false).CopyTo(tempBuffer, (int)offset);
						}

						offset = 0;
						localReadPointer += firstChunkSize;
						pendingData -= firstChunkSize;
					}
							
					((MemoryReader)m_Target).ReadData(m_Buffer.BaseAddress + offset, (int)pendingData, false).CopyTo(tempBuffer, (int)offset);

					localReadPointer += pendingData;

					ProcessBlock(dataOffset, writePointer, tempBuffer, totalLength);

					//Write the address of the first unread word to the read pointer
					m_Target.WriteBytes(readPointerAddress, BitConverter.GetBytes(localReadPointer), (int)m_Buffer.PointerSize);
				}
				catch(Exception ex) when (!(ex is TraceStateException))
				{
					// Other errors are reported as non-fatal, and the pass is retried after 500
					// ms. A TraceStateException is not caught and leaves the loop.
					OnLowLevelTracingError(new LowLevelTraceErrorEventArgs(ex, false));
					Thread.Sleep(500);
				}
			}
		}

		private void SubmitRecord(int type, params DataFragment[] fragments)
		{
			AddPendingPacket(new EventPacket(type, fragments));
		}

		private void ProcessBlock(ulong localReadPointer, ulong writePointer, byte[] buffer, ulong wraparound)
		{
			while (true)
			{
				// BitConverter reads each header in host byte order. The packet length includes
				// the 8-byte header.
				ulong offset = localReadPointer % (ulong)buffer.Length;
				ulong unfetched = writePointer - (localReadPointer - (ulong)buffer.Length);

				if (unfetched == 0)
					break;
				if(offset > wraparound)
					throw new TraceStateException($"Inconsistent trace buffer state: offset={offset}, len={buffer.Length}, wraparound={wraparound}, rd={localReadPointer}, wr={writePointer}");
				else if(offset == wraparound)
				{
					// Reaching the end of the used area skips the unused tail. Example: length
					// 1024 and wraparound 1008 at offset 1008 advance by 16, to offset 0 of the
					// next lap.
					localReadPointer += (ulong)buffer.Length - wraparound;
					continue;
				}

				int topPartLength = (int)(((ulong)buffer.Length) - wraparound);

				//1. Check if we have enough data for the header - the length must be at least 8
				ulong stretchSize = Math.Min(unfetched, wraparound - offset);
				if(stretchSize < 8)
					throw new TraceStateException($"Insufficient stretch size ({stretchSize}): offset={offset}, len={buffer.Length}, wraparound={wraparound}, rd={localReadPointer}, wr={writePointer}");
				var len = BitConverter.ToInt32(buffer, (int)offset);
				if (len < 8 || len > (long)m_Buffer.BufferSize || (ulong)len > unfetched)
					throw new TraceStateException($"Invalid packet size: {len}");
				var type = BitConverter.ToInt32(buffer, (int)offset+4);

				if(((ulong)len) > stretchSize)
				{
					//Packet wrapped around the buffer boundary

					int partSize = (int)stretchSize - 8;

					// Example: len 40 at offset 1000 with wraparound 1024 gives stretch 24,
					// partSize 16, and a second fragment of 40 - 8 - 0 - 16 = 16 bytes from offset
					// 0.
					SubmitRecord(type,
								new DataFragment(buffer, (int)offset + 8, partSize),
								new DataFragment(buffer, 0, (int)(len - 8 - topPartLength - partSize)));
				}
				else
				{
					SubmitRecord(type, new DataFragment(buffer, (int)offset + 8, len - 8));
				}

				// The advance is rounded up to a multiple of 4, so 13 becomes 16, and the traced
				// size counts the rounded length.
				if (WidenTo32BitMultiple)
					len = (len + 3) & ~0x3;

				localReadPointer += (ulong)len;
				m_TracedDataSize += len;
			}
		}
	}
}

/*
 * Declares read-only contracts for naming a trace data view and for reading a sized memory block
 * by offset with a mask.
 */
using System;


namespace GalleRio
{
	public interface ITraceDataViewBase
	{
		string RelatedTraceFile { get; }
		string PersistentViewID { get; }
		string WindowTitle { get; }
	}

	public interface IViewableMemoryBlock
	{
		string Name { get; }
		Int64 Size { get; }
		Int32 Read(Int64 dataOffset, byte[] buffer, bool[] mask, Int32 offset, Int32 count);
		int AddressSizeInBytes { get; }
	}
}

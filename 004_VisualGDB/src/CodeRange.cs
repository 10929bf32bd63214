/*
 * Names an address block of Size bytes starting at StartAddress, printed as name@hex and testable
 * for membership.
 */
using System;
using VisualGDBExtensibility;

public struct CodeRange
{
	public string Name;
	public UInt64 StartAddress;
	public UInt32 Size;

	public CodeRange(string symbolName, UInt64 symbolAddress, UInt32 symbolSize)
	{
		this.Name = symbolName;
		this.StartAddress = symbolAddress;
		this.Size = symbolSize;
	}

	public override string ToString()
	{
		return string.Format("{0}@0x{1:x8}", Name, StartAddress);
	}

	public bool Contains(UInt64 addr)
	{
		// The range is half-open: a start of 0x1000 with size 16 covers 0x1000 through 0x100F.
		return addr >= StartAddress && addr < StartAddress + Size;
	}
}

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Sequential layout keeps the public fields in declaration order, so the field list below must not
/// be reordered if the record is marshalled as a block.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal class ExecutionState : IExecutionState
{
	uint IExecutionState.Identifier
	{
		get
		{
			return this.IdentifierValue;
		}
		set
		{
			this.IdentifierValue = value;
		}
	}

	uint IExecutionState.Kind
	{
		get
		{
			return this.KindValue;
		}
		set
		{
			this.KindValue = value;
		}
	}

	ulong IExecutionState.Flags2
	{
		get
		{
			return this.FlagBits;
		}
		set
		{
			this.FlagBits = value;
		}
	}

	ulong IExecutionState.Base
	{
		get
		{
			return this.BaseAddress;
		}
		set
		{
			this.BaseAddress = value;
		}
	}

	ulong IExecutionState.Limit
	{
		get
		{
			return this.LimitValue;
		}
		set
		{
			this.LimitValue = value;
		}
	}

	ulong IExecutionState.Size2
	{
		get
		{
			return this.SizeValue;
		}
		set
		{
			this.SizeValue = value;
		}
	}

	uint IExecutionState.Stage
	{
		get
		{
			return this.StageValue;
		}
		set
		{
			this.StageValue = value;
		}
	}

	uint IExecutionState.Version
	{
		get
		{
			return this.VersionValue;
		}
		set
		{
			this.VersionValue = value;
		}
	}

	ulong IExecutionState.Offset
	{
		get
		{
			return this.OffsetValue;
		}
		set
		{
			this.OffsetValue = value;
		}
	}

	ulong IExecutionState.Checksum
	{
		get
		{
			return this.ChecksumValue;
		}
		set
		{
			this.ChecksumValue = value;
		}
	}

	public bool IsMarked
	{
		get
		{
			// Tests bit 1 of FlagBits (value 2); e.g. flags 0x3 is marked, 0x1 is not.
			return (this.FlagBits & 2uL) > 0uL;
		}
	}

	public bool IsActive
	{
		get
		{
			// Every kind except 8 counts as active, including zero.
			return this.KindValue != 8u;
		}
	}

	/// <summary>
	/// MemberwiseClone is a shallow copy; every field is a value type, so the copy shares nothing
	/// with the source.
	/// </summary>
	public IExecutionState Clone()
	{
		return (ExecutionState)base.MemberwiseClone();
	}

	public uint IdentifierValue;

	public uint KindValue;

	public ulong FlagBits;

	public ulong BaseAddress;

	public ulong LimitValue;

	public ulong SizeValue;

	public uint StageValue;

	public uint VersionValue;

	public ulong OffsetValue;

	public ulong ChecksumValue;
}

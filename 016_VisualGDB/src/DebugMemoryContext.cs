/*
 * Represents a debugger memory address for the Visual Studio debug engine interfaces. It can be
 * offset into new contexts, compared against other contexts and described as formatted text. Add
 * and Subtract produce a CodeContext when called on one, and a plain memory context otherwise.
 * Plain contexts keep the origin address of the chain they came from. Address formatting and
 * symbol lookup go through the session's memory provider.
 */
using System;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

internal class DebugMemoryContext : ComHelperBase, IDebugMemoryContext2
{
	protected DebugSessionWrapper Session;
	protected ulong address;
	/// <summary>
	/// Address of the first context in an Add/Subtract chain. For example, a context at 0x1000
	/// offset by +0x10 and then by +0x4 has address 0x1014 and origin 0x1000.
	/// </summary>
	protected ulong OriginAddress;
	public ExpressionProperty Frame;
	public bool IsValid;

	public ulong OriginAddress2
	{
		get { return OriginAddress; }
	}

	public DebugMemoryContext(DebugSessionWrapper session, ulong address, DebugMemoryContext parent)
	{
		Session = session;
		this.address = address;
		if (parent == null)
		{
			OriginAddress = address;
			return;
		}
		OriginAddress = parent.OriginAddress;
	}

	public ulong Address
	{
		get { return address; }
	}

	public int Add(ulong offset, out IDebugMemoryContext2 result)
	{
		// Keeps the derived type, so offsetting a code context still yields a code context.
		if (this is CodeContext)
			result = new CodeContext(Session, address + offset, null, this, default(DefaultMarker));
		else
			result = new DebugMemoryContext(Session, address + offset, this);
		return 0;
	}

	public int Compare(enum_CONTEXT_COMPARE compare, IDebugMemoryContext2[] contexts, uint count, out uint foundIndex)
	{
		TelemetryReporter.a(TelemetryEvents.q);
		// Only CodeContext entries are tested, and any other entry is skipped. The first match
		// sets foundIndex and returns 0. When nothing matches, the method returns 1 with
		// foundIndex set to 0.
		for (uint index = 0; index < count; index++)
		{
			CodeContext other = contexts[(int)index] as CodeContext;
			if (other == null)
				continue;

			bool match;
			switch (compare)
			{
				case enum_CONTEXT_COMPARE.CONTEXT_EQUAL:
					match = other.address == address;
					break;
				case enum_CONTEXT_COMPARE.CONTEXT_LESS_THAN:
					match = other.address < address;
					break;
				case enum_CONTEXT_COMPARE.CONTEXT_GREATER_THAN:
					match = other.address > address;
					break;
				case enum_CONTEXT_COMPARE.CONTEXT_LESS_THAN_OR_EQUAL:
					match = other.address <= address;
					break;
				case enum_CONTEXT_COMPARE.CONTEXT_GREATER_THAN_OR_EQUAL:
					match = other.address >= address;
					break;
				case enum_CONTEXT_COMPARE.CONTEXT_SAME_FUNCTION:
					// Both addresses must resolve to a symbol and report the same ulong value from
					// the lookup. A failed lookup on either side counts as no match.
					match = Session.GetMemoryProvider().GetSymbolName(address, out ulong thisFunction) != null && Session.GetMemoryProvider().GetSymbolName(other.address, out ulong otherFunction) != null && thisFunction == otherFunction;
					break;
				default:
					throw new NotImplementedException();
			}

			if (match)
			{
				foundIndex = index;
				return 0;
			}
		}

		foundIndex = 0;
		return 1;
	}

	public int GetName(out string name)
	{
		name = Session.GetMemoryProvider().FormatAddress(address, 0);
		return 0;
	}

	public int Subtract(ulong offset, out IDebugMemoryContext2 result)
	{
		if (this is CodeContext)
			result = new CodeContext(Session, address - offset, null, this, default(DefaultMarker));
		else
			result = new DebugMemoryContext(Session, address - offset, this);
		return 0;
	}

	public virtual int GetInfo(enum_CONTEXT_INFO_FIELDS fields, CONTEXT_INFO[] info)
	{
		// Only info[0] is written, and each requested field also sets its flag in dwFields.
		if ((fields & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSABSOLUTE) != 0)
		{
			info[0].dwFields |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSABSOLUTE;
			info[0].bstrAddressAbsolute = Session.GetMemoryProvider().FormatAddress(address, 0);
		}

		if ((fields & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS) != 0)
		{
			info[0].dwFields |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS;
			// The address and offset strings are set only when still null, so text already in
			// info[0] is kept. The absolute address is always overwritten.
			if (info[0].bstrAddress == null)
				info[0].bstrAddress = Session.GetMemoryProvider().FormatAddress(address, 0);
		}

		if ((fields & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSOFFSET) != 0)
		{
			info[0].dwFields |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSOFFSET;
			if (info[0].bstrAddressOffset == null)
				info[0].bstrAddressOffset = Session.GetMemoryProvider().FormatAddress(address, 0);
		}

		return 0;
	}
}

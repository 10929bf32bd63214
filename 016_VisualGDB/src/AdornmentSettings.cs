using System;
using System.Collections.Generic;

/// <summary>
/// The annotations of the disassembly view, which are found by instruction address rather than by
/// line, with a notice when they change.
/// </summary>
public interface AdornmentSettings
{
	/// <summary>
	/// ulong.MaxValue stands for a line without an address.
	/// </summary>
	List<OverLineAdornment> GetAdornmentsForAddress(ulong address);

	void AddChangedHandler(Action handler);

	void RemoveChangedHandler(Action handler);
}

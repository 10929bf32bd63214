/*
 * Loads symbols for a shared library through debugger commands, formats addresses to the target's
 * pointer width, and reads target memory. Reads clip the address range to the pointer width, then
 * try the connection before falling back to a command-based reader chosen by settings.
 */
using System;

public partial class GdbSession2 : GdbSession
{
	public virtual bool TryLoadSharedLibrary(GdbDebugger.SharedLibrary2 library)
	{
		if (library == null || library.Path == null)
			return false;

		string path = library.Path.Replace('\\', '/');
		// Backslashes become slashes first; if sharedlibrary fails or returns nothing,
		// add-symbol-file is tried with the converted path rather than the full one.
		CommandResult result = ExecuteCommandFormat("sharedlibrary " + PathUtil2.ToFullPath(path), new object[0]);
		if (result == null || !result.Succeeded)
		{
			result = ExecuteCommandFormat("add-symbol-file {0}", new object[] { path });
			if (result == null)
				return false;
		}

		return result.Succeeded;
	}

	public override string FormatAddress(ulong address, int minDigits = 0)
	{
		int size = PrimitiveTypes?.PointerSize ?? 8;
		int digits = size * 2;
		ulong mask;
		if (size == 8)
			mask = ulong.MaxValue;
		else
			mask = (1UL << (size * 8)) - 1;
		// Sign-extended addresses are cut to pointer width: with 4-byte pointers,
		// 0xFFFFFFFF80001000 prints as 0x80001000.
		if ((address & ~mask) == ~mask)
			address &= mask;
		return string.Format("0x{0:x" + Math.Max(digits, minDigits).ToString() + "}", address);
	}

	public bool ExamineMemoryWithX
	{
		get
		{
			return Settings.ExamineMemoryWithXCommand;
		}

		set
		{
			Settings.ExamineMemoryWithXCommand = value;
		}
	}

	public byte[] ReadMemory(ulong address, int size, out uint bytesRead)
	{
		bytesRead = 0;
		ulong mask = ulong.MaxValue;
		if (PrimitiveTypes.PointerSize > 0 && PrimitiveTypes.PointerSize < 8)
		{
			mask = (1UL << PrimitiveTypes.PointerSize * 8) - 1UL;
			address &= mask;
			// A read that wraps past the top of the address space is trimmed: with 4-byte
			// pointers, address 0xFFFFFFF0 and size 32 become size 16.
			if ((address + (uint)size & mask) < address)
			{
				int trimmedSize = (int)(mask - (address & mask)) + 1;
				if (trimmedSize < 0 || trimmedSize > size)
				{
					LogError("Invalid trimmed memory read size: " + trimmedSize.ToString());
					return null;
				}
				size = trimmedSize;
			}
		}

		byte[] data = Connection?.a(this, address, size);
		if (data != null)
			return data;

		// The fallback order is byte-level commands, then the x command, then the two-argument
		// reader.
		if (Settings.Features.ByteLevelMemoryCommandsAvailable)
			return ReadMemory2(address, size, out bytesRead);

		if (Settings.ExamineMemoryWithXCommand)
			return ReadMemoryWithExamine(address, size);

		return ReadMemory(address, size);
	}
}

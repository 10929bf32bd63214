using System;
using System.Linq;

/// <summary>
/// Finds, in a copy of an Android device's dynamic linker, the function the linker calls each
/// time it loads or unloads a library (rtld_db_dlactivity; __dl_rtld_db_dlactivity in the
/// linkers that prefix their symbols). gdb breaks there to learn of new shared libraries; on the
/// devices where that breakpoint is never hit, the launcher's linker workaround sets it at this
/// address itself (at the even or odd address, by the workaround mode).
/// </summary>
internal static class PatchLocator
{
	static readonly string[] NotificationFunctionNames = { "rtld_db_dlactivity", "__dl_rtld_db_dlactivity" };

	/// <summary>
	/// Throws when the file is no ELF file or has no such symbol.
	/// </summary>
	public static PatchRecord LocatePatch(string linkerFile)
	{
		var symbols = new ElfFile(linkerFile).ReadSymbols();
		foreach (var name in NotificationFunctionNames)
		{
			var symbol = symbols.FirstOrDefault(s => s.Name == name);
			if (symbol.Name != null)
				return new PatchRecord(linkerFile, symbol.Name, symbol.Address);
		}

		throw new Exception("Could not find the library notification function in " + linkerFile);
	}

	/// <summary>
	/// The notification function of one linker file: its symbol and its address in the file
	/// (relative to where the linker is loaded; the low bit set for a Thumb function).
	/// </summary>
	public class PatchRecord
	{
		public readonly string LinkerFile;
		public readonly string SymbolName;
		public readonly ulong Address;

		public PatchRecord(string linkerFile, string symbolName, ulong address)
		{
			LinkerFile = linkerFile;
			SymbolName = symbolName;
			Address = address;
		}
	}
}

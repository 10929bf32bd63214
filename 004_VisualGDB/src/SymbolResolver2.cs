/*
 * Resolves raw addresses to function names and source locations for an ELF image. The private
 * constructor fills two lookup tables from a DwarfReader: ELF symbols keyed by address, and line
 * entries from each compilation unit's debug info. ResolveAddress tries the line table first, then
 * the symbol table, then falls back to a hex string, and demangles any name it finds.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaLix;

public class SymbolResolver2 : IAddressResolver
{
	public const ulong SmallFunctionsAddress = 0x7ffffffd;

	public readonly ElfSymbol[] Symbols;
	public readonly SymbolCollection debugInfo;

	public bool IsResolved { get { return false; } }

	public SymbolResolver2(DwarfReader execDetails, ResolverOptions mapping, bool loadReadSections = false)
		: this(execDetails, false, mapping, loadReadSections)
	{
	}

	public SymbolResolver2(string path, ResolverOptions mapping)
		: this(new DwarfReader(path, null, null, false), true, mapping, false)
	{
	}

	private Dictionary<ulong, ElfSymbol> debugAddrToExecAddr = new Dictionary<ulong, ElfSymbol>();
	Dictionary<ulong, SourceLocation3> addressToInfo = new Dictionary<ulong, SourceLocation3>();
	NameDemangler keywordNamesUnmangling = NameDemangler.Create();

	private SymbolResolver2(DwarfReader execDetails, bool disposeParserAfterExit, ResolverOptions mapping, bool loadReadSections = false)
	{
		try
		{
			Symbols = execDetails.LoadSymbols(mapping, false).ToArray();
			// When two symbols share an address, the later one in the loaded order wins.
			foreach (var d in Symbols)
				debugAddrToExecAddr[d.Address] = d;

			addressToInfo = new Dictionary<ulong, SourceLocation3>();

			FileFlags flags = FileFlags.Write | FileFlags.Hidden | FileFlags.System;
			if (loadReadSections)
				flags |= FileFlags.Read;

			debugInfo = execDetails.LoadUnits(flags, null);
			foreach (CompilationUnit unit in debugInfo.Symbols)
				unit.AddLineEntries(addressToInfo);
		}
		finally
		{
			// Only the path constructor creates its own reader, so only then is it disposed; a
			// reader passed in by the caller stays open.
			if (disposeParserAfterExit && execDetails != null) execDetails.Dispose();
		}
	}

	public AddressInfo ResolveAddress(ulong address)
	{
		if (address == SymbolResolver2.SmallFunctionsAddress)
			return new AddressInfo { Address = address, FunctionName = "[small functions]" };

		SourceLocation3 tinfo;
		CompilationUnit.Function2 func;
		AddressInfo res;

		// The retry masks off the low bit (and any bits above 32), so 0x8001 finds an entry stored
		// at 0x8000.
		if (addressToInfo.TryGetValue(address, out tinfo) || addressToInfo.TryGetValue(address & 0xfffffffeUL, out tinfo))
		{
			func = tinfo.Function;
			res = new AddressInfo { FunctionAddr = func.Address, Address = address, FunctionName = func.Name, LineNumber = func.Line, SourceFile = tinfo.File };
		}
		else
		{
			ElfSymbol amap;
			if (debugAddrToExecAddr.TryGetValue(address, out amap))
				res = new AddressInfo { FunctionAddr = amap.Address, Address = address, FunctionName = amap.Name };
			else
				res = new AddressInfo { Address = address };
		}

		if (res.FunctionName == null)
			res.FunctionName = string.Format("0x{0:x8}", address);
		else
		{
			var newName = keywordNamesUnmangling.Demangle(res.FunctionName);
			// A null result from the demangler keeps the name as found.
			if (newName != null)
				res.FunctionName = newName;
		}
		return res;
	}
}

using MeldeTia.Tools;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The symbols of a program with ELF and DWARF information matched (by address, then by name),
/// together with the units they come from and the start addresses of the .debug_frame FDEs.
/// </summary>
public class FdeIndex
{
	const ushort EM_ARM = 40;

	/// <summary>
	/// A function or variable of the program.
	/// </summary>
	public class Symbol2
	{
		public string Name;
		public ulong Address;
		public ulong Size;
		/// <summary>
		/// The declaration; no file when the symbol has no debug information.
		/// </summary>
		public SourceLocation Location;
		public SourceLocation3 Symbol;
		public CompilationUnit Unit;
		public ElfSymbol ElfSymbol;
		public bool IsFunction;

		public bool HasDebugInfo => Unit != null;

		public string UserFriendlyName => Name;

		public ulong EndAddress => Address + Size;

		/// <summary>
		/// A symbol of the index stands for itself: no member or element access wraps it.
		/// </summary>
		public Symbol2 LowestLevelVariable => this;

		/// <summary>
		/// The type of the variable from its unit's debug information; null without one.
		/// </summary>
		public Definition VariableObject => Unit?.ExportedTypes?.FindType(Symbol.Function.Type);

		public override string ToString() => string.Format("{0} at 0x{1:x}", Name, Address);
	}

	public readonly SymbolCollection UnitList;
	public readonly Symbol2[] Symbols;
	/// <summary>
	/// Sorted by start address; null when the index was built without them.
	/// </summary>
	public readonly FdeEntry[] FdeEntries;
	public readonly ushort Machine;
	public readonly SectionAddress[] Sections;

	/// <summary>
	/// The program's variables (not its functions), by address.
	/// </summary>
	public IEnumerable<Symbol2> RootLevelSymbols => Symbols.Where(s => !s.IsFunction);

	public FdeIndex(SymbolCollection units, ElfSymbol[] elfSymbols, SymbolSource mode, ushort machine, SectionAddress[] sections, FdeEntry[] fdeEntries, IRangeListProvider rangeLists)
	{
		UnitList = units;
		Machine = machine;
		Sections = sections;
		FdeEntries = fdeEntries;

		var byAddress = new Dictionary<ulong, KeyValuePair<CompilationUnit, CompilationUnit.Function2>>();
		var byName = new Dictionary<string, KeyValuePair<CompilationUnit, CompilationUnit.Function2>>();
		foreach (var unit in units.Symbols)
			for (int i = 0; i < unit.Symbols.Length; i++)
			{
				var symbol = unit.Symbols[i];
				// A function made of several ranges starts at its first one.
				if (symbol.Address == 0 && symbol.RangesOffset.HasValue && rangeLists != null)
				{
					var first = rangeLists.GetRanges(unit, symbol.RangesOffset.Value).Where(r => r.Start != r.End).OrderBy(r => r.Start).FirstOrDefault();
					unit.Symbols[i].Address = symbol.Address = first.Start;
					unit.Symbols[i].Size = symbol.Size = first.End - first.Start;
				}
				var pair = new KeyValuePair<CompilationUnit, CompilationUnit.Function2>(unit, symbol);
				if (symbol.Address != 0 && !byAddress.ContainsKey(symbol.Address))
					byAddress[symbol.Address] = pair;
				if (symbol.Name != null && (symbol.IsExternal || !byName.ContainsKey(symbol.Name)))
					byName[symbol.Name] = pair;
			}

		var result = new List<Symbol2>();
		if (mode == SymbolSource.ElfSymbols)
		{
			foreach (var elf in elfSymbols.EnsureNotNull())
			{
				if (elf.Type != StepCode.ValueOne && elf.Type != StepCode.ValueTwo)
					continue;
				ulong address = machine == EM_ARM && elf.Type == StepCode.ValueTwo ? ElfBase.ClearThumbBit(elf.Address) : elf.Address;
				var symbol = new Symbol2 { Name = elf.Name, Address = address, Size = elf.Size, ElfSymbol = elf, IsFunction = elf.Type == StepCode.ValueTwo };
				KeyValuePair<CompilationUnit, CompilationUnit.Function2> match;
				if (byAddress.TryGetValue(address, out match) || elf.Name != null && byName.TryGetValue(elf.Name, out match))
					Attach(symbol, match.Key, match.Value);
				result.Add(symbol);
			}
		}
		else
		{
			var elfByAddress = new Dictionary<ulong, ElfSymbol>();
			foreach (var elf in elfSymbols.EnsureNotNull())
				if (elf.Type == StepCode.ValueOne || elf.Type == StepCode.ValueTwo)
					elfByAddress[machine == EM_ARM ? ElfBase.ClearThumbBit(elf.Address) : elf.Address] = elf;
			foreach (var unit in units.Symbols)
				foreach (var debug in unit.Symbols)
				{
					if (debug.Address == 0)
						continue;
					var symbol = new Symbol2 { Name = debug.Name, Address = debug.Address, Size = debug.Size, IsFunction = debug.IsFunction };
					ElfSymbol elf;
					if (elfByAddress.TryGetValue(debug.Address, out elf))
					{
						symbol.ElfSymbol = elf;
						if (symbol.Size == 0)
							symbol.Size = elf.Size;
					}
					Attach(symbol, unit, debug);
					result.Add(symbol);
				}
		}
		Symbols = result.OrderBy(s => s.Address).ToArray();
	}

	static void Attach(Symbol2 symbol, CompilationUnit unit, CompilationUnit.Function2 debug)
	{
		string file = unit.GetFileName(debug.FileIndex);
		symbol.Unit = unit;
		symbol.Symbol = new SourceLocation3(debug, file);
		symbol.Location = new SourceLocation(file, debug.Line);
		if (symbol.Size == 0)
			symbol.Size = debug.Size;
	}

	/// <summary>
	/// Moves the functions and variables that lie in a section placed elsewhere than the file
	/// says by the same distance.
	/// </summary>
	public static void RelocateSymbols(SymbolCollection symbols, SectionAddress[] sections)
	{
		var moved = sections.Where(s => s.Displacement != 0).ToArray();
		if (moved.Length == 0)
			return;
		foreach (var unit in symbols.Symbols)
			for (int i = 0; i < unit.Symbols.Length; i++)
			{
				var section = moved.FirstOrDefault(s => s.ContainsOriginal(unit.Symbols[i].Address));
				if (section != null)
					unit.Symbols[i].Address += section.Displacement;
			}
	}
}

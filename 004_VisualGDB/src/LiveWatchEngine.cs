using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDBExtensibility.LiveWatch;

/// <summary>
/// The live watch engine of a GDB debug session (GdbCompletionHost.GetLiveWatchEngine): the
/// program's global variables and types as its DWARF gives them (LiveSymbolParser, read on first
/// use), and the target's memory read through the session while the program runs.
/// </summary>
public class LiveWatchEngine : ILiveWatchEngine, ILiveMemoryManager, IDisposable
{
	readonly GdbSession2 _Session;
	readonly string _ProgramFile;
	LiveSymbolParser _Symbols;

	public LiveWatchEngine(GdbSession2 session, string programFile)
	{
		_Session = session;
		_ProgramFile = programFile;
	}

	public ILiveSymbolParser Symbols
	{
		get
		{
			if (_Symbols == null)
			{
				if (string.IsNullOrEmpty(_ProgramFile))
					throw new Exception("The debug session names no program file to read the symbols of");
				_Symbols = new LiveSymbolParser(_ProgramFile);
			}
			return _Symbols;
		}
	}

	public ILiveMemoryManager Memory => this;

	/// <summary>
	/// A value that cannot be read has no bytes.
	/// </summary>
	public LiveVariableValue ReadMemory(ulong address, int size)
	{
		byte[] data = _Session.ReadMemory(address, size, out uint bytesRead);
		return new LiveVariableValue(DateTime.Now, data != null && data.Length == size ? data : null);
	}

	/// <summary>
	/// Reads go to the session each time: there is no cached memory to drop.
	/// </summary>
	public void InvalidateMemory()
	{
	}

	/// <summary>
	/// The live watch plug-ins that fit the program: PatcherFactory loads those whose required
	/// symbols its ELF symbol table has, for its machine; none when the session names no program.
	/// </summary>
	public ILiveWatchPlugin[] CreateLiveWatchPlugins()
	{
		if (string.IsNullOrEmpty(_ProgramFile))
			return new ILiveWatchPlugin[0];
		using (var elf = new ElfBase(_ProgramFile))
			return PatcherFactory.CreateLiveWatchPlugins(new HashSet<string>((elf.LoadSymbols(ResolverOptions.Default, false) ?? new ElfSymbol[0]).Select(s => s.Name)), elf.Machine);
	}

	public void Dispose() => _Symbols?.Dispose();
}

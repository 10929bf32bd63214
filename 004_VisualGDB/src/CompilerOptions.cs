using System.Runtime.InteropServices;

/// <summary>
/// The settings that CppSession.Configure hands to the code-sense engine: precompiled-header and
/// preamble limits, the definition linker's limits, what the global index holds, and the engine's
/// switches.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct CompilerOptions
{
	[StructLayout(LayoutKind.Sequential)]
	public struct AstOptions
	{
		public int MaxPrecompiledHeadersPerFile;
		public int PrecompiledHeaderRefThreshold;
		public int PreambleThresholdInSeconds;
		public int MacroTableSize;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct LinkerOptions
	{
		[MarshalAs(UnmanagedType.U1)]
		public bool MultithreadedParsing;
		public double MinValidFileFractionPerChunk;
		public double MinCoverageForFirstChunk;
		public int MinFilesInLinkedChunk;
		public int MemoryLimitMB;
		public int MaxParseThreads;
		public int MultiThreadParserMemoryLimit;
	}

	public AstOptions Ast;
	public LinkerOptions Linker;
	public DisplayFormat IndexingFlags;

	/// <summary>
	/// One bit per CoreOption.
	/// </summary>
	public uint Options;

	/// <summary>
	/// Everything indexed, no switch on; the limits at 0 leave the engine's own defaults.
	/// </summary>
	public static CompilerOptions Default => new CompilerOptions { IndexingFlags = DisplayFormat.c };

	public void SetOption(CoreOption option, bool value)
	{
		if (value)
			Options |= 1u << (int)option;
		else
			Options &= ~(1u << (int)option);
	}
}

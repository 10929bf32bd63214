// Stand-in for the entry point of the native code-sense engine (the clang-based parser and
// indexer that part 004's CppSession drives through EngineFactory), which is outside code that no
// registry serves. It makes no engine: creating one fails with a message that says so, so that a
// code-sense session stops with that message instead of crashing.
using System;

namespace ClangEngine
{
	public static class CodeSenseEngine
	{
		public const string MissingMessage = "The native C/C++ code-sense engine is not part of this build: no source can be parsed or indexed.";

		/// <summary>
		/// Would create an engine that keeps its database in cacheDirectory and searches the given
		/// system and user include folders; the stand-in refuses.
		/// </summary>
		public static object Create(string cacheDirectory, string[] systemIncludeFolders, string[] userIncludeFolders, string preamble)
		{
			throw new NotSupportedException(MissingMessage);
		}
	}
}

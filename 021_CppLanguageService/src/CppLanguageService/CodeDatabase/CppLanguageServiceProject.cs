using System.Collections.Generic;

namespace CppLanguageService
{
	/// <summary>
	/// BOUNDARY of the code-database engine (no part holds it): a project backend whose symbols the
	/// engine caches and feeds into the global symbol list. No built project backend derives from it,
	/// so GlobalSymbolLookup finds no such project and shows locations without line mapping.
	/// </summary>
	public abstract class CppLanguageServiceProject
	{
		public struct LineDimensions
		{
			public int Line;
			public int Length;
		}

		public abstract string ProjectFile { get; }

		/// <summary>
		/// Brings the project's symbol cache up to date and hands its symbols to the global list.
		/// </summary>
		public abstract void EnsureCacheIsValidAndUpToDate(GlobalSymbolHandler globalList);

		/// <summary>
		/// True when a symbol defined in the project comes from the file (e.g. a header outside the project).
		/// </summary>
		public abstract bool HasDefinitionOfPath(string normalizedPath);

		/// <summary>
		/// The lines of the file as the editor numbers them, one per stored line (null where unknown).
		/// </summary>
		public abstract IEnumerable<LineDimensions?> GetLineDimensions(string file, int[] lines);
	}
}

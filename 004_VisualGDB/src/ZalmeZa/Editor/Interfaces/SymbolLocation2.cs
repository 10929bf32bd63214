using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Tools;

namespace ZalmeZa.Editor.Interfaces
{
	/// <summary>
	/// A match of a symbol search: a file of the solution (SymbolFileMatch) or a global symbol
	/// (SymbolEntry). SearchableName is the name that the search compares with the typed text.
	/// </summary>
	public abstract class SymbolLocation2
	{
		public abstract string SearchableName { get; }

		public override string ToString() => SearchableName;

		/// <summary>
		/// A file of the solution's projects; IsOpen when the IDE has it open in an editor.
		/// </summary>
		public class SymbolFileMatch : SymbolLocation2
		{
			public readonly DocumentPath Path;
			public readonly bool IsOpen;

			public SymbolFileMatch(DocumentPath path, bool isOpen)
			{
				Path = path;
				IsOpen = isOpen;
			}

			public override string SearchableName => Path.FileName;
		}

		/// <summary>
		/// A global symbol: the file that declares it, its ID in the language's driver, its icon,
		/// the language, its short name, the scope it is in ("in a::b", null for a top-level
		/// symbol) and whether it is a top-level (primary) symbol.
		/// </summary>
		public class SymbolEntry : SymbolLocation2
		{
			public readonly DocumentPath File;
			public readonly DriverSpecificSymbolID Name;
			public readonly GeneralizedSymbolType Icon;
			public readonly string LanguageID;
			public readonly string DisplayName;
			public readonly string Scope;
			public readonly bool IsPrimary;

			public SymbolEntry(DocumentPath file, DriverSpecificSymbolID name, GeneralizedSymbolType icon, string languageID, string displayName, string scope, bool isPrimary)
			{
				File = file;
				Name = name;
				Icon = icon;
				LanguageID = languageID;
				DisplayName = displayName;
				Scope = scope;
				IsPrimary = isPrimary;
			}

			public override string SearchableName => DisplayName;

			public override string ToString() => Scope == null ? DisplayName : DisplayName + " " + Scope;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Linq;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// The symbols of a file index: each symbol's name, kind and locations, the scopes it holds, and the
	/// reference tables (references by symbol, and template specializations by template). Filled by the
	/// code-database engine (in no part); the stand-in FileIndex holds an empty one.
	/// </summary>
	public class SymbolIndex
	{
		public class SymbolInfo
		{
			public uint Id = uint.MaxValue;
			public string QualifiedName;
			public TokenKind Kind;
			public SourceCoordinates DeclarationPosition = SourceCoordinates.Invalid;
			public SourceCoordinates DefinitionPosition = SourceCoordinates.Invalid;
			public uint[] ChildScopes = new uint[0];
		}

		/// <summary>
		/// Points at one symbol (Handle is its SymbolInfo); QualifiedName is null for an unknown symbol.
		/// </summary>
		public struct SymbolCursor
		{
			public readonly object Handle;

			public SymbolCursor(object handle)
			{
				Handle = handle;
			}

			public string QualifiedName => (Handle as SymbolInfo)?.QualifiedName;

			public LookupContext CreateContext(uint symbolId, bool exact)
			{
				var info = Handle as SymbolInfo;
				return new LookupContext { Handle = Handle, Kind = info?.Kind ?? TokenKind.None, Target = info };
			}
		}

		public class Reference
		{
			public uint SymbolId;
			public TokenKind Kind;
			public ReferenceKind Type;

			public ReferenceKind GetKind() => Type;
		}

		public class ReferenceGroup
		{
			public Reference[] References = new Reference[0];
		}

		public class ReferenceTable
		{
			/// <summary>
			/// The references each symbol makes, by the symbol's id.
			/// </summary>
			public readonly Dictionary<uint, ReferenceGroup> Groups = new Dictionary<uint, ReferenceGroup>();
			/// <summary>
			/// References of built-in symbols (they have no symbol of their own here).
			/// </summary>
			public ReferenceGroup BuiltInGroup = new ReferenceGroup();

			public Reference[] GetReferences(uint symbolId) => Groups.TryGetValue(symbolId, out var g) ? g.References : null;
		}

		public readonly Dictionary<uint, SymbolInfo> Symbols = new Dictionary<uint, SymbolInfo>();
		public readonly ReferenceTable Table = new ReferenceTable();
		public readonly ReferenceTable SpecializationTable = new ReferenceTable();

		public SymbolInfo GetSymbolInfo(uint id) => Symbols.TryGetValue(id, out var info) ? info : new SymbolInfo { Id = id, Kind = TokenKind.None };

		public SymbolCursor GetCursor(uint id) => new SymbolCursor(Symbols.TryGetValue(id, out var info) ? info : null);

		/// <summary>
		/// The scopes a symbol holds (e.g. the members of a class), as references to them; recursive also
		/// lists the scopes of those.
		/// </summary>
		public Reference[] GetChildScopes(uint id, bool recursive)
		{
			var result = new List<Reference>();
			AddChildScopes(id, recursive, result, new HashSet<uint>());
			return result.ToArray();
		}

		void AddChildScopes(uint id, bool recursive, List<Reference> result, HashSet<uint> visited)
		{
			if (!visited.Add(id) || !Symbols.TryGetValue(id, out var info))
				return;
			foreach (var child in info.ChildScopes)
			{
				result.Add(new Reference { SymbolId = child, Kind = GetSymbolInfo(child).Kind, Type = ReferenceKind.Definition });
				if (recursive)
					AddChildScopes(child, true, result, visited);
			}
		}

		/// <summary>
		/// The references of one relation of a symbol: the references it makes, or for an inverse
		/// relation the symbols that refer to it.
		/// </summary>
		public SymbolReference[] FindReferences(uint id, ProjectItem relation)
		{
			if (!relation.Inverse)
				return (Table.GetReferences(id) ?? new Reference[0]).Select(r => new SymbolReference { SymbolId = r.SymbolId, TargetId = r.SymbolId, Flags = 1 }).ToArray();
			return Table.Groups.Where(g => g.Value.References.Any(r => r.SymbolId == id)).Select(g => new SymbolReference { SymbolId = g.Key, TargetId = id, Flags = 1 }).ToArray();
		}
	}
}
